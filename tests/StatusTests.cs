/*
 * Checks the two stores of sync state for calendars and contacts: the status database opened by
 * StatusDatabase.CreateDatabase, and the older JSON files. CalendarSyncStatus is static and keeps
 * an in-memory list that loadCalendarStatusList refills from the database. Each value that must
 * prove a write is therefore read after a reload, or straight from the database. The database
 * tests close the shared connection in finally so that the next test can open its own file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaroNix;
using Utility;
using Xunit;

public class StatusTests
{
    private static GALLALIACalendar Calendar(string id)
    {
        // Permission 1 comes back as GALLALIACalendarRight.WRITE_SELF, metadata 3 comes back
        // unchanged, and modify time 77 becomes the status's nLastModifyTime.
        return new GALLALIACalendar { sID = id, Type = GALLALIACalendarType.PERSONAL, nPerm = 1, nMetadata = 3, nModifyTime = 77 };
    }

    [Fact]
    public void CalendarStatusIsKeptInTheDatabase()
    {
        string dir = TestEnv.NewDir();
        Assert.True(StatusDatabase.CreateDatabase(Path.Combine(dir, "status.db")));
        try
        {
            CalendarSyncStatus.loadCalendarStatusList();
            CalendarSyncStatus.addCalendar("RDO-CAL", "Amy", Calendar("1"));
            // Adding a calendar that is already held returns the existing status object instead of
            // a new one.
            Assert.Same(CalendarSyncStatus.getCalendarStatus("1", GALLALIACalendarType.PERSONAL), CalendarSyncStatus.addCalendar("RDO-CAL", "Amy", Calendar("1")));
            CalendarSyncStatus.addEvent("RDO-EV", 5, "1", GALLALIACalendarType.PERSONAL, 100, 200, new List<int> { 11, 12 });
            EventStatus ev2 = CalendarSyncStatus.addEvent("RDO-EV2", 6, "1", GALLALIACalendarType.PERSONAL, 100, 200);
            // Without a reload: a second add gives the same event, and a calendar or event that is
            // removed right after its add leaves no row behind.
            Assert.Same(ev2, CalendarSyncStatus.addEvent("RDO-EV2", 6, "1", GALLALIACalendarType.PERSONAL, 100, 200));
            // An event removed right after its add leaves no database row.
            CalendarSyncStatus.removeEvent(CalendarSyncStatus.addEvent("RDO-EV3", 7, "1", GALLALIACalendarType.PERSONAL, 100, 200));
            Assert.Null(CalendarSyncStatus.getEventStatusFromDb(7, "1", GALLALIACalendarType.PERSONAL));
            CalendarSyncStatus.addCalendar("RDO-CAL2", "Two", Calendar("2"));
            // The Tuple overload reports a successful removal, and the database row is gone.
            Assert.True(CalendarSyncStatus.removeCalendar(Tuple.Create("2", GALLALIACalendarType.PERSONAL)));
            Assert.Null(CalendarSyncStatus.getCalendarStatusFromDb("2", GALLALIACalendarType.PERSONAL));

            CalendarSyncStatus.loadCalendarStatusList();
            CalendarStatus calendar = CalendarSyncStatus.getCalendarStatus("1", GALLALIACalendarType.PERSONAL);
            Assert.Equal("RDO-CAL", calendar.sRDOEntryID);
            Assert.Equal(GALLALIACalendarRight.WRITE_SELF, calendar.nRight);
            Assert.Equal(3, calendar.nMetadata);
            EventStatus ev = CalendarSyncStatus.getEventStatusByRdoID("RDO-EV", "1", GALLALIACalendarType.PERSONAL);
            Assert.Equal(new[] { 11, 12 }, ev.ExDates);
            ev.nLastModifyTime = 300;
            CalendarSyncStatus.updateEventStatusToDb(ev);
            // This update includes an unrecognised key, and after the reload the modify time is
            // still 77. The update with only a valid key below does take effect.
            CalendarSyncStatus.updateCalendarStatusToDb(calendar.nCalendarStatusDbID, new Dictionary<string, object> { { "nLastModifytime", 88 }, { "bad key", 1 } });
            CalendarSyncStatus.updateCalendarStatusToDb(calendar.nCalendarStatusDbID, new Dictionary<string, object> { { "sDisplayNameAtOutlook", "Amy 2" } });
            Assert.Equal(300, CalendarSyncStatus.getEventStatusFromDb(5, "1", GALLALIACalendarType.PERSONAL).nLastModifyTime);
            // Removing event 5 leaves only event 6, as the next reload shows.
            CalendarSyncStatus.removeEvent(ev);

            CalendarSyncStatus.loadCalendarStatusList();
            calendar = CalendarSyncStatus.getCalendarStatus("1", GALLALIACalendarType.PERSONAL);
            Assert.Equal(77, calendar.nLastModifyTime);
            Assert.Equal("Amy 2", calendar.sDisplayNameAtOutlook);
            Assert.Equal(new[] { 6 }, calendar.stEventStatusList.Select(e => e.nGALLALIAEventID));
            Assert.True(CalendarSyncStatus.removeCalendar(Tuple.Create("1", GALLALIACalendarType.PERSONAL)));
            // A second removal of the same calendar, through the two-argument overload, returns
            // false.
            Assert.False(CalendarSyncStatus.removeCalendar("1", GALLALIACalendarType.PERSONAL));
            CalendarSyncStatus.loadCalendarStatusList();
            Assert.Empty(CalendarSyncStatus.getCalendarStatusList());
            // Removing the calendar also removes the rows of its events.
            Assert.Null(CalendarSyncStatus.getEventStatusFromDb(6, "1", GALLALIACalendarType.PERSONAL));
        }
        finally
        {
            StatusDatabase.closeDbConnection();
        }
    }

    [Fact]
    public void TheOlderJsonCalendarStatusLoads()
    {
        string dir = TestEnv.NewDir();
        string map = Path.Combine(dir, "idmap");
        // The calendar list file points each calendar at its own event mapping file, and type 0
        // loads as PERSONAL.
        File.WriteAllText(map + "_calendar", "[{\"sGALLALIACalendarID\":\"1\",\"nType\":0,\"sRDOEntryID\":\"RDO-CAL\",\"sMappingFile\":\"" + map + "_1\"}]");
        File.WriteAllText(map + "_1", "[{\"sRDOEntryID\":\"RDO-EV\",\"nGALLALIAEventID\":5,\"ExDates\":[9]}]");
        CalendarSyncStatus.setFilepath(map);
        CalendarSyncStatus.load();
        Assert.True(CalendarSyncStatus.getIsValid());
        Assert.Equal(new[] { 9 }, CalendarSyncStatus.getEventListOfCalendar("1", GALLALIACalendarType.PERSONAL).Single().ExDates);

        // An empty mapping file makes the load drop its calendar.
        File.WriteAllText(map + "_1", "");
        CalendarSyncStatus.load(map);
        Assert.Empty(CalendarSyncStatus.getCalendarStatusList());

        File.WriteAllText(map + "_calendar", "not json");
        // Text that is not JSON makes load throw and leaves the status marked as not valid.
        Assert.ThrowsAny<Exception>(() => CalendarSyncStatus.load(map));
        Assert.False(CalendarSyncStatus.getIsValid());

        // A missing file is not an error: the status is valid and empty.
        CalendarSyncStatus.load(Path.Combine(dir, "missing"));
        Assert.True(CalendarSyncStatus.getIsValid());
        Assert.Empty(CalendarSyncStatus.getCalendarStatusList());
    }

    [Fact]
    public void ContactStatusIsKeptInTheDatabase()
    {
        string dir = TestEnv.NewDir();
        Assert.True(StatusDatabase.CreateDatabase(Path.Combine(dir, "status.db")));
        try
        {
            var status = new ContactSyncStatus(Path.Combine(dir, "contacts"));
            // Address book "" has root directory D1, which matches the RDO folder RDO-ROOT.
            status.setAddressBookToDb("", "My Contacts", "D1", "RDO-ROOT");
            status.setEntryToDb("", new EntryStatus { gallalia = new StatusData { id = "D2", parent = "D1", etag = "Friends" }, rdo = new StatusData { id = "RDO-D2", parent = "RDO-ROOT", etag = "Friends" }, type = EntryType.directory });
            status.setEntryToDb("", new EntryStatus { gallalia = new StatusData { id = "C3", parent = "D2", etag = "10" }, rdo = new StatusData { id = "RDO-C3", parent = "RDO-D2", etag = "20" }, type = EntryType.contact });
            // Storing C3 again replaces the first record, so its etag is 11 after loading.
            status.setEntryToDb("", new EntryStatus { gallalia = new StatusData { id = "C3", parent = "D2", etag = "11" }, rdo = new StatusData { id = "RDO-C3", parent = "RDO-D2", etag = "21" }, type = EntryType.contact });
            // Entries for an address book that was never set are refused.
            Assert.False(status.setEntryToDb("unknown", new EntryStatus()));

            // A new instance reads only from the database, which proves that the earlier calls
            // wrote to it.
            var loaded = new ContactSyncStatus(Path.Combine(dir, "contacts"));
            loaded.loadContactSyncFromDb();
            Assert.Equal("D1", loaded.getGALLALIAId("", "RDO-ROOT"));
            Assert.Equal("RDO-D2", loaded.getRDOId("", "D2"));
            Assert.Null(loaded.getRDOId("", "C99"));
            EntryStatus carol = loaded.getEntryByRDOId("", "RDO-C3");
            Assert.Equal(EntryType.contact, carol.type);
            Assert.Equal("11", carol.gallalia.etag);
            Assert.Equal("RDO-D2", carol.rdo.parent);

            // Unsetting the directory D2 and saving leaves its child C3 in place.
            loaded.unsetEntry("", "D2");
            loaded.saveContactStatusToDb("");
            loaded.loadContactSyncFromDb();
            Assert.Equal(new[] { "C3" }, loaded.getEntryList("").Select(e => e.gallalia.id));

            // A new root discards the entries.
            loaded.setAddressBookToDb("", "My Contacts", "D1", "RDO-ROOT2");
            loaded.loadContactSyncFromDb();
            Assert.Equal("RDO-ROOT2", loaded.getAddressBook("").root.rdo.id);
            Assert.Empty(loaded.getEntryList(""));

            // Unsetting the address book removes it, so nothing remains after the reload.
            loaded.unsetAddressBookFromDb("");
            loaded.loadContactSyncFromDb();
            Assert.Empty(loaded.AdbList);
        }
        finally
        {
            StatusDatabase.closeDbConnection();
        }
    }

    [Fact]
    public void TheOlderContactStatusFilesLoad()
    {
        // The older file names include the account address, so an account must be set before the
        // files are built.
        Settings.account = new AccountSetting { sEmail = "amy@example.test" };
        string file = Path.Combine(TestEnv.NewDir(), "contacts");
        var files = new SyncStatus(file);
        files.setAddressBook("", "D1", "RDO-ROOT");
        files.setAddressBook("PA9", "D90", "RDO-PA9");
        files.setEntry("", new EntryStatus("C3", "RDO-C3") { type = EntryType.contact });
        Assert.Equal(file + "_amy@example.test", files.getPath(""));

        var loaded = new ContactSyncStatus(file);
        Assert.True(loaded.load());
        // Each address book set through the older format is found, in the order it was set.
        Assert.Equal(new[] { "", "PA9" }, loaded.getIdList());
        Assert.Equal("RDO-C3", loaded.getEntryByGALLALIAStatusId("", "C3").rdo.id);
        Assert.Equal(EntryType.contact, loaded.getEntryByGALLALIAStatusId("", "C3").type);

        // A new root for the book discards its entries, and PA9 is removed, so adding entries to
        // PA9 then fails.
        files.setAddressBook("", "D1", "RDO-NEW");
        files.unsetAddressBook("PA9");
        Assert.False(files.setEntry("PA9", new EntryStatus("C91", "RDO-C91")));
        // A fresh reader confirms on disk that only the book with the empty ID remains, now rooted
        // at RDO-NEW and with no entries.
        var again = new SyncStatus(file);
        Assert.True(again.load());
        Assert.Equal(new[] { "" }, again.AdbList.Select(a => a.adbId));
        Assert.Empty(again.getEntryList(""));
        Assert.Equal("D1", again.getGALLALIAId("", "RDO-NEW"));
    }
}
