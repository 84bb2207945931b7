/*
 * Supplies a date-suffixed file logger and the data types for calendars, events, alarms, attendees
 * and recurrence exceptions that are read through DataContract member names. It also supplies an
 * e-mail notice that the account owner receives about blocked calendar changes. Log keeps its
 * target path in static state, so setLogFile must run before Write or deleteExpiredLog do
 * anything. Calendar objects are turned into upload parameter strings by
 * GALLALIACalendarUploadObject. SendNotification reads the shared Settings account and
 * configuration, loads a template file and sends the message through SMTP.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Net.Mail;
using System.Net;

namespace Utility
{
    /// <summary>
    /// Static logger: every method works on one process-wide path, so all callers write to the same
    /// set of daily files.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Base path of the log; while it is null, Write and deleteExpiredLog return at once
        /// without error.
        /// </summary>
        private static string sFilePath = null;
        /// <summary>
        /// Threshold in the enum's own order: messages whose level compares greater than this are
        /// dropped.
        /// </summary>
        public static LogLevel Level = LogLevel.DEBUG;

        /// <summary>
        /// Formats one line with a timestamp, the level, the calling method, its line and its
        /// declaring type, then appends it to the current day's file. If the write keeps failing,
        /// it reports to the Windows event log instead.
        /// </summary>
        public static void Write(LogLevel level, string message, params object[] args)
        {
            if (sFilePath == null)
                return;
            if (level > Level)
                return;

            // Frame 1 is the method that called Write, not Write itself; the line number reads 0
            // when no symbol information is loaded.
            var callerInfo = new StackFrame(1, true);
            // Each call picks the file from the current day, so output rolls to a new file at
            // midnight: a base path ending in "log" gives files named "log." followed by yyyyMMdd.
            string LogFileName = sFilePath + DateTime.Now.ToString(".yyyyMMdd");

            // The message is a composite format string even when no args are passed, so a literal
            // brace in it must be doubled or Format throws.
            string log = string.Format(message, args);

            string output = string.Format("[{0}][{1}][{2}:{3} @ {4}] - {5}", DateTime.Now.ToString(), level.ToString().PadLeft(5), callerInfo.GetMethod().Name, callerInfo.GetFileLineNumber().ToString().PadLeft(5), callerInfo.GetMethod().DeclaringType, log);
            string exception = null;

            // Up to ten immediate attempts with no delay between them, for a file briefly held by
            // another writer; exception keeps only the last failure and is cleared on success.
            for (int i = 0; i < 10; i++) {
                try {
                    File.AppendAllText(LogFileName, output + Environment.NewLine, Encoding.UTF8);
                    exception = null;
                } catch (Exception e) { exception = e.ToString(); continue; } 
                break;
            }

            // Only reached when all ten attempts failed; the entry carries the file name, the last
            // error and the line that was lost.
            if (exception != null) {
                using (EventLog eventLog = new EventLog("Application")) {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry(string.Format("Write log to file {0} failed. err: {1}, log content: {2}", LogFileName, exception, output), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Must be called before logging, since Write silently discards everything while the path
        /// is null.
        /// </summary>
        public static void setLogFile(string path)
        {
            sFilePath = path;
        }

        public static string getLogFilePath()
        {
            return sFilePath;
        }

        /// <summary>
        /// Deletes log files older than 30 days from the directory of the configured path. The age
        /// comes from the date suffix, or from the last write time when the suffix does not parse.
        /// </summary>
        public static void deleteExpiredLog()
        {
            if (sFilePath == null)
                return;

            // Throws if the configured path has no directory part that exists.
            var directory = new DirectoryInfo(Path.GetDirectoryName(sFilePath));
            foreach (var file in directory.GetFiles()) {
                var path = file.FullName;
                // Only files whose name before the last dot is exactly "log" are considered, so
                // cleanup matches the daily files only when the configured file name is "log".
                if (Path.GetFileNameWithoutExtension(path) == "log") {
                    DateTime logDate;
                    try {
                        // For "log.20" plus a six-digit month and day, the extension including its
                        // dot is the date text that ParseExact expects.
                        logDate = DateTime.ParseExact(Path.GetExtension(path), ".yyyyMMdd", null);
                    } catch {
                        // Any other suffix, such as one left by a renamed file, falls back to the
                        // file's last write time.
                        logDate = file.LastWriteTime;
                    }

                    // Strictly older than 30 days: a file dated 31 days before today is deleted,
                    // one dated 30 days before is kept.
                    if (logDate.AddDays(30) < DateTime.Today)
                        Util.deleteFile(path);
                }
            }
        }
    }

    /// <summary>
    /// Alarm record of an event; the string action and the raw trigger are the serialized forms,
    /// and the properties below map them to typed values.
    /// </summary>
    [DataContract]
    public class GALLALIAAlarm
    {
        [DataMember(Name = "action")]
        public string sAction;
        [DataMember(Name = "attendee")]
        public string sAttendee;
        [DataMember(Name = "bgntime")]
        public long nBeginTime;
        [DataMember(Name = "description")]
        public string sDescription;
        [DataMember(Name = "duration")]
        public int nDuration;
        [DataMember(Name = "endtime")]
        public long nEndTime;
        [DataMember(Name = "event_id")]
        public int nEventID;
        [DataMember(Name = "id")]
        public int nID;
        [DataMember(Name = "info")]
        public int nInfo;
        [DataMember(Name = "repeat")]
        public int nRepeat;
        [DataMember(Name = "summary")]
        public string sSummary;
        /// <summary>
        /// Offset in seconds as text, negative for an alarm that fires before the event; it is read
        /// and written through nBeforeMinute.
        /// </summary>
        [DataMember(Name = "trigger")]
        private string trigger;

        /// <summary>
        /// Maps the action text to the enum; any text other than "EMAIL" or "DISPLAY" reads as
        /// ERROR, and setting any other enum value stores an empty string.
        /// </summary>
        public AlarmAction nAction
        {
            get
            {
                switch(sAction)
                {
                    case "EMAIL":
                        return AlarmAction.EMAIL;
                    case "DISPLAY":
                        return AlarmAction.DISPLAY;
                    default:
                        return AlarmAction.ERROR;
                }
            }
            set
            {
                switch (value)
                {
                    case AlarmAction.EMAIL:
                        sAction = "EMAIL";
                        break;
                    case AlarmAction.DISPLAY:
                        sAction = "DISPLAY";
                        break;
                    default:
                        sAction = "";
                        break;
                }
            }
        }

        /// <summary>
        /// Converts between minutes before the event and the stored negative seconds: a trigger of
        /// "-900" reads as 900, negated to -900 and divided by 60, giving 15, and setting 15 stores
        /// "-900". A non-numeric trigger makes the getter throw.
        /// </summary>
        public int nBeforeMinute
        {
            get
            {
                return Convert.ToInt32(trigger) * -1 / 60;
            }
            set
            {
                trigger = (value * 60 * -1).ToString();
            }
        }

        /// <summary>
        /// Builds an ISO 8601 duration from the minutes: 15 minutes gives "-PT900S", and 0 gives
        /// "PT0S" because the minus sign is added only for a positive lead time.
        /// </summary>
        public string sTrigger
        {
            get
            {
                return String.Format("{0}PT{1}S", (nBeforeMinute > 0) ? "-" : "", (nBeforeMinute * 60));
            }
        }
    }

    [DataContract]
    public class GALLALIAAttendee
    {
        [DataMember(Name = "attendee")]
        public string sAttendee { get; set; }
        [DataMember(Name = "attendee_cn")]
        public string sAttendee_cn { get; set; }
        [DataMember(Name = "attendee_reply_status")]
        public int nAttendee_reply_status { get; set; }
        [DataMember(Name = "attendee_role")]
        public int nAttendee_role { get; set; }
        [DataMember(Name = "attendee_type")]
        public int nAttendee_type { get; set; }
        [DataMember(Name = "event_id")]
        public int nEventID { get; set; }
        [DataMember(Name = "id")]
        public int nID { get; set; }
    }

    /// <summary>
    /// Calendar record. Type is not a DataMember, so it must be assigned after reading, for example
    /// from sFeeds through getCalendarTypeFromFeed.
    /// </summary>
    [DataContract]
    public class GALLALIACalendar
    {
        /// <summary>
        /// Feed text for each calendar type; the same table serves the reverse lookup below.
        /// </summary>
        static private Dictionary<GALLALIACalendarType, string> _typeString = new Dictionary<GALLALIACalendarType, string>()
        {
            { GALLALIACalendarType.PERSONAL, "default" },
            { GALLALIACalendarType.SHARED, "subscribed" },
            { GALLALIACalendarType.PUBLIC, "public" }
        };

        [DataMember(Name = "access_name")]
        public string sName { get; set; }
        [DataMember(Name = "color")]
        public int nColor { get; set; }
        [DataMember(Name = "display_name")]
        public string sDisplayName { get; set; }
        [DataMember(Name = "feeds")]
        public string sFeeds { get; set; }
        [DataMember(Name = "ical privacy")]
        public int nIcalPrivacy { get; set; }
        [DataMember(Name = "id")]
        public string sID { get; set; }
        [DataMember(Name = "metadata")]
        public int nMetadata { get; set; }
        [DataMember(Name = "mod_time")]
        public int nModifyTime { get; set; }
        [DataMember(Name = "perm")]
        public int nPerm { get; set; }
        [DataMember(Name = "timezone")]
        public string sTimeZone { get; set; }
        [DataMember(Name = "type")]
        public int nType { get; set; }
        [DataMember(Name = "url")]
        public string sURL { get; set; }
        [DataMember(Name = "calendar_id")]
        public string sCalendarID { get; set; }
        [DataMember(Name = "publisher")]
        public string sOwner { get; set; }

        public GALLALIACalendarType Type { get; set; }

        public GALLALIACalendarRight Right
        {
            get
            {
                return (GALLALIACalendarRight)this.nPerm;
            }
        }

        /// <summary>
        /// Reverse lookup of the feed text: "subscribed" yields SHARED, while unknown or null text
        /// makes First throw and returns ERROR.
        /// </summary>
        public static GALLALIACalendarType getCalendarTypeFromFeed(string feed)
        {
            try
            {
                return _typeString.First(x => x.Value == feed).Key;
            }
            catch
            {
                return GALLALIACalendarType.ERROR;
            }
        }

        /// <summary>
        /// Builds the display name as the calendar name, " - ", then the localized label for its
        /// type from the WPF application resources. A nonzero nDup adds a counter, so "Work" as
        /// PERSONAL with nDup 2 becomes "Work - " plus the label plus "(2)".
        /// </summary>
        public string getNameInOutlook(int nDup = 0)
        {
            StringBuilder name = new StringBuilder();

            name.Append(sDisplayName);
            name.Append(" - ");
            switch (this.Type)
            {
                case GALLALIACalendarType.PERSONAL:
                    name.Append(Application.Current.TryFindResource("personalCalendar") as string);
                    break;
                case GALLALIACalendarType.SHARED:
                    name.Append(Application.Current.TryFindResource("sharedCalendar") as string);
                    break;
                case GALLALIACalendarType.PUBLIC:
                    name.Append(Application.Current.TryFindResource("publicCalendar") as string);
                    break;
                // Any type without a label, ERROR included, yields null instead of a name.
                default:
                    return null;
            }
            if (nDup != 0)
            {
                name.Append("(" + nDup.ToString() + ")");
            }
            return name.ToString();
        }
    }

    /// <summary>
    /// Flat copy of a calendar for upload; the -1 and empty-string defaults mark values that were
    /// never filled in.
    /// </summary>
    public class GALLALIACalendarUploadObject : GALLALIAUploadObject
    {
        public int id;
        public string display_name;
        public string feeds;
        public string access_name;
        public string publisher;
        public int metadata = -1;
        public string timezone = "";
        public int color = -1;
        public int perm = -1;
        public int mod_time = -1;
        public int ical_privacy = -1;
        public int type = -1;
        public string url = "";
        public int calendar_id = -1;

        /// <summary>
        /// Convert.ToInt32 turns a null ID into 0 and throws FormatException on non-numeric text;
        /// timezone and url keep their empty defaults.
        /// </summary>
        public GALLALIACalendarUploadObject(GALLALIACalendar calendar)
        {
            id = Convert.ToInt32(calendar.sID);
            display_name = calendar.sDisplayName;
            feeds = calendar.sFeeds;
            access_name = calendar.sName;
            metadata = calendar.nMetadata;
            color = calendar.nColor;
            perm = calendar.nPerm;
            mod_time = calendar.nModifyTime;
            ical_privacy = calendar.nIcalPrivacy;
            type = calendar.nType;
            // Publisher and source calendar ID are copied only for shared calendars, and they stay
            // null and -1 for the others.
            if (calendar.Type == GALLALIACalendarType.SHARED) {
                publisher = calendar.sOwner;
                calendar_id = Convert.ToInt32(calendar.sCalendarID);
            }
        }

        /// <summary>
        /// Returns null when a required field is unset: a null string, or -1 in one of the numeric
        /// fields checked. Otherwise it concatenates the fields through the base class helpers.
        /// </summary>
        public override string getParamString()
        {
            var sb = new StringBuilder();
            if (display_name == null || feeds == null || access_name == null || metadata == -1 || perm == -1 || mod_time == -1 || ical_privacy == -1 || type == -1)
                return null;

            sb.Append(appendIntString("id", id, true));
            sb.Append(appendStrString("display_name", display_name, true));
            sb.Append(appendStrString("feeds", feeds, true));
            sb.Append(appendStrString("access_name", access_name, true));
            sb.Append(appendStrString("timezone", timezone, true));
            sb.Append(appendStrString("url", url, true));
            sb.Append(appendIntString("metadata", this.metadata, true));
            sb.Append(appendIntString("color", this.color, true));
            sb.Append(appendIntString("perm", perm, true));
            sb.Append(appendIntString("mod_time", mod_time, true));
            sb.Append(appendIntString("ical_privacy", ical_privacy, true));
            sb.Append(appendIntString("type", type, true));
            // Both shared-only fields must be present to be sent, which keeps personal and public
            // calendars from emitting them.
            if (calendar_id != -1 && publisher != null)
            {
                sb.Append(appendStrString("publisher", publisher, true));
                sb.Append(appendIntString("calendar_id", calendar_id, true));
            }

            return sb.ToString();
        }
    }

    [DataContract]
    public class GALLALIAEventBase
    {
        [DataMember(Name="id")]
        public int nID { get; set; }
        [DataMember(Name="calendar_id")]
        public string sCalendarID { get; set; }
        [DataMember(Name="last_mod")]
        public int nLastModifyTime { get; set; }
    }

    /// <summary>
    /// Event record as received; the time fields are Unix seconds and sOffset is an extra shift in
    /// seconds, stored as text.
    /// </summary>
    [DataContract]
    public class GALLALIAEvent : GALLALIAEventBase
    {
        [DataMember(Name = "alarm")]
        public List<GALLALIAAlarm> Alarms { get; set; }
        [DataMember(Name = "attendee")]
        public List<GALLALIAAttendee> Attendees { get; set; }
        [DataMember(Name = "cls")]
        public int nCls { get; set; }
        [DataMember(Name = "created")]
        public int nCreated { get; set; }
        [DataMember(Name = "description")]
        public string sDescription { get; set; }
        [DataMember(Name = "dtend")]
        public int nDtend { get; set; }
        [DataMember(Name = "dtstamp")]
        public int nDtstamp { get; set; }   
        [DataMember(Name = "dtstart")]
        public int nDtstart { get; set; }
        [DataMember(Name = "duration")]
        public int nDuration { get; set; }
        [DataMember(Name = "dstart")]
        public string sDstart { get; set; }
        [DataMember(Name = "dend")]
        public string sDend { get; set; }
        [DataMember(Name = "endtime")]
        public long nEndtime { get; set; }
        [DataMember(Name = "exdate")]
        public List<GALLALIAExdate> Exdates { get; set; }
        [DataMember(Name = "feeds")]
        public string sFeeds { get; set; }
        [DataMember(Name = "file_name")]
        public string sFile_name { get; set; }
        [DataMember(Name = "ics_id")]
        public int nIcs_id { get; set; }
        [DataMember(Name = "info")]
        public int nInfo { get; set; }
        [DataMember(Name = "location")]
        public string sLocation { get; set; }
        [DataMember(Name = "offset")]
        public string sOffset { get; set; }
        [DataMember(Name = "organizer")]
        public string sOrganizer { get; set; }
        [DataMember(Name = "creator")]
        public string sCreator { get; set; }
        [DataMember(Name = "priority")]
        public int nPriority { get; set; }
        [DataMember(Name = "rdate")]
        public List<GALLALIARdate> Rdates { get; set; }
        [DataMember(Name = "recur_id")]
        public int nRecur_id { get; set; }
        [DataMember(Name = "rrule")]
        public GALLALIARoutineRule RoutineRules { get; set; }
        [DataMember(Name = "sequence")]
        public int nSequence { get; set; }
        [DataMember(Name = "status")]
        public int nStatus { get; set; }
        [DataMember(Name = "summary")]
        public string sSummary { get; set; }
        [DataMember(Name = "timezone")]
        public string sTimezone { get; set; }
        [DataMember(Name = "transp")]
        public int nTransp { get; set; }
        [DataMember(Name = "uid")]
        public string sUID { get; set; }
        [DataMember(Name = "url")]
        public string sURL { get; set; }

        /// <summary>
        /// Epoch plus the start seconds plus the offset: nDtstart 3600 with sOffset "28800" gives
        /// 1970-01-01 at 09:00. The result has Unspecified kind, and a null sOffset adds nothing.
        /// </summary>
        public DateTime getStartTime()
        {
            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0);
            return startTime.AddSeconds(Convert.ToDouble(this.nDtstart)).AddSeconds(Convert.ToDouble(this.sOffset));
        }

        public DateTime getEndTime()
        {
            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0);
            return startTime.AddSeconds(Convert.ToDouble(this.nDtend)).AddSeconds(Convert.ToDouble(this.sOffset));
        }

        /// <summary>
        /// Returns DateTime.MinValue when the date text is empty; otherwise it parses with
        /// invariant culture and throws on malformed text.
        /// </summary>
        public DateTime getStartDay()
        {
            if (string.IsNullOrEmpty(this.sDstart))
            {
                return new DateTime();
            }
            return Convert.ToDateTime(this.sDstart, CultureInfo.InvariantCulture);
        }

        public DateTime getEndDay()
        {
            if (string.IsNullOrEmpty(this.sDend))
            {
                return new DateTime();
            }
            return Convert.ToDateTime(this.sDend, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps the recurrence frequency text to the enum; unmatched text gives UNKNOWN, and
        /// RoutineRules must be non-null.
        /// </summary>
        public RoutineType getTypeofRoutine()
        {
            switch (this.RoutineRules.sFrequency)
            {
                case "DAILY":
                    return RoutineType.DAILY;
                case "WEEKLY":
                    return RoutineType.WEEKLY;
                case "MONTHLY":
                    return RoutineType.MONTHLY;
                case "YEARLY":
                    return RoutineType.YEARLY;
                default:
                    return RoutineType.UNKNOWN;
            }
        }

        /// <summary>
        /// Bit 3 (value 8) of nInfo; nInfo 10 sets both this flag and the all-day flag.
        /// </summary>
        public bool bIsRoutine
        {
            get
            {
                return (this.nInfo & (1 << 3)) != 0;
            }
        }

        /// <summary>
        /// Bit 1 (value 2) of nInfo.
        /// </summary>
        public bool bIsAllday
        {
            get
            {
                return (this.nInfo & 2) != 0;
            }
        }
    }

    /// <summary>
    /// Extra occurrence date; the start and end members are private, so they are filled only by
    /// deserialization and are not readable from outside.
    /// </summary>
    [DataContract]
    public class GALLALIARdate
    {
        [DataMember(Name = "id")]
        public int nID { get; set; }
        [DataMember(Name = "event_id")]
        public int nEventID { get; set; }
        [DataMember(Name = "rdate_start")]
        private int nRdateStart { get; set; }
        [DataMember(Name = "rdate_end")]
        private int nRdateEnd { get; set; }
        [DataMember(Name = "info")]
        public int nInfo { get; set; }
    }

    /// <summary>
    /// Excluded occurrence of a recurring event; the serialized text may be a number of seconds or
    /// a date string.
    /// </summary>
    [DataContract]
    public class GALLALIAExdate
    {
        /// <summary>
        /// Cache for nExdate; zero or negative means not yet resolved.
        /// </summary>
        private int exdate;

        [DataMember(Name = "id")]
        public int nID { get; set; }
        [DataMember(Name = "event_id")]
        public int nEventID { get; set; }
        [DataMember(Name = "exdate")]
        private string sExdate { get; set; }
        [DataMember(Name = "info")]
        public int nInfo { get; set; }

        /// <summary>
        /// Resolves the cached value on first read: numeric text such as "1700000000" is used
        /// directly, and any other text is parsed as a date and converted by
        /// Util.datetime2Timestamp. A positive value given to the setter overrides the text.
        /// </summary>
        public int nExdate
        {
            get
            {
                // A null text converts to 0, so the getter tries again on every read and keeps
                // returning 0.
                if (exdate <= 0)
                {
                    try
                    {
                        exdate = Convert.ToInt32(this.sExdate);
                    }
                    catch
                    {
                        exdate = Util.datetime2Timestamp(DateTime.Parse(this.sExdate, CultureInfo.InvariantCulture));
                    }
                }
                return exdate;
            } 
            set
            {
                exdate = value;
            }
        }
    }

    public class GALLALIAMail
    {
        /// <summary>
        /// Mails the account owner about a create, modify or delete on another user's calendar and
        /// returns whether a message was sent. It sends nothing and returns false on bad input,
        /// when notification mode is off for these types, or when the template or SMTP step fails.
        /// </summary>
        static public bool SendNotification(NotifyType nType, String sEventSummary, String sParentCalendar)
        {
            string template = "";
            // sParentCalendar names the calendar's owner in both the warning and the mail body.
            if (Settings.account == null || String.IsNullOrEmpty(sParentCalendar))
            {
                Log.Write(LogLevel.ERROR, "error param");
                return false;
            }
            // With notification mode off, the three known types only write a warning and return
            // false; any other type falls through and is mailed.
            if (Settings.conf.bNotificationMode == false)
            {
                // The "<br>" tags are stripped only for the log line, and the mail body below uses
                // the original summary.
                string eventSummary = sEventSummary.Replace("<br>", "");
                switch (nType)
                {
                    case NotifyType.Create:
                        Log.Write(LogLevel.WARN, "Attempted to create an event to {0}'s calendar without permission. The event titled : {1}", sParentCalendar, eventSummary);
                        return false;
                    case NotifyType.Delete:
                        Log.Write(LogLevel.WARN, "Attempted to delete an to {0}'s calendar without permission. The event titled : {1}", sParentCalendar, eventSummary);
                        return false;
                    case NotifyType.Modify:
                        Log.Write(LogLevel.WARN, "Attempted to modify an event to {0}'s calendar without permission. The event titled : {1}", sParentCalendar, eventSummary);
                        return false;
                }
            }
            try
            {
                // Relative paths resolve against the process's current directory; the template is
                // a composite format string with placeholders {0} through {4}.
                if (Settings.account.sLanguage == "zh-TW")
                {
                    template = File.ReadAllText("letter_template/NotificationMailCHT.txt");
                }
                else
                {
                    template = File.ReadAllText("letter_template/NotificationMailENG.txt");
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "load template fail: {0}", e.ToString());
                return false;
            }
            string strNotifyType;
            string strChangeType;
            // Pairs each action with the reverse action named in the mail: a create offers
            // deletion, and a modify or delete offers a redo.
            switch(nType)
            {
                case NotifyType.Create:
                    strNotifyType = Application.Current.TryFindResource("msgCreate") as string;
                    strChangeType = Application.Current.TryFindResource("msgDelete") as string;
                    break;
                case NotifyType.Modify:
                    strNotifyType = Application.Current.TryFindResource("msgModify") as string;
                    strChangeType = Application.Current.TryFindResource("msgRedo") as string;
                    break;
                case NotifyType.Delete:
                    strNotifyType = Application.Current.TryFindResource("msgDelete") as string;
                    strChangeType = Application.Current.TryFindResource("msgRedo") as string;
                    break;
                default:
                    strNotifyType = "";
                    strChangeType = "";
                    break;
            }
            MailAddress sender;
            MailAddress recipient;
            MailMessage message;
            try
            {
                // Sender and recipient are both the account address, so the message goes to the
                // owner's own mailbox; an invalid address throws and returns false.
                sender = new MailAddress(Settings.account.sEmail);
                recipient = new MailAddress(Settings.account.sEmail);
                message = new MailMessage(sender, recipient);

                message.Subject = String.Format(Application.Current.TryFindResource("formatNotifyTitle") as string, strNotifyType);
                message.IsBodyHtml = true;
                // Placeholder order is action, calendar owner, reverse action, summary and send
                // time, and a template with unbalanced braces throws here.
                message.Body = String.Format(template, strNotifyType, sParentCalendar, strChangeType,
                                                      sEventSummary, DateTime.Now.ToString());
            }
            catch(Exception e)
            {
                Log.Write(LogLevel.ERROR, "set message fail:{0}", e.ToString());
                return false;
            }
            SmtpClient smtp = new SmtpClient();
            // The SMTP host is the account server with its scheme removed, on port 25.
            smtp.Host = Settings.account.sHost.Replace("https://","").Replace("http://", "");
            smtp.Port = 25;
            // The first attempt is anonymous and without TLS.
            try{
                smtp.Send(message);
            }
            catch(Exception e)
            {
                //sending without authentication is failed, try with authentication over TLS
                Log.Write(LogLevel.ERROR, "send mail fail due to {0}", e.ToString());
                // The retry reuses the same client and message, turning on credentials and SSL.
                try
                {
                    var auth = new NetworkCredential();
                    auth.UserName = Settings.account.sEmail;
                    auth.Password = Settings.account.sPassword;
                    smtp.Credentials = auth;
                    smtp.EnableSsl = true;
                    smtp.Send(message);
                }
                catch(Exception e2)
                {
                    Log.Write(LogLevel.ERROR, "send mail fail again due to {0}", e2.ToString());
                    smtp.Dispose();
                    message.Dispose();
                    return false;
                }
            }
            // The success path disposes the client and message too, matching the failure branch
            // above.
            smtp.Dispose();
            message.Dispose();
            return true;
        }
    }
}
