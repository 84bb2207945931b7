/*
 * Holds the user's sync selection (calendars with their types, address-book ids and a sync
 * interval index) and reads and writes it as JSON through Util. SyncItem is a small separate class
 * for one selected calendar or address book, with its own equality rule and display text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Utility
{
    [DataContract]
    public class SyncDataSetting
    {
        [DataMember]
        public List<Tuple<String, GALLALIACalendarType>> SyncCalendars;
        [DataMember]
        public List<String> adbList;
        [DataMember]
        public int nSyncIntervalIndex;

        /// <summary>
        /// New objects start with empty lists and index 0; objects built by the JSON serializer
        /// skip this constructor, so members missing from the file come back null.
        /// </summary>
        public SyncDataSetting()
        {
            SyncCalendars = new List<Tuple<String, GALLALIACalendarType>>();
            adbList = new List<String>();
            nSyncIntervalIndex = 0;
        }

        /// <summary>
        /// Returns false without touching fields when the file is missing, blank or not valid JSON.
        /// </summary>
        public bool loadFromFile(String path)
        {
            String jsonStr = Util.readFromFile(path);
            if (String.IsNullOrWhiteSpace(jsonStr))
                return false;
            SyncDataSetting setting = Util.Deserialize<SyncDataSetting>(jsonStr);
            if (setting == null)
                return false;
            cloneSetting(setting);
            return true;
        }

        public bool saveToFile(String path)
        {
            return Util.writeToFile(Util.Serialize(this), path);
        }

        /// <summary>
        /// True when at least one calendar or one address-book entry is selected.
        /// </summary>
        public bool Validate()
        {
            return (SyncCalendars.Count > 0 || adbList.Count > 0);
        }

        /// <summary>
        /// The lists are taken by reference, so afterwards this object and the source share the
        /// same list instances.
        /// </summary>
        public void cloneSetting(SyncDataSetting setting)
        {
            SyncCalendars = setting.SyncCalendars;
            adbList = setting.adbList;
            nSyncIntervalIndex = setting.nSyncIntervalIndex;
        }
    }

    public class SyncItem
    {
        private enum SyncItemType
        {
            Calendar,
            AddressBook
        }

        private SyncItemType itemType;
        private string id;
        private GALLALIACalendarType calendarType;

        public SyncItem(string id)
        {
            this.id = id;
            this.itemType = SyncItemType.AddressBook;
        }

        public SyncItem(string id, GALLALIACalendarType type)
        {
            this.id = id;
            this.calendarType = type;
            this.itemType = SyncItemType.Calendar;
        }

        /// <summary>
        /// The kind of this instance decides the rule: an address-book item matches any item with
        /// the same id, while a calendar item also needs the same calendar type. This overload does
        /// not override object.Equals.
        /// </summary>
        public bool Equals(SyncItem item)
        {
            if (this.itemType == SyncItemType.AddressBook)
            {
                return item.id == this.id;
            }
            else
            {
                return item.id == this.id && item.calendarType == this.calendarType;
            }
        }

        /// <summary>
        /// For example, an address-book item with id "7" gives "AddressBook id: 7", and a personal
        /// calendar with id "1" gives "PERSONAL Calendar id: 1".
        /// </summary>
        public override string ToString()
        {
            if (this.itemType == SyncItemType.AddressBook)
            {
                return string.Format("{0} id: {1}", this.itemType.ToString(), this.id);
            }
            else
            {
                return string.Format("{0} {1} id: {2}", this.calendarType.ToString(), this.itemType.ToString(), this.id);
            }
        }
    }
}
