/*
 * Data-contract records of sync state: one CalendarStatus per synced calendar and one EventStatus
 * per event. They are linked by nCalendarStatusDbID, as in the Calendar and Event tables of
 * StatusDatabase.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Utility
{
    [DataContract]
    public class CalendarStatus
    {
        [DataMember] public int nCalendarStatusDbID;
        [DataMember] public String sRDOEntryID;
        [DataMember] public String sGALLALIACalendarID;
        [DataMember] public int nMetadata;
        [DataMember] public GALLALIACalendarType nType;
        [DataMember] public String sMappingFile;
        [DataMember] public GALLALIACalendarRight nRight;
        [DataMember] public int nLastModifyTime;
        [DataMember] public String sDisplayNameAtOutlook;
        [DataMember] public Boolean bFullSynced;
        /// <summary>
        /// Not a data member, so serialization leaves this list out; the constructor also leaves it
        /// null.
        /// </summary>
        public List<EventStatus> stEventStatusList;

        public CalendarStatus()
        {
            nCalendarStatusDbID = 0;
            sRDOEntryID = null;
            sGALLALIACalendarID = null;
            nMetadata = 0;
            // A new status starts with type ERROR, the read right and -1 as its last modify time
            // until real values are set.
            nType = GALLALIACalendarType.ERROR;
            nRight = GALLALIACalendarRight.READ;
            nLastModifyTime = -1;
            sDisplayNameAtOutlook = null;
            bFullSynced = false;
        }
    }

    [DataContract]
    public class EventStatus
    {
        /// <summary>
        /// There is no constructor, so ids and times start at 0 and ExDates starts at null.
        /// </summary>
        [DataMember] public int nEventStatusDbID;
        [DataMember] public String sRDOEntryID;
        [DataMember] public int nGALLALIAEventID;
        [DataMember] public int nLastModifyTime;
        [DataMember] public int nLastSyncTime;
        [DataMember] public List<int> ExDates;
        [DataMember] public int nCalendarStatusDbID;
    }
}
