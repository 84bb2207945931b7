/*
 * Drives RDOUtil against the profile and store that TestEnv prepares. It checks how profiles, PST
 * stores, calendar folders and appointments are found, created, copied and removed. RDOUtil
 * reports a failure with a false or null return and sets its static errorNum, so most failing
 * calls are followed by a check of that field. Calendar folders made by the sync are told apart
 * from others by their Description, and CalendarSyncStatus maps a server calendar ID and type to
 * the folder's EntryID.
 */
using System;
using System.IO;
using Redemption;
using Utility;
using Xunit;

public class OutlookTests
{
    [Fact]
    public void ProfilesAndStoresAreFoundAndMade()
    {
        using (var env = new TestEnv())
        {
            string profile = Settings.account.sProfile;
            Assert.Contains(profile, RDOUtil.getProfiles());
            Assert.True(RDOUtil.checkPSTStore(profile));
            string exchange = "exchange-" + Guid.NewGuid().ToString("N");
            // A profile whose primary store is Exchange is not counted as having a PST store.
            RDOSession.AddProfile(exchange, TxStoreKind.skPrimaryExchange);
            Assert.False(RDOUtil.checkPSTStore(exchange));

            // TestEnv saves the profile's default store ID as sStore, so checkDefaultStore holds
            // until another store is loaded.
            Assert.Equal(Settings.account.sStore, RDOUtil.getDefaultStoreId(profile));
            Assert.True(RDOUtil.checkDefaultStore());
            // createPSTStore adds a separate store file in the given folder. Loading that store
            // makes the current store differ from the profile's default, so checkDefaultStore
            // turns false.
            string pst = RDOUtil.createPSTStore(profile, env.Dir);
            Assert.NotEqual(Settings.account.sStore, pst);
            Assert.True(RDOUtil.loadProfileAndStore(profile, pst));
            // The PST file name is the account address plus a fixed suffix, placed in the folder
            // passed to createPSTStore.
            Assert.Equal(env.Dir + "\\amy@example.test_outlooksync.pst", RDOUtil.GetPstPath());
            Assert.False(RDOUtil.checkDefaultStore());
            // An unknown store ID makes the load fail.
            Assert.False(RDOUtil.loadProfileAndStore(profile, "0000UNKNOWN"));
            // Without a store, calendar work stops at the session check.
            Assert.Null(RDOUtil.getGALLALIACalendarByEntryID(pst));
            Assert.False(RDOUtil.importGALLALIACalendar(new GALLALIACalendar { sID = "1" }, true));
            // ERR_NEED_PROFILE is set because the last load failed and left no usable session.
            Assert.Equal(RDOUtilError.ERR_NEED_PROFILE, RDOUtil.errorNum);
            // A null profile fails even with a valid store ID.
            Assert.False(RDOUtil.loadProfileAndStore(null, pst));

            // A store is looked up afresh when the account file has none.
            Settings.account.sStore = null;
            // The null store is written to the account file. load(true) then fills sStore with the
            // profile's default store again.
            Settings.save(Settings.type.account);
            Settings.load(true);
            Assert.Equal(RDOUtil.getDefaultStoreId(profile), Settings.account.sStore);
        }
    }

    [Fact]
    public void DefaultModeMapsCalendarOneOntoTheCalendarFolder()
    {
        using (var env = new TestEnv())
        {
            // This is the first personal calendar on the seeded server, which has ID "1".
            GALLALIACalendar calendar = GALLALIAUtil.getCalendarsByType(GALLALIACalendarType.PERSONAL)[0];
            // Passing true maps the calendar onto the existing calendar folder instead of creating
            // a new one. The folder's EntryID becomes the status entry, and the folder gets the
            // sync's Description.
            Assert.True(RDOUtil.importGALLALIACalendar(calendar, true));
            string entryId = CalendarSyncStatus.GALLALIACalendarIDToEntryID("1", GALLALIACalendarType.PERSONAL);
            Assert.Equal(env.Calendar.EntryID, entryId);
            Assert.Equal("mail2000", env.Calendar.Description);
            Assert.True(RDOUtil.isGALLALIACalendarExist(entryId));
            // An existing empty folder gives an empty list, while an unknown ID gives null.
            Assert.Equal(0, RDOUtil.getAppointmentsInCalendar(entryId).Count);
            Assert.Null(RDOUtil.getAppointmentsInCalendar("0000UNKNOWN"));
            // A null calendar is rejected with ERR_PARAM before any folder work.
            Assert.False(RDOUtil.importGALLALIACalendar(null));
            Assert.Equal(RDOUtilError.ERR_PARAM, RDOUtil.errorNum);
            // A new named folder takes its name from WPF resources.
            Exception e = Record.Exception(() => RDOUtil.importGALLALIACalendar(GALLALIAUtil.getCalendarsByType(GALLALIACalendarType.PERSONAL)[1]));
            Assert.Contains("PresentationFramework", e.ToString());
        }
    }

