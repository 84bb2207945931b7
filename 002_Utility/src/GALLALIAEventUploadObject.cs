/*
 * Converts an Outlook appointment read through Redemption into flat event fields. It then
 * serializes them as a URL-encoded form body for the calendar server's event API. The
 * RDOAppointmentItem constructor fills every field except feeds and calendar_id, and the caller
 * must set those two before getParamString, or that method returns null. The constructor derives
 * the time-zone name and seconds offset, alarms, attendees, a recurrence rule and excluded dates.
 * getParamString emits them with the inherited append helpers, skipping blank values and any
 * section whose list is empty or whose object is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Redemption;

namespace Utility
{
    public class GALLALIAEventUploadObject : GALLALIAUploadObject
    {
        /// <summary>
        /// feeds is the path segment naming the calendar kind and calendar_id the server calendar;
        /// getParamString requires both, and neither constructor sets them.
        /// </summary>
        public string feeds,
            calendar_id,
            uid;
        public bool allday;
        public DateTime dtstart, dtend;
        public string description,
            summary,
            location,
            organizer,
            offset;
        public bool send_meeting_mail;
        public string lang,
            timezone_dtstart,
            timezone_dtend;
        /// <summary>
        /// routine_rule stays null unless the appointment recurs, and exdates also needs at least
        /// one exception; a null value makes getParamString leave out that whole section.
        /// </summary>
        public GALLALIARoutineRule routine_rule;
        public List<GALLALIAAlarm> alarms;
        public List<GALLALIAAttendee> attendees;
        public List<GALLALIAExdate> exdates;
        /// <summary>
        /// Creates the two lists getParamString reads Count from, so they must not be null; offset,
        /// routine_rule and exdates are left null here.
        /// </summary>
        public GALLALIAEventUploadObject()
        {
            alarms = new List<GALLALIAAlarm>();
            attendees = new List<GALLALIAAttendee>();
        }

        public GALLALIAEventUploadObject(RDOAppointmentItem item)
        {
            alarms = new List<GALLALIAAlarm>();
            attendees = new List<GALLALIAAttendee>();
            // The Outlook global ID is turned into a UID; IDs without the embedded marker pass
            // through unchanged.
            this.uid = GALLALIAUtil.convertGlobalAppointmentIDToUID(item.GlobalAppointmentID);
            this.allday = item.AllDayEvent;
            this.dtstart = item.StartInStartTimeZone;
            this.dtend = item.EndInEndTimeZone;
            this.description = item.Body;
            this.summary = item.Subject;
            this.location = item.Location;
            // IndexOf > 0 requires an '@' after the first character, so an organizer that is only
            // a display name falls back to the sender address.
            if (item.Organizer !=null && item.Organizer.IndexOf('@') > 0)
            {
                this.organizer = item.Organizer;
            }
            else
            {
                this.organizer = item.SenderEmailAddress;
            }
            // Bias is the minutes added to local time to reach UTC, so negating it and multiplying
            // by 60 gives seconds east of UTC: a Bias of -480 becomes "28800".
            this.offset = (item.StartTimeZone.Bias * -60).ToString();
            this.send_meeting_mail = false;
            this.lang = "tw";

            // Any zone whose ID contains the text Taipei gets a hard-coded name in the same
            // name@seconds form that the other branches build.
            if (item.StartTimeZone.ID.Contains("Taipei"))
            {
                timezone_dtstart = "Asia/Taipei@28800";
                timezone_dtend = "Asia/Taipei@28800";
            }
            else if (item.StartTimeZone.StandardBias != item.StartTimeZone.DaylightBias &&
                     dtstart > item.StartTimeZone.DaylightDate &&
                     dtstart < item.StartTimeZone.StandardDate)
            {
                // Reached when the zone has daylight saving and dtstart falls strictly between the
                // daylight and standard transition dates. The daylight bias is added and offset is
                // overwritten, which also changes how getParamString converts until and exdate
                // timestamps. Example: Bias 300 with DaylightBias -60 gives 240, so offset becomes
                // "-14400".
                int actualNowBias = (item.StartTimeZone.Bias + item.StartTimeZone.DaylightBias);
                offset = (actualNowBias * -60).ToString();
                this.timezone_dtstart = FormatConvert.convertOffsetToGALLALIATimeZoneName(actualNowBias * -60) + "@" + offset;
                this.timezone_dtend = FormatConvert.convertOffsetToGALLALIATimeZoneName(actualNowBias * -60) + "@" + offset;
            }
            else
            {
                // No daylight adjustment applies, so the name comes from the base bias and is
                // joined with the offset computed above.
                this.timezone_dtstart = FormatConvert.convertOffsetToGALLALIATimeZoneName(item.StartTimeZone.Bias * -60) + "@" + offset;
                this.timezone_dtend = FormatConvert.convertOffsetToGALLALIATimeZoneName(item.StartTimeZone.Bias * -60) + "@" + offset;
            }

            // Only an active reminder with a non-negative lead time becomes an alarm, and at most
            // one is added.
            if (item.ReminderMinutesBeforeStart >= 0 && item.ReminderSet)
            {
                GALLALIAAlarm alarm = new GALLALIAAlarm();
                alarm.nBeforeMinute = item.ReminderMinutesBeforeStart;
                alarm.nAction = AlarmAction.DISPLAY;
                alarm.nRepeat = 1;
                alarms.Add(alarm);
            }

            if (item.Recipients.Count > 0)
            {
                foreach (RDORecipient recipient in item.Recipients)
                {
                    // Each recipient becomes an attendee with a mailto: address; only Type 1 maps
                    // to role 1, so optional and resource recipients both become role 2.
                    GALLALIAAttendee attendee = new GALLALIAAttendee();
                    attendee.sAttendee_cn = recipient.Name;
                    attendee.sAttendee = "mailto:" + recipient.Address;
                    //olRequired = 1, olOptional=2, olResourc=3
                    attendee.nAttendee_role = (recipient.Type == 1) ? 1 : 2;
                    attendees.Add(attendee);
                   
                }
            }

            // start routine rule processing
            if (item.IsRecurring)
            {
                routine_rule = new GALLALIARoutineRule();
                RDORecurrencePattern rp = item.GetRecurrencePattern();

                // Each Outlook recurrence type maps to an RRULE frequency plus BY parts; a type
                // not listed leaves sFrequency unset, and appendStrString then omits freq.
                switch (rp.RecurrenceType)
                {
                    case rdoRecurrenceType.olRecursDaily:
                        routine_rule.sFrequency = "DAILY";
                        // A daily pattern that carries a weekday mask is sent as DAILY restricted
                        // to those days.
                        if (rp.DayOfWeekMask != 0)
                        {
                            routine_rule.sByDay = FormatConvert.convertWeekMaskToDayString(rp.DayOfWeekMask);
                        }
                        break;
                    case rdoRecurrenceType.olRecursMonthly:
                        routine_rule.sFrequency = "MONTHLY";
                        routine_rule.sByMonthday = Convert.ToString(rp.DayOfMonth);
                        break;
                    case rdoRecurrenceType.olRecursMonthNth:
                        routine_rule.sFrequency = "MONTHLY";
                        routine_rule.sByDay = FormatConvert.convertWeekMaskToDayString(rp.DayOfWeekMask);
                        // Outlook instance 5 means the last matching weekday and is sent as set
                        // position -1; values 1 to 4 pass through unchanged.
                        routine_rule.sBySetpos = Convert.ToString(rp.Instance == 5 ? -1 : rp.Instance );
                        break;
                    case rdoRecurrenceType.olRecursWeekly:
                        routine_rule.sFrequency = "WEEKLY";
                        routine_rule.sByDay = FormatConvert.convertWeekMaskToDayString(rp.DayOfWeekMask);
                        break;
                    case rdoRecurrenceType.olRecursYearly:
                        routine_rule.sFrequency = "YEARLY";
                        routine_rule.sByMonth = Convert.ToString(rp.MonthOfYear);
                        routine_rule.sByMonthday = Convert.ToString(rp.DayOfMonth);
                        break;
                    case rdoRecurrenceType.olRecursYearNth:
                        routine_rule.sFrequency = "YEARLY";
                        routine_rule.sByMonth = Convert.ToString(rp.MonthOfYear);
                        routine_rule.sByDay = FormatConvert.convertWeekMaskToDayString(rp.DayOfWeekMask);
                        routine_rule.sBySetpos = Convert.ToString(rp.Instance == 5 ? -1 : rp.Instance);
                        break;
                }
                routine_rule.nInterval = rp.Interval;

                
                // 0 and -1 are the "not set" markers that getParamString tests, so a pattern with
                // no end sends neither count nor until.
                routine_rule.nCount = 0;
                routine_rule.nUntil = -1;
                switch (rp.PatternEndKind)
                {
                    case rdoRecurrenceEndKind.rekEndAfterOccurrences:
                        routine_rule.nCount = rp.Occurrences;
                        break;
                    case rdoRecurrenceEndKind.rekEndByDate:
                        // The end date is combined with the start's time of day, so until lines up
                        // with the occurrence start time rather than midnight.
                        routine_rule.nUntil = Util.datetime2Timestamp(rp.PatternEndDate.Date.Add(dtstart.TimeOfDay));
                        break;
                }
                if (rp.Exceptions.Count > 0)
                {
                    exdates = new List<GALLALIAExdate>();
                    // Redemption collections are 1-based, so the loop runs from 1 through Count
                    // inclusive.
                    for (int i = 1; i <= rp.Exceptions.Count; i++)
                    {
                        GALLALIAExdate ex = new GALLALIAExdate();
                        // Each exception's original date plus the series start's time of day gives
                        // the excluded occurrence's start; a start at 09:30 adds 34200 seconds to
                        // midnight of that date.
                        ex.nExdate = Util.datetime2Timestamp(rp.Exceptions[i].OriginalDate.Date.AddSeconds((item.Start - item.Start.Date).TotalSeconds));
                        exdates.Add(ex);
                    }
                }
            }
            // end routine rule process
        }

        /// <summary>
        /// Builds the form body, or returns null when feeds or calendar_id is missing. Blank string
        /// fields yield null fragments, which Append ignores, so those fields are simply left out.
        /// </summary>
        public override string getParamString()
        {
            StringBuilder sb = new StringBuilder();
            //param checker
            if (string.IsNullOrEmpty(this.feeds) || string.IsNullOrEmpty(this.calendar_id))
            {
                return null;
            }
            // basic parameters
            sb.Append("feeds=" + this.feeds);
            sb.Append("&calendar_id=" + this.calendar_id);
            sb.Append(appendStrString("uid", this.uid));
            sb.Append(appendBoolString("allday", this.allday));
            // All-day events send only the eight-digit date. Timed events send the date, a literal
            // T and a six-digit time, with no zone suffix.
            if (this.allday == true)
            {
                sb.Append(appendStrString("dtstart", this.dtstart.ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
                sb.Append(appendStrString("dtend", this.dtend.ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
            }
            else
            {
                sb.Append(appendStrString("dtstart", this.dtstart.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture)));
                sb.Append(appendStrString("dtend", this.dtend.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture)));
            }
            sb.Append(appendStrString("description", this.description));
            sb.Append(appendStrString("summary", this.summary));
            sb.Append(appendStrString("location", this.location));
            sb.Append(appendStrString("offset", this.offset));
            sb.Append(appendBoolString("send_meeting_mail", this.send_meeting_mail));
            sb.Append(appendStrString("lang", this.lang));
            sb.Append(appendStrString("timezone_dtstart", this.timezone_dtstart));
            sb.Append(appendStrString("timezone_dtend", this.timezone_dtend));
            sb.Append(appendStrString("organizer", this.organizer));
            //end basic part

            //alarm part
            if (this.alarms.Count > 0)
            {
                // The count is sent first, then each alarm's keys with a 1-based suffix, so the
                // second alarm's keys end in 2.
                sb.Append(appendIntString("alarm_num", this.alarms.Count));
                for (int i = 0; i < this.alarms.Count; i++)
                {                  
                    sb.Append(appendAlarmString(this.alarms[i], i + 1));
                }
            }
            //end alarm part

            //attendee part
            if (this.attendees.Count > 0)
            {
                sb.Append(appendIntString("attendee_num", this.attendees.Count));
                for (int i = 0; i < this.attendees.Count; i++)
                {
                    sb.Append(appendAttendeeString(this.attendees[i], i + 1));
                }
            }
            //end attendee part

            //routine rule part
            if (this.routine_rule != null)
            {
                // Every BY part is attempted; parts the constructor did not set are null and
                // dropped by appendStrString.
                sb.Append(appendStrString("has_rrule", "true"));
                sb.Append(appendStrString("freq", this.routine_rule.sFrequency));
                sb.Append(appendIntString("interval", this.routine_rule.nInterval));
                sb.Append(appendStrString("by_second", this.routine_rule.sBySecond));
                sb.Append(appendStrString("by_minute", this.routine_rule.sByMinute));
                sb.Append(appendStrString("by_hour", this.routine_rule.sByHour));
                sb.Append(appendStrString("by_day", this.routine_rule.sByDay));
                sb.Append(appendStrString("by_weekno", this.routine_rule.sByWeekno));
                sb.Append(appendStrString("by_monthday", this.routine_rule.sByMonthday));
                sb.Append(appendStrString("by_yearday", this.routine_rule.sByYearday));
                sb.Append(appendStrString("by_month", this.routine_rule.sByMonth));
                sb.Append(appendStrString("by_setpos", this.routine_rule.sBySetpos));
                if (this.routine_rule.nCount != 0)
                {
                    sb.Append(appendIntString("count", this.routine_rule.nCount));
                }
                if (this.routine_rule.nUntil != -1)
                {
                    // The stored timestamp is turned back into a date using offset parsed as
                    // seconds; a null offset parses as 0.
                    sb.Append(appendStrString("until", Util.timestamp2Datetime(this.routine_rule.nUntil, Convert.ToInt32(this.offset)).ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture)));
                }
            }
            //end routine rule part

            //exdate part
            if (exdates != null)
            {
                // The Outlook constructor creates exdates only when exceptions exist, so in that
                // case exdate_num is at least 1.
                sb.Append(appendIntString("exdate_num", exdates.Count));

                for(int i=0; i < exdates.Count; i++)
                {
                    // Uses the same format split as dtstart: date only for all-day events, date
                    // and time otherwise.
                    if (allday)
                    {
                        sb.Append(appendStrString("exdate" + (i + 1).ToString(), Util.timestamp2Datetime(exdates[i].nExdate, Convert.ToInt32(offset)).ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        sb.Append(appendStrString("exdate" + (i + 1).ToString(), Util.timestamp2Datetime(exdates[i].nExdate, Convert.ToInt32(offset)).ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture)));
                    }
                }
            }

            return sb.ToString();
        }
    }
}
