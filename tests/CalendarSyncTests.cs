/*
 * Runs CalendarSynchronizer passes, mostly through env.SyncCalendar, between the in-memory Outlook
 * calendar and the test server, then checks both sides. Server-side changes are made by editing or
 * removing the JObjects that env.ServerEvent and env.Server.Events return, so the next pass sees
 * them as server data. Outlook-side changes go through the Redemption items and Save. The tests
 * cover a first sync in both directions, edits and deletes each way, conflicts decided by which
 * side is newer, matching by uid, one-way rollback, rights and creators, calendar metadata and
 * recurring exceptions. A pass that sends the notification mail throws an exception naming
 * PresentationFramework, and those tests check the state left behind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Redemption;
using Utility;
using Xunit;

public class CalendarSyncTests
{
    [Fact]
    public void FirstSyncBringsServerEventsToOutlookAndOutlookItemsToTheServer()
    {
        using (var env = new TestEnv())
        {
            // This appointment exists only in Outlook and lasts 45 minutes, so on the server dtend
            // minus dtstart should be 45 × 60 = 2700 seconds.
            env.NewAppointment("Dentist", new DateTime(2027, 2, 1, 16, 0, 0), 45);
            var progress = new List<int>();
            // With no synchronization context, BackgroundWorker raises ProgressChanged on pool
            // threads, so the list is filled and read under a lock.
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.ProgressChanged += (s, e) => { lock (progress) progress.Add(e.ProgressPercentage); };
            CalendarSyncStatus.loadCalendarStatusList();
            GALLALIACalendar calendar = GALLALIAUtil.getCalendarsByType(GALLALIACalendarType.PERSONAL).First(c => c.sID == "1");
            Assert.True(RDOUtil.importGALLALIACalendar(calendar, true));
            new CalendarSynchronizer(calendar, worker).syncEventsInCalendar();

            RDOAppointmentItem review = env.Appointment("Project review");
            Assert.Equal(new DateTime(2027, 1, 4, 9, 0, 0), review.StartInStartTimeZone);
            Assert.Equal("Taipei Standard Time", review.StartTimeZone.ID);
            Assert.Equal(60, review.Duration);
            Assert.True(review.ReminderSet);
            Assert.Equal(30, review.ReminderMinutesBeforeStart);
            Assert.Equal("bob@example.test", review.Recipients.Cast<RDORecipient>().Single().Address);

            RDOAppointmentItem weekly = env.Appointment("Team sync");
            RDORecurrencePattern pattern = weekly.GetRecurrencePattern();
            Assert.Equal(rdoRecurrenceType.olRecursWeekly, pattern.RecurrenceType);
            // The first exception has no item, and asking for the 12 January occurrence throws,
            // while the one a week later on 19 January opens.
            Assert.Equal(6, pattern.Occurrences);
            Assert.Null(pattern.Exceptions[1].Item);
            Assert.ThrowsAny<Exception>(() => pattern.GetOccurence(new DateTime(2027, 1, 12)));
            Assert.NotNull(pattern.GetOccurence(new DateTime(2027, 1, 19)));

            JObject dentist = env.ServerEvent("Dentist");
            Assert.Equal(TestEnv.Email, (string)dentist["creator"]);
            Assert.Equal(45 * 60, (int)dentist["dtend"] - (int)dentist["dtstart"]);

            // A second pass in the same run finds nothing to do.
            int calls = env.Server.Calls.Count;
            int items = env.Calendar.Items.Count;
            new CalendarSynchronizer(calendar).syncEventsInCalendar();
            Assert.Equal(calls, env.Server.Calls.Count);
            Assert.Equal(items, env.Calendar.Items.Count);

            // An Outlook edit of an event added in this run is recorded, so a pass after a reload
            // finds nothing to do either.
            RDOAppointmentItem dentistItem = env.Appointment("Dentist");
            dentistItem.Location = "Clinic";
            dentistItem.Save();
            new CalendarSynchronizer(calendar).syncEventsInCalendar();
            Assert.Equal("Clinic", (string)env.ServerEvent("Dentist")["location"]);
            calls = env.Server.Calls.Count;
            env.SyncCalendar();
            Assert.Equal(calls, env.Server.Calls.Count);
            Assert.Equal(items, env.Calendar.Items.Count);

            // The seed's attendee reads "MAILTO:"; it goes back up with one lowercase scheme.
            review.Location = "Room 4";
            review.Save();
            env.SyncCalendar();
            Assert.Equal("mailto:bob@example.test", (string)env.ServerEvent("Project review")["attendee"][0]["attendee"]);
            // The pause lets queued ProgressChanged calls arrive before the highest reported
            // percentage is checked.
            Thread.Sleep(200);
            lock (progress)
                Assert.Equal(100, progress.Max());
        }
    }

    [Fact]
    public void ServerChangesAndDeletesReachOutlook()
    {
        using (var env = new TestEnv())
        {
            env.SyncCalendar();
            JObject review = env.ServerEvent("Project review");
            review["summary"] = "Project review moved";
            // Moving both ends by 3600 seconds shifts the event one hour, from 9:00 to 10:00.
            // Raising last_mod by 5 makes the server copy newer than the last sync.
            review["dtstart"] = (int)review["dtstart"] + 3600;
            review["dtend"] = (int)review["dtend"] + 3600;
            review["last_mod"] = (int)review["last_mod"] + 5;
            // Removing the JObject from its events array deletes the event on the server.
            env.ServerEvent("Team sync").Remove();

            env.SyncCalendar();

            Assert.Equal(new DateTime(2027, 1, 4, 10, 0, 0), env.Appointment("Project review moved").StartInStartTimeZone);
            Assert.Null(env.Appointment("Project review"));
            Assert.Null(env.Appointment("Team sync"));
            // Only the moved review is left: the old title is gone and the deleted series has been
            // removed from Outlook.
            Assert.Equal(1, env.Calendar.Items.Count);
        }
    }

    [Fact]
    public void OutlookChangesAndDeletesReachTheServer()
    {
        using (var env = new TestEnv())
        {
            env.SyncCalendar();
            RDOAppointmentItem review = env.Appointment("Project review");
            review.Subject = "Project review (edited)";
            review.Location = "Room 9";
            review.Save();
            env.Appointment("Team sync").Delete();

            env.SyncCalendar();

            JObject edited = env.ServerEvent("Project review (edited)");
            Assert.Equal("Room 9", (string)edited["location"]);
            // The edit keeps server id 1, so the event is changed in place rather than replaced by
            // a new one.
            Assert.Equal(1, (int)edited["id"]);
            Assert.Null(env.ServerEvent("Team sync"));
            Assert.Single(env.Server.Events("default", "1"));
        }
    }

    [Fact]
    public void WhenBothSidesChangedTheNewerWins()
    {
        using (var env = new TestEnv())
        {
            env.SyncCalendar();
            JObject review = env.ServerEvent("Project review");
            review["summary"] = "Server edit";
            // Adding 100000 seconds puts the server edit well after the Outlook save, so the
            // server wins.
            review["last_mod"] = (int)review["last_mod"] + 100000;
            RDOAppointmentItem item = env.Appointment("Project review");
            item.Subject = "Outlook edit";
            item.Save();
            env.SyncCalendar();
            Assert.NotNull(env.Appointment("Server edit"));
            Assert.Null(env.Appointment("Outlook edit"));

            review = env.ServerEvent("Server edit");
            review["summary"] = "Older server edit";
            // Taking away 200000 seconds leaves last_mod about 100000 seconds below its first
            // value, older than the Outlook edit that follows, so this time Outlook wins.
            review["last_mod"] = (int)review["last_mod"] - 200000;
            item = env.Appointment("Server edit");
            item.Subject = "Newer Outlook edit";
            item.Save();
            env.SyncCalendar();
            Assert.NotNull(env.ServerEvent("Newer Outlook edit"));
            Assert.NotNull(env.Appointment("Newer Outlook edit"));
        }
    }

    [Fact]
    public void TheSameMeetingOnBothSidesIsFoundByUid()
    {
        using (var env = new TestEnv(seed =>
        {
            var events = (JArray)seed["calendars"][0]["events"];
            // A's server copy has a last_mod far above any real save, and B's has 1000, far below.
            // A's server copy should replace its Outlook twin, and B's Outlook copy should replace
            // its server copy.
            events.Add(JObject.Parse("{'id':20,'uid':'meeting-server-newer','summary':'Server copy A','dtstart':1799024400,'dtend':1799028000,'offset':'28800','info':0,'organizer':'amy@example.test','creator':'amy@example.test','last_mod':1999999999}"));
            events.Add(JObject.Parse("{'id':21,'uid':'meeting-outlook-newer','summary':'Server copy B','dtstart':1799024400,'dtend':1799028000,'offset':'28800','info':0,'organizer':'amy@example.test','creator':'amy@example.test','last_mod':1000}"));
        }))
        {
            RDOAppointmentItem a = env.NewAppointment("Outlook copy A", new DateTime(2027, 1, 4, 1, 0, 0));
            a.GlobalAppointmentID = "meeting-server-newer";
            a.Save();
            RDOAppointmentItem b = env.NewAppointment("Outlook copy B", new DateTime(2027, 1, 4, 1, 0, 0));
            b.GlobalAppointmentID = "meeting-outlook-newer";
            b.Save();

            env.SyncCalendar();

            Assert.Null(env.Appointment("Outlook copy A"));
            Assert.NotNull(env.Appointment("Server copy A"));
            Assert.Null(env.ServerEvent("Server copy B"));
            Assert.Equal("meeting-outlook-newer", (string)env.ServerEvent("Outlook copy B")["uid"]);
            // Four items remain: the two seeded events, A's server copy and B's Outlook copy.
            Assert.Equal(4, env.Calendar.Items.Count);
        }
    }

    [Fact]
    public void OneWayModeRollsOutlookChangesBack()
    {
        using (var env = new TestEnv())
        {
            env.SyncCalendar();
            // One-way mode is switched on only after a first normal pass, so the local add, edit
            // and delete that follow are changes to roll back.
            Settings.conf.bCalendarOneWayMode = true;
            env.NewAppointment("Local only", new DateTime(2027, 3, 1, 9, 0, 0));
            RDOAppointmentItem review = env.Appointment("Project review");
            review.Subject = "Local edit";
            review.Save();
            env.Appointment("Team sync").Delete();
            int calls = env.Server.Calls.Count;

            // The rollbacks are done before the notification mail, which needs WPF.
            Exception e = Record.Exception(() => env.SyncCalendar());
            Assert.Contains("PresentationFramework", e.ToString());

            Assert.Null(env.Appointment("Local only"));
            Assert.Null(env.Appointment("Local edit"));
            Assert.NotNull(env.Appointment("Project review"));
            Assert.NotNull(env.Appointment("Team sync"));
            // No server call is made: in one-way mode Outlook changes are undone locally, never
            // uploaded.
            Assert.Equal(calls, env.Server.Calls.Count);
        }
    }

    [Fact]
    public void TwoWayDependsOnTheCalendarRightAndTheEventsCreator()
    {
        using (var env = new TestEnv(seed => seed["calendars"][0]["perm"] = 1))
        {
            GALLALIACalendar calendar = env.SyncCalendar();
            var sync = new CalendarSynchronizer(calendar);
            // The event's creator decides when it is set: the user's own address gives two-way
            // even though the calendar only has perm 1, and another creator gives one-way even
            // when the user is the organizer. With an empty creator, the organizer is compared
            // after its "mailto:" prefix.
            Assert.True(sync.isTwoWay(new GALLALIAEvent { sCreator = TestEnv.Email }));
            Assert.False(sync.isTwoWay(new GALLALIAEvent { sCreator = "bob@example.test", sOrganizer = TestEnv.Email }));
            Assert.True(sync.isTwoWay(new GALLALIAEvent { sCreator = "", sOrganizer = "mailto:" + TestEnv.Email }));
            Assert.False(sync.isTwoWay(new GALLALIAEvent { sCreator = "", sOrganizer = "mailto:bob@example.test" }));
            // With no event, the answer follows the calendar's nPerm: 1 gives two-way and 0 does
            // not.
            Assert.True(sync.isTwoWay());
            calendar.nPerm = 0;
            Assert.False(sync.isTwoWay());
        }
    }

    [Fact]
    public void ReadOnlyCalendarRemovesAnOutlookAdd()
    {
        using (var env = new TestEnv(seed => seed["calendars"][0]["perm"] = 0))
        {
            env.NewAppointment("Not allowed", new DateTime(2027, 3, 1, 9, 0, 0));
            Exception e = Record.Exception(() => env.SyncCalendar());
            Assert.Contains("PresentationFramework", e.ToString());
            Assert.Null(env.Appointment("Not allowed"));
            Assert.Null(env.ServerEvent("Not allowed"));
            // On a read-only calendar, the synced events also arrive with reminders turned off.
            Assert.False(env.Appointment("Project review").ReminderSet);
        }
    }

    [Fact]
    public void ACalendarWhoseMetadataChangesTurnsItsRemindersOff()
    {
        using (var env = new TestEnv())
        {
            env.SyncCalendar();
            Assert.True(env.Appointment("Project review").ReminderSet);
            var calendar = (JObject)env.Server.Events("default", "1").Parent.Parent;
            // Setting metadata and raising mod_time makes the next pass treat the calendar as
            // changed.
            calendar["metadata"] = 1;
            calendar["mod_time"] = (int)calendar["mod_time"] + 10;

            env.SyncCalendar();

            Assert.All(env.Appointments(), a => Assert.False(a.ReminderSet));
            Assert.Equal(1, CalendarSyncStatus.getCalendarStatus("1", GALLALIACalendarType.PERSONAL).nMetadata);
        }
    }

    [Fact]
    public void AChangedOccurrenceIsUploadedAsItsOwnEventAndExcludedFromTheSeries()
    {
        using (var env = new TestEnv())
        {
            RDOAppointmentItem series = env.NewAppointment("Standup", new DateTime(2027, 2, 1, 9, 0, 0), 15);
            RDORecurrencePattern pattern = series.GetRecurrencePattern();
            // The series runs daily for 5 days from 1 February at 9:00. Its 3 February occurrence
            // is then moved to 11:00 and renamed.
            pattern.RecurrenceType = rdoRecurrenceType.olRecursDaily;
            pattern.Occurrences = 5;
            series.Save();
            RDOAppointmentItem moved = pattern.GetOccurence(new DateTime(2027, 2, 3));
            moved.Subject = "Standup (moved)";
            moved.Start = new DateTime(2027, 2, 3, 11, 0, 0);
            moved.Save();

            env.SyncCalendar();

            JObject standup = env.ServerEvent("Standup");
            Assert.Equal("DAILY", (string)standup["rrule"]["freq"]);
            Assert.Equal(5, (int)standup["rrule"]["count"]);
            // The series excludes the moved day by its original 9:00 start, sent as a timestamp
            // string, while the single event keeps the new 11:00 start.
            Assert.Equal(Util.datetime2Timestamp(new DateTime(2027, 2, 3, 9, 0, 0)).ToString(), (string)standup["exdate"].Single()["exdate"]);
            JObject single = env.ServerEvent("Standup (moved)");
            Assert.Equal(Util.datetime2Timestamp(new DateTime(2027, 2, 3, 11, 0, 0)), (int)single["dtstart"]);
            Assert.Equal(0, (int)single["info"] & 8);
            Assert.Null(pattern.Exceptions[1].Item);
        }
    }
}
