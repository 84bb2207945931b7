/*
 * Calls GALLALIAUtil's calendar helpers against the test server that TestEnv sets up. The first
 * test checks calendar listing by type, adding, changing and removing events, renaming a calendar
 * and reading the preference, and its steps must run in the order written, because the later
 * removals and the rename use the statuses recorded earlier. The other tests check how public
 * calendars get their metadata from the preference, and that writes to a calendar with only READ
 * right give null or false.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Redemption;
using Utility;
using Xunit;

public class CalendarApiTests
{
    [Fact]
    public void TheCalendarApiReadsAndChangesTheServer()
    {
        using (var env = new TestEnv())
        {
            Assert.Equal(new[] { "1", "2" }, GALLALIAUtil.getCalendarsByType(GALLALIACalendarType.PERSONAL).Select(c => c.sID));
            Assert.Equal("7", GALLALIAUtil.getCalendarsByType(GALLALIACalendarType.SHARED).Single().sID);
            GALLALIACalendar calendar = env.SyncCalendar();
            Assert.Equal(2, GALLALIAUtil.getEventsOfCalendar(calendar).Count);

            RDOAppointmentItem item = env.NewAppointment("Lunch", new DateTime(2027, 5, 3, 12, 0, 0));
            GALLALIAEventBase added = GALLALIAUtil.addEventFromOutlook(calendar, item);
            Assert.Equal("Lunch", (string)env.ServerEvent("Lunch")["summary"]);

            // The event's status is written and the status list reloaded before
            // getEventStatusByRdoID looks it up by the Outlook entry ID.
            CalendarSyncStatus.addEvent(item.EntryID, added.nID, "1", GALLALIACalendarType.PERSONAL, added.nLastModifyTime, 0);
            CalendarSyncStatus.loadCalendarStatusList();
            EventStatus status = CalendarSyncStatus.getEventStatusByRdoID(item.EntryID, "1", GALLALIACalendarType.PERSONAL);
            item.Subject = "Long lunch";
            item.Save();
            Assert.True(GALLALIAUtil.modifyEvent(status, item));
            // After modifyEvent the status holds the server's new last_mod. The stored sync time
            // is the item's LastModificationTime as a timestamp.
            Assert.Equal((int)env.ServerEvent("Long lunch")["last_mod"], status.nLastModifyTime);
            Assert.Equal(Util.datetime2Timestamp(item.LastModificationTime), CalendarSyncStatus.getEventStatusFromDb(added.nID, "1", GALLALIACalendarType.PERSONAL).nLastSyncTime);
            Assert.True(GALLALIAUtil.removeEvent(status));
            Assert.Null(env.ServerEvent("Long lunch"));
            // Removing by server id 1 takes away the seeded "Project review" event, which is not
            // paired with any Outlook item in this test.
            Assert.True(GALLALIAUtil.removeEvent(1, "1", GALLALIACalendarType.PERSONAL));
            Assert.Null(env.ServerEvent("Project review"));

            CalendarStatus calendarStatus = CalendarSyncStatus.getCalendarStatus("1", GALLALIACalendarType.PERSONAL);
            Assert.True(GALLALIAUtil.modifyCalendarName(calendarStatus, calendar, "Amy (work)"));
            // Events returns the calendar's events array. Its Parent is the JProperty that holds
            // the array, and that property's Parent is the calendar JObject itself.
            var stored = (JObject)env.Server.Events("default", "1").Parent.Parent;
            Assert.Equal("Amy (work)", (string)stored["display_name"]);
            Assert.Equal((int)stored["mod_time"], calendarStatus.nLastModifyTime);

            Assert.Equal("P1=1,domain_P2=2", GALLALIAUtil.getPreference().sPublicCalendarMeta);
            Assert.True(GALLALIAUtil.isCreatorEnabled());
        }
    }

    [Fact]
    public void PublicCalendarsTakeTheirMetadataFromThePreference()
    {
        using (var env = new TestEnv())
        {
            var calendars = GALLALIAUtil.getCalendarsByType(GALLALIACalendarType.PUBLIC);
            // The preference lists the second calendar as domain_P2, while its id reads
            // example.test_P2. Both calendars still get their metadata, 1 and 2, from that string.
            Assert.Equal(1, calendars.Single(c => c.sID == "P1").nMetadata);
            Assert.Equal(2, calendars.Single(c => c.sID == "example.test_P2").nMetadata);
            Assert.All(calendars, c => Assert.Equal(GALLALIACalendarType.PUBLIC, c.Type));
        }
    }

    [Fact]
    public void AReadOnlyCalendarRefusesWrites()
    {
        using (var env = new TestEnv())
        {
            GALLALIACalendar readOnly = GALLALIAUtil.getCalendarsByType(GALLALIACalendarType.PERSONAL).Single(c => c.sID == "2");
            Assert.Equal(GALLALIACalendarRight.READ, readOnly.Right);
            RDOAppointmentItem item = env.NewAppointment("Nope", new DateTime(2027, 5, 3, 12, 0, 0));
            // The status is built by hand with only the calendar id and type, yet that is enough
            // for the READ right to block the add and the rename.
            var status = new CalendarStatus { sGALLALIACalendarID = "2", nType = GALLALIACalendarType.PERSONAL };
            Assert.Null(GALLALIAUtil.addEventFromOutlook(status, item));
            Assert.False(GALLALIAUtil.modifyCalendarName(status, readOnly, "Renamed"));
            Assert.False(GALLALIAUtil.removeEvent(1, "2", GALLALIACalendarType.PERSONAL));
        }
    }
}