    [Fact]
    public void CalendarsAndEventsAreRemoved()
    {
        using (var env = new TestEnv())
        {
            GALLALIACalendar other = GALLALIAUtil.getCalendarsByType(GALLALIACalendarType.PERSONAL)[1];
            // This subfolder carries the sync's Description, so it counts as a sync calendar. The
            // next folder has none, so it is treated as foreign.
            RDOFolder ours = env.Calendar.Folders.Add("Read only - personal");
            ours.Description = "mail2000";
            RDOFolder foreign = env.Calendar.Folders.Add("Somebody's");
            // The status entry is keyed by the second calendar's server ID, "2", which is checked
            // after the removal.
            CalendarSyncStatus.addCalendar(ours.EntryID, ours.Name, other);
            // Removal deletes both the folder and its status entry.
            Assert.True(RDOUtil.removeGALLALIACalendar(ours.EntryID));
            Assert.False(RDOUtil.isGALLALIACalendarExist(ours.EntryID));
            Assert.Null(CalendarSyncStatus.getCalendarStatus("2", GALLALIACalendarType.PERSONAL));
            // A second removal finds no folder and sets ERR_INVALID_ID.
            Assert.False(RDOUtil.removeGALLALIACalendar(ours.EntryID));
            Assert.Equal(RDOUtilError.ERR_INVALID_ID, RDOUtil.errorNum);

            RDOFolder a = env.Calendar.Folders.Add("A");
            a.Description = "mail2000";
            RDOFolder b = env.Calendar.Folders.Add("B");
            b.Description = "mail2000";
            // Only subfolders with the sync's Description are deleted. The foreign folder remains
            // as the only item at index 1 of the one-based RDO collection.
            RDOUtil.removeAllGALLALIACalendar();
            Assert.Equal(1, env.Calendar.Folders.Count);
            Assert.Equal(foreign.EntryID, env.Calendar.Folders[1].EntryID);

            RDOAppointmentItem first = env.NewAppointment("First", new DateTime(2027, 1, 1, 9, 0, 0));
            // The apostrophe in the subject puts a quote character into the appointment's data.
            RDOAppointmentItem second = env.NewAppointment("It's second", new DateTime(2027, 1, 2, 9, 0, 0));
            // This overload finds the item by calendar EntryID and item EntryID. A second call
            // finds no item and sets ERR_INVALID_ID.
            Assert.True(RDOUtil.removeGALLALIAEvent(env.Calendar.EntryID, first.EntryID));
            Assert.False(RDOUtil.removeGALLALIAEvent(env.Calendar.EntryID, first.EntryID));
            Assert.Equal(RDOUtilError.ERR_INVALID_ID, RDOUtil.errorNum);
            // An unknown calendar ID fails before the item lookup, with ERR_MISSING_CALENDAR.
            Assert.False(RDOUtil.removeGALLALIAEvent("0000UNKNOWN", second.EntryID));
            Assert.Equal(RDOUtilError.ERR_MISSING_CALENDAR, RDOUtil.errorNum);
            // The overload that takes the folder directly reports a missing item as ERR_RDO_ERROR,
            // not ERR_INVALID_ID.
            Assert.True(RDOUtil.removeGALLALIAEvent(second.EntryID, env.Calendar));
            Assert.False(RDOUtil.removeGALLALIAEvent(second.EntryID, env.Calendar));
            Assert.Equal(RDOUtilError.ERR_RDO_ERROR, RDOUtil.errorNum);
            Assert.Equal(0, env.Calendar.Items.Count);
        }
    }

    [Fact]
    public void AnOccurrenceIsCopiedWithoutItsRecurrence()
    {
        using (var env = new TestEnv())
        {
            // The source lasts 90 minutes, so End checks that the duration is copied.
            RDOAppointmentItem source = env.NewAppointment("Review", new DateTime(2027, 1, 4, 1, 0, 0), 90);
            // Setting the zone and then the start time in that zone fixes the start at 10:00 Tokyo
            // time, whatever the machine's own zone is.
            source.StartTimeZone = source.EndTimeZone = RDOUtil.getAllTimeZones().Item("Tokyo Standard Time");
            source.StartInStartTimeZone = new DateTime(2027, 1, 4, 10, 0, 0);
            source.Recipients.AddEx("Bob", "bob@example.test", "SMTP", rdoMailRecipientType.olCC);
            // The raw MAPI property set here is what the copy must report as its Organizer.
            source["http://schemas.microsoft.com/mapi/proptag/0x0042001F"] = "amy@example.test";
            source.ReminderSet = true;
            source.ReminderMinutesBeforeStart = 30;
            // Asking for the recurrence pattern gives the source a recurrence, which the copy must
            // leave behind.
            source.GetRecurrencePattern();
            var target = (RDOAppointmentItem)env.Calendar.Items.Add();

            Assert.True(RDOUtil.copyDataFromRDOItemToRDOItemWithoutRecur(source, target));

            // The start is compared in its own zone, so converting through another zone must not
            // shift the 10:00 start.
            Assert.Equal(new DateTime(2027, 1, 4, 10, 0, 0), target.StartInStartTimeZone);
            Assert.Equal(source.End, target.End);
            Assert.Equal("Tokyo Standard Time", target.StartTimeZone.ID);
            Assert.Equal("amy@example.test", target.Organizer);
            Assert.Equal(30, target.ReminderMinutesBeforeStart);
            Assert.False(target.IsRecurring);
            // The CC recipient keeps its type and appears only once.
            foreach (RDORecipient r in target.Recipients)
                Assert.Equal((int)rdoMailRecipientType.olCC, r.Type);
            Assert.Equal(1, target.Recipients.Count);
            // A null source makes the copy return false.
            Assert.False(RDOUtil.copyDataFromRDOItemToRDOItemWithoutRecur(null, target));
        }
    }
}
