using System.Runtime.Serialization;

namespace Utility
{
    /// <summary>
    /// Rule of repetition read from and written to the server as JSON; each member maps to the
    /// snake_case key in its DataMember name, so renaming a property does not change the wire
    /// format.
    /// </summary>
    [DataContract]
    public class GALLALIARoutineRule
    {
        [DataMember(Name = "by_day")]
        public string sByDay { get; set; }		// The by_day option extends or limits the set of repeating times that the rule describes
        [DataMember(Name = "by_hour")]
        public string sByHour { get; set; }		// The by_hour option extends or limits the set of repeating times that the rule describes
        [DataMember(Name = "by_minute")]
        public string sByMinute { get; set; }	// The by_minute option extends or limits the set of repeating times that the rule describes
        [DataMember(Name = "by_month")]
        public string sByMonth { get; set; }	// The by_month option extends or limits the set of repeating times that the rule describes
        [DataMember(Name = "by_monthday")]
        public string sByMonthday { get; set; }	// The by_monthday option extends or limits the set of repeating times that the rule describes
        [DataMember(Name = "by_second")]
        public string sBySecond { get; set; }	// The by_second option extends or limits the set of repeating times that the rule describes
        [DataMember(Name = "by_setpos")]
        public string sBySetpos { get; set; }	// The by_setpos option extends or limits the set of repeating times that the rule describes
        /// <summary>
        /// The key here is "byweekno" without an underscore, unlike the other by_ keys; the JSON
        /// must use exactly this spelling or the value stays null.
        /// </summary>
        [DataMember(Name = "byweekno")]
        public string sByWeekno { get; set; }	// The by_weekno option extends or limits the set of repeating times that the rule describes
        [DataMember(Name = "by_yearday")]
        public string sByYearday { get; set; }	// The by_yearday option extends or limits the set of repeating times that the rule describes
        [DataMember(Name = "count")]
        public int nCount { get; set; }			// The count option determines the number of times that the event repeats for this rule type.
        [DataMember(Name = "event_id")]
        public int nEventID { get; set; }		// Event
        [DataMember(Name = "freq")]
        public string sFrequency { get; set; }	// The freq option determines the frequency at which an event repeats.
        [DataMember(Name = "id")]
        public int nID { get; set; }			// id
        [DataMember(Name = "interval")]
        public int nInterval { get; set; }		// The interval option determines the frequency at which an event repeats.		
        /// <summary>
        /// Stored as an int, so it can only hold a seconds-based timestamp that fits in 32 bits, as
        /// produced by Util.datetime2Timestamp.
        /// </summary>
        [DataMember(Name = "until")]
        public int nUntil { get; set; }			// The until option determines the date and time at which an event stops repeating for this rule type.
        [DataMember(Name = "wkst")]
        public string sWkst { get; set; }		// The wkst option determines the day of the week that the user claims is the first day of the week
        /// <summary>
        /// Compares only the fields that matter for the given routine type; frequency, id, event id
        /// and the other by_ lists are never compared, so two rules differing only there count as
        /// equal.
        /// </summary>
        public bool isEqualRoutine(GALLALIARoutineRule rule, RoutineType type)
        {
            switch (type)
            {
                // Only DAILY also compares by_day, treating null and empty as the same value;
                // other types fall straight through to the shared checks.
                case RoutineType.DAILY:
                    if (Util.isStringEqual(sByDay, rule.sByDay) == false)	return false;
                    break;
            }
            // Interval, until and count are compared for every type; an unset int is 0, so a rule
            // missing these in JSON matches one that sends 0.
            if (nInterval != rule.nInterval)		return false;
            if (nUntil != rule.nUntil)				return false;
            if (nCount != rule.nCount)				return false;
            return true;
        }
    }
}
