// Stand-in for Redemption: Windows time zones, mapped here to the system's zones, whose biases and
// transition dates come from the system's zone data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Redemption
{
    public class RDOTimeZone
    {
        private DateTime? daylightDate, standardDate;
        private int daylightBias;

        internal RDOTimeZone(string id, TimeZoneInfo info)
        {
            ID = id;
            Info = info;
        }

        internal TimeZoneInfo Info { get; private set; }
        public string ID { get; private set; }

        /// <summary>Minutes to add to local standard time to get UTC.</summary>
        public int Bias
        {
            get { return -(int)Info.BaseUtcOffset.TotalMinutes; }
        }

        public int StandardBias
        {
            get { return 0; }
        }

        public int DaylightBias
        {
            get { FindTransitions(); return daylightBias; }
        }

        /// <summary>This year's change to daylight time, as local standard time.</summary>
        public DateTime DaylightDate
        {
            get { FindTransitions(); return daylightDate ?? DateTime.MinValue; }
        }

        /// <summary>This year's change back to standard time, as local daylight time.</summary>
        public DateTime StandardDate
        {
            get { FindTransitions(); return standardDate ?? DateTime.MinValue; }
        }

        public bool ObservesDaylight
        {
            get { FindTransitions(); return daylightDate != null; }
        }

        private void FindTransitions()
        {
            if (daylightDate != null || standardDate != null || !Info.SupportsDaylightSavingTime)
                return;
            DateTime utc = new DateTime(DateTime.Now.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            bool dst = Info.IsDaylightSavingTime(utc);
            for (DateTime end = utc.AddYears(1); utc < end; utc = utc.AddHours(1))
            {
                bool now = Info.IsDaylightSavingTime(utc);
                if (now && !dst)
                {
                    daylightDate = DateTime.SpecifyKind(utc + Info.BaseUtcOffset, DateTimeKind.Unspecified);
                    daylightBias = -(int)(Info.GetUtcOffset(utc) - Info.BaseUtcOffset).TotalMinutes;
                }
                else if (!now && dst)
                    standardDate = DateTime.SpecifyKind(utc + Info.GetUtcOffset(utc.AddHours(-1)), DateTimeKind.Unspecified);
                dst = now;
            }
        }
    }

    /// <summary>
    /// The list holds only the Windows ids in map, not every zone Windows knows. When the local
    /// zone matches none of them, CurrentTimeZone carries the system's own zone id, which need not
    /// be a Windows id.
    /// </summary>
    public class RDOTimeZones : IEnumerable
    {
        // Windows ids and the system zones they stand for: a few with daylight saving time, one
        // zone without it for each whole-hour offset, and one without it for each half- and
        // quarter-hour offset in FormatConvert's table from +3:30 to +9:30.
        private static readonly string[,] map =
        {
            { "Dateline Standard Time", "Etc/GMT+12" },
            { "UTC-11", "Etc/GMT+11" },
            { "Hawaiian Standard Time", "Pacific/Honolulu" },
            { "Alaskan Standard Time", "America/Anchorage" },
            { "UTC-09", "Etc/GMT+9" },
            { "Pacific Standard Time", "America/Los_Angeles" },
            { "UTC-08", "Etc/GMT+8" },
            { "US Mountain Standard Time", "America/Phoenix" },
            { "Central Standard Time", "America/Chicago" },
            { "Central America Standard Time", "America/Guatemala" },
            { "Eastern Standard Time", "America/New_York" },
            { "SA Pacific Standard Time", "America/Bogota" },
            { "SA Western Standard Time", "America/La_Paz" },
            { "SA Eastern Standard Time", "America/Cayenne" },
            { "UTC-02", "Etc/GMT+2" },
            { "Cape Verde Standard Time", "Atlantic/Cape_Verde" },
            { "UTC", "Etc/UTC" },
            { "GMT Standard Time", "Europe/London" },
            { "W. Europe Standard Time", "Europe/Berlin" },
            { "W. Central Africa Standard Time", "Africa/Lagos" },
            { "South Africa Standard Time", "Africa/Johannesburg" },
            { "Arab Standard Time", "Asia/Riyadh" },
            { "Iran Standard Time", "Asia/Tehran" },
            { "Arabian Standard Time", "Asia/Dubai" },
            { "Afghanistan Standard Time", "Asia/Kabul" },
            { "West Asia Standard Time", "Asia/Tashkent" },
            { "India Standard Time", "Asia/Kolkata" },
            { "Nepal Standard Time", "Asia/Kathmandu" },
            { "Bangladesh Standard Time", "Asia/Dhaka" },
            { "Myanmar Standard Time", "Asia/Yangon" },
            { "SE Asia Standard Time", "Asia/Bangkok" },
            { "Taipei Standard Time", "Asia/Taipei" },
            { "Tokyo Standard Time", "Asia/Tokyo" },
            { "AUS Central Standard Time", "Australia/Darwin" },
            { "West Pacific Standard Time", "Pacific/Port_Moresby" },
            { "Central Pacific Standard Time", "Pacific/Guadalcanal" },
            { "UTC+12", "Etc/GMT-12" },
            { "Tonga Standard Time", "Pacific/Tongatapu" },
        };

        internal static readonly RDOTimeZones All = new RDOTimeZones();
        private readonly List<RDOTimeZone> zones = new List<RDOTimeZone>();

        private RDOTimeZones()
        {
            for (int i = 0; i < map.GetLength(0); i++)
                zones.Add(new RDOTimeZone(map[i, 0], TimeZoneInfo.FindSystemTimeZoneById(map[i, 1])));
            TimeZoneInfo local = TimeZoneInfo.Local;
            CurrentTimeZone = zones.FirstOrDefault(z => z.Info.Id == local.Id)
                ?? zones.FirstOrDefault(z => z.Info.BaseUtcOffset == local.BaseUtcOffset && z.Info.SupportsDaylightSavingTime == local.SupportsDaylightSavingTime)
                ?? new RDOTimeZone(local.Id, local);
        }

        public RDOTimeZone CurrentTimeZone { get; private set; }

        /// <summary>
        /// Only a string ID is matched. Redemption also takes a 1-based integer index, but an
        /// integer gives not-found in this stub.
        /// </summary>
        public RDOTimeZone Item(object Index)
        {
            RDOTimeZone zone = zones.Find(z => z.ID == Index as string);
            if (zone == null)
                throw Mapi.NotFound("Time zone " + Index);
            return zone;
        }

        public IEnumerator GetEnumerator()
        {
            return zones.GetEnumerator();
        }
    }
}
