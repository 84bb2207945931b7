// Stand-in for Redemption: appointments with their times, recipients, reminders and recurrence.
// Start/End are machine local time; StartInStartTimeZone/EndInEndTimeZone are the same instants in
// the item's own zones; occurrences follow the pattern's rule in the start zone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Redemption
{
    public enum rdoMeetingStatus
    {
        olNonMeeting = 0,
        olMeeting = 1,
        olMeetingReceived = 3
    }

    public enum rdoRecurrenceType
    {
        olRecursDaily = 0,
        olRecursWeekly = 1,
        olRecursMonthly = 2,
        olRecursMonthNth = 3,
        olRecursYearly = 5,
        olRecursYearNth = 6
    }

    public enum rdoRecurrenceEndKind
    {
        rekEndByDate = 1,
        rekEndAfterOccurrences = 2,
        rekNoEndDate = 3
    }

    public class RDOAppointmentItem : RDOMail
    {
        private const string OrganizerTag = "http://schemas.microsoft.com/mapi/proptag/0x0042001F";
        private DateTime startUtc, endUtc;
        private RDORecurrencePattern pattern;
        private readonly RDORecurrencePattern occurrenceOf;

        internal RDOAppointmentItem(RDOFolder parent) : base(parent, "IPM.Appointment")
        {
            DateTime now = DateTime.UtcNow;
            startUtc = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute >= 30 ? 30 : 0, 0, DateTimeKind.Utc).AddMinutes(30);
            endUtc = startUtc.AddMinutes(30);
            StartTimeZone = EndTimeZone = RDOTimeZones.All.CurrentTimeZone;
            Recipients = new RDORecipients();
            ReminderMinutesBeforeStart = 15;
        }

        /// <summary>An occurrence of a recurring item, starting at the given instant.</summary>
        internal RDOAppointmentItem(RDOAppointmentItem master, RDORecurrencePattern pattern, DateTime occurrenceUtc) : this(master.Parent)
        {
            occurrenceOf = pattern;
            OccurrenceUtc = occurrenceUtc;
            StartTimeZone = master.StartTimeZone;
            EndTimeZone = master.EndTimeZone;
            AllDayEvent = master.AllDayEvent;
            startUtc = occurrenceUtc;
            endUtc = occurrenceUtc + (master.endUtc - master.startUtc);
            Subject = master.Subject;
            Location = master.Location;
            Body = master.Body;
            BodyFormat = master.BodyFormat;
            this[OrganizerTag] = master[OrganizerTag];
            foreach (RDORecipient r in master.Recipients)
                Recipients.AddEx(r.Name, r.Address, "SMTP", (rdoMailRecipientType)r.Type);
            ReminderSet = master.ReminderSet;
            ReminderMinutesBeforeStart = master.ReminderMinutesBeforeStart;
        }

        internal DateTime OccurrenceUtc { get; private set; }
        public RDOTimeZone StartTimeZone { get; set; }
        public RDOTimeZone EndTimeZone { get; set; }
        public bool AllDayEvent { get; set; }
        public string Location { get; set; }
        public string GlobalAppointmentID { get; set; }
        public rdoMeetingStatus MeetingStatus { get; set; }
        public bool ReminderSet { get; set; }
        public bool ReminderOverrideDefault { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public DateTime ReminderTime { get; set; }
        public RDORecipients Recipients { get; private set; }

        public string Organizer
        {
            get { return this[OrganizerTag] as string; }
        }

        public bool IsRecurring
        {
            get { return pattern != null; }
        }

        /// <summary>Keeps the duration: End moves with it.</summary>
        public DateTime Start
        {
            get { return ToZone(startUtc, TimeZoneInfo.Local); }
            set { SetStart(FromZone(value, TimeZoneInfo.Local)); }
        }

        public DateTime End
        {
            get { return ToZone(endUtc, TimeZoneInfo.Local); }
            set { endUtc = FromZone(value, TimeZoneInfo.Local); }
        }

        public DateTime StartInStartTimeZone
        {
            get { return ToZone(startUtc, StartTimeZone.Info); }
            set { SetStart(FromZone(value, StartTimeZone.Info)); }
        }

        public DateTime EndInEndTimeZone
        {
            get { return ToZone(endUtc, EndTimeZone.Info); }
            set { endUtc = FromZone(value, EndTimeZone.Info); }
        }

        /// <summary>Minutes from Start to End.</summary>
        public int Duration
        {
            get { return (int)(endUtc - startUtc).TotalMinutes; }
            set { endUtc = startUtc.AddMinutes(value); }
        }

        /// <summary>Makes the item recurring: weekly on the start's weekday until told otherwise.</summary>
        public RDORecurrencePattern GetRecurrencePattern()
        {
            if (pattern == null)
                pattern = new RDORecurrencePattern(this);
            return pattern;
        }

        /// <summary>
        /// An Outlook item gets its global id on its first save; saving an occurrence records it
        /// as a changed exception of its series.
        /// </summary>
        public override void Save()
        {
            if (occurrenceOf != null)
            {
                occurrenceOf.Exceptions.Record(this, false);
                occurrenceOf.Master.Save();
                return;
            }
            if (GlobalAppointmentID == null)
                GlobalAppointmentID = "040000008200E00074C5B7101A82E008" + new string('0', 40) + "10000000" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            base.Save();
        }

        /// <summary>Deleting an occurrence records a deleted exception of its series.</summary>
        public override void Delete(object DeleteFlags = null)
        {
            if (occurrenceOf != null)
            {
                occurrenceOf.Exceptions.Record(this, true);
                occurrenceOf.Master.Save();
                return;
            }
            base.Delete(DeleteFlags);
        }

        private void SetStart(DateTime utc)
        {
            TimeSpan duration = endUtc - startUtc;
            startUtc = utc;
            endUtc = utc + duration;
        }

        private static DateTime ToZone(DateTime utc, TimeZoneInfo zone)
        {
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, zone), DateTimeKind.Unspecified);
        }

        private static DateTime FromZone(DateTime time, TimeZoneInfo zone)
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), zone);
        }
    }

    public class RDORecurrencePattern
    {
        private int occurrences;
        private DateTime patternEndDate;

        internal RDORecurrencePattern(RDOAppointmentItem master)
        {
            Master = master;
            DateTime start = master.StartInStartTimeZone;
            RecurrenceType = rdoRecurrenceType.olRecursWeekly;
            Interval = 1;
            DayOfMonth = start.Day;
            MonthOfYear = start.Month;
            Instance = 1;
            PatternEndKind = rdoRecurrenceEndKind.rekNoEndDate;
            Exceptions = new RDOExceptions();
        }

        private rdoRecurrenceType recurrenceType;

        internal RDOAppointmentItem Master { get; private set; }

        /// <summary>A daily pattern starts with no weekday mask, a weekly one on the start's day.</summary>
        public rdoRecurrenceType RecurrenceType
        {
            get { return recurrenceType; }
            set
            {
                recurrenceType = value;
                if (value == rdoRecurrenceType.olRecursDaily)
                    DayOfWeekMask = 0;
                else if (value == rdoRecurrenceType.olRecursWeekly && DayOfWeekMask == 0)
                    DayOfWeekMask = 1 << (int)Master.StartInStartTimeZone.DayOfWeek;
            }
        }
        public int Interval { get; set; }
        /// <summary>Sunday 1, Monday 2 ... Saturday 64.</summary>
        public int DayOfWeekMask { get; set; }
        public int DayOfMonth { get; set; }
        /// <summary>1 to 4, or 5 for the last.</summary>
        public int Instance { get; set; }
        public int MonthOfYear { get; set; }
        public rdoRecurrenceEndKind PatternEndKind { get; set; }
        public RDOExceptions Exceptions { get; private set; }

        public DateTime PatternStartDate
        {
            get { return Master.StartInStartTimeZone.Date; }
        }

        public int Duration
        {
            get { return Master.Duration; }
            set { Master.Duration = value; }
        }

        public int Occurrences
        {
            get { return occurrences; }
            set { occurrences = value; PatternEndKind = rdoRecurrenceEndKind.rekEndAfterOccurrences; }
        }

        public DateTime PatternEndDate
        {
            get { return patternEndDate; }
            set { patternEndDate = value; PatternEndKind = rdoRecurrenceEndKind.rekEndByDate; }
        }

        public bool NoEndDate
        {
            get { return PatternEndKind == rdoRecurrenceEndKind.rekNoEndDate; }
            set
            {
                if (value)
                    PatternEndKind = rdoRecurrenceEndKind.rekNoEndDate;
            }
        }

        /// <summary>
        /// The occurrence on the given date (a changed one if it was changed); throws when the
        /// rule has none that day or it was deleted.
        /// </summary>
        public RDOAppointmentItem GetOccurence(DateTime StartDate)
        {
            DateTime date = StartDate.Date;
            if (!IsOccurrence(date))
                throw Mapi.NotFound("Occurrence on " + date.ToShortDateString());
            DateTime wall = date + Master.StartInStartTimeZone.TimeOfDay;
            DateTime utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(wall, DateTimeKind.Unspecified), Master.StartTimeZone.Info);
            RDOException exception = Exceptions.Find(utc);
            if (exception != null && exception.Item == null)
                throw Mapi.NotFound("Deleted occurrence on " + date.ToShortDateString());
            return exception != null ? exception.Item : new RDOAppointmentItem(Master, this, utc);
        }

        private bool IsOccurrence(DateTime date)
        {
            if (!MatchesRule(date))
                return false;
            switch (PatternEndKind)
            {
                case rdoRecurrenceEndKind.rekEndByDate:
                    return date <= patternEndDate.Date;
                case rdoRecurrenceEndKind.rekEndAfterOccurrences:
                    int count = 0;
                    for (DateTime d = PatternStartDate; d <= date && count <= occurrences; d = d.AddDays(1))
                        if (MatchesRule(d))
                            count++;
                    return count <= occurrences;
            }
            return true;
        }

        private bool MatchesRule(DateTime date)
        {
            DateTime start = PatternStartDate;
            if (date < start)
                return false;
            int interval = Interval > 0 ? Interval : 1;
            int months = (date.Year - start.Year) * 12 + date.Month - start.Month;
            int years = date.Year - start.Year;
            bool onDay = (DayOfWeekMask & (1 << (int)date.DayOfWeek)) != 0;
            switch (RecurrenceType)
            {
                case rdoRecurrenceType.olRecursDaily:
                    return (date - start).Days % interval == 0 && (DayOfWeekMask == 0 || onDay);
                case rdoRecurrenceType.olRecursWeekly:
                    int weeks = (date.AddDays(-(int)date.DayOfWeek) - start.AddDays(-(int)start.DayOfWeek)).Days / 7;
                    return weeks % interval == 0 && onDay;
                case rdoRecurrenceType.olRecursMonthly:
                    return months % interval == 0 && date.Day == Math.Min(DayOfMonth, DateTime.DaysInMonth(date.Year, date.Month));
                case rdoRecurrenceType.olRecursMonthNth:
                    return months % interval == 0 && date == NthDay(date.Year, date.Month);
                case rdoRecurrenceType.olRecursYearly:
                    return years % interval == 0 && date.Month == MonthOfYear && date.Day == Math.Min(DayOfMonth, DateTime.DaysInMonth(date.Year, date.Month));
                case rdoRecurrenceType.olRecursYearNth:
                    return years % interval == 0 && date.Month == MonthOfYear && date == NthDay(date.Year, date.Month);
            }
            return false;
        }

        /// <summary>The Instance-th day of the month on one of the mask's weekdays; 5 is the last.</summary>
        private DateTime? NthDay(int year, int month)
        {
            List<DateTime> days = Enumerable.Range(1, DateTime.DaysInMonth(year, month))
                .Select(d => new DateTime(year, month, d))
                .Where(d => (DayOfWeekMask & (1 << (int)d.DayOfWeek)) != 0).ToList();
            if (days.Count == 0)
                return null;
            if (Instance >= 5)
                return days.Last();
            return Instance >= 1 && Instance <= days.Count ? days[Instance - 1] : (DateTime?)null;
        }
    }

    public class RDOException
    {
        internal DateTime OriginalUtc { get; set; }

        /// <summary>The original start of the occurrence, in machine local time.</summary>
        public DateTime OriginalDate
        {
            get { return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(OriginalUtc, TimeZoneInfo.Local), DateTimeKind.Unspecified); }
        }

        /// <summary>The changed occurrence; null for a deleted one.</summary>
        public RDOAppointmentItem Item { get; internal set; }
    }

    public class RDOExceptions : IEnumerable
    {
        private readonly List<RDOException> list = new List<RDOException>();

        public int Count
        {
            get { return list.Count; }
        }

        /// <summary>1-based.</summary>
        public RDOException this[int Index]
        {
            get { return list[Index - 1]; }
        }

        public IEnumerator GetEnumerator()
        {
            return list.ToList().GetEnumerator();
        }

        internal RDOException Find(DateTime originalUtc)
        {
            return list.Find(x => x.OriginalUtc == originalUtc);
        }

        /// <summary>A changed or deleted occurrence keeps its place when recorded again.</summary>
        internal void Record(RDOAppointmentItem occurrence, bool deleted)
        {
            RDOException exception = Find(occurrence.OccurrenceUtc);
            if (exception == null)
                list.Add(exception = new RDOException { OriginalUtc = occurrence.OccurrenceUtc });
            exception.Item = deleted ? null : occurrence;
        }
    }
}
