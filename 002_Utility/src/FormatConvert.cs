/*
 * Converts between the program's formats and Redemption RDO ones: comma-separated day codes and a
 * day bit mask, calendar types and their string names, and UTC offsets in seconds and time zones.
 * The time zone part keeps a static table of offsets. On first use, initTimezoneInfoId loads all
 * RDO time zones and gives each table entry that lacks an RDO id a matching zone without daylight
 * saving. Both offset lookups fall back to Taipei when an offset has no exact entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Redemption;

namespace Utility
{
    public class FormatConvert
    {
        public static int convertDayStringToWeekMask(string dayString)
        {
            var mask = 0;
            var dayArr = dayString.Split(',');
            foreach (var day in dayArr)
            {
                try
                {
                    // Each piece takes the bit of the first day code it contains anywhere, so
                    // "1MO" or "-1FR" also match; "MO,WE,FR" gives 2|8|32 = 42. A piece that
                    // contains no code makes First throw, and the error is logged and the piece
                    // skipped.
                    if (!String.IsNullOrWhiteSpace(day)) mask |= DayMaskDic.First(x => day.IndexOf(x.Key) >= 0).Value;
                }
                catch (Exception ex)
                {
                    Log.Write(LogLevel.ERROR, "Unexpected day string: " + day + "due to " + ex.ToString());
                }
            }

            return mask;
        }

        public static String convertWeekMaskToDayString(int mask)
        {
            var list = new List<String>();
            // Bits with no day code are ignored; mask 42 yields "MO,WE,FR" and mask 0 yields an
            // empty string.
            foreach (var pair in DayMaskDic)
                if ((pair.Value & mask) != 0) list.Add(pair.Key);

            return String.Join(",", list.ToArray());
        }

        public static String convertGALLALIACalendarTypeToString(GALLALIACalendarType type)
        {
            switch (type)
            {
                case GALLALIACalendarType.PERSONAL:
                    return "default";
                case GALLALIACalendarType.SHARED:
                    return "subscribed";
                case GALLALIACalendarType.PUBLIC:
                    return "public";
            }

            // Any other type, such as ERROR, maps to null.
            return null;
        }

        #region timezone

        /// <summary>
        /// Sunday is the lowest bit (1) and Monday to Saturday follow as 2 to 64, so all seven days
        /// together make 127.
        /// </summary>
        static Dictionary<String, int> DayMaskDic = new Dictionary<String, int>()
        {
            {"MO", 2},
            {"TU", 4},
            {"WE", 8},
            {"TH", 16},
            {"FR", 32},
            {"SA", 64},
            {"SU", 1}
        };

        /// <summary>
        /// Offsets are seconds east of UTC, e.g. -4 * 3600 - 30 * 60 = -16200 for America/Caracas.
        /// Lookups need an exact match, and only the Taipei and Tokyo entries start with an RDO id.
        /// </summary>
        static List<GALLALIATimeZoneInfo> timezone_info = new List<GALLALIATimeZoneInfo>()
        {
            new GALLALIATimeZoneInfo("Pacific/Apia", null, -11 * 3600),
            new GALLALIATimeZoneInfo("America/Adak", null, -10 * 3600),
            new GALLALIATimeZoneInfo("America/Anchorage", null, -9 * 3600),
            new GALLALIATimeZoneInfo("America/Los_Angeles", null, -8 * 3600),
            new GALLALIATimeZoneInfo("America/Phoenix", null, -7 * 3600),
            new GALLALIATimeZoneInfo("America/Chicago", null, -6 * 3600),
            new GALLALIATimeZoneInfo("America/New_York", null, -5 * 3600),
            new GALLALIATimeZoneInfo("America/Caracas", null, -4 * 3600 - 30 * 60),
            new GALLALIATimeZoneInfo("America/Santiago", null, -4 * 3600),
            new GALLALIATimeZoneInfo("America/St_Johns", null, -3 * 3600 - 30 * 60),
            new GALLALIATimeZoneInfo("America/Araguaina", null, -3 * 3600),
            new GALLALIATimeZoneInfo("America/Noronha", null, -2 * 3600),
            new GALLALIATimeZoneInfo("Atlantic/Azores", null, -1 * 3600),
            new GALLALIATimeZoneInfo("Europe/London", null, 0 * 3600),
            new GALLALIATimeZoneInfo("Europe/Paris", null, 1 * 3600),
            new GALLALIATimeZoneInfo("Africa/Blantyre", null, 2 * 3600),
            new GALLALIATimeZoneInfo("Europe/Moscow", null, 3 * 3600),
            new GALLALIATimeZoneInfo("Asia/Baku", null, 3 * 3600 + 30 * 60),
            new GALLALIATimeZoneInfo("Indian/Mahe", null, 4 * 3600),
            new GALLALIATimeZoneInfo("Asia/Kabul", null, 4 * 3600 + 30 * 60),
            new GALLALIATimeZoneInfo("Asia/Aqtau", null, 5 * 3600),
            new GALLALIATimeZoneInfo("Asia/Colombo", null, 5 * 3600 + 30 * 60),
            new GALLALIATimeZoneInfo("Asia/Kathmandu", null, 5 * 3600 + 45 * 60),
            new GALLALIATimeZoneInfo("Indian/Chagos", null, 6 * 3600),
            new GALLALIATimeZoneInfo("Indian/Cocos", null, 6 * 3600 + 30 * 60),
            new GALLALIATimeZoneInfo("Asia/Bangkok", null, 7 * 3600),
            new GALLALIATimeZoneInfo("Asia/Taipei", "Taipei Standard Time", 8 * 3600),
            new GALLALIATimeZoneInfo("Asia/Tokyo", "Tokyo Standard Time", 9 * 3600),
            new GALLALIATimeZoneInfo("Australia/Adelaide", null, 9 * 3600 + 30 * 60),
            new GALLALIATimeZoneInfo("Asia/Sakhalin", null, 10 * 3600),
            new GALLALIATimeZoneInfo("Asia/Anadyr", null, 11 * 3600),
            new GALLALIATimeZoneInfo("Antarctica/South_Pole", null, 12 * 3600),
            new GALLALIATimeZoneInfo("Pacific/Enderbury", null, 13 * 3600),
        };

        /// <summary>
        /// Set only after the RDO zones are loaded; if loading returns null it stays false and the
        /// next lookup tries again.
        /// </summary>
        static Boolean bInitTz = false;
        static RDOTimeZones timezones = null;


        public static RDOTimeZone getRDOTimezoneFromOffset(int offset)
        {
            if (!bInitTz) initTimezoneInfoId();

            try
            {
                // An offset with no entry makes Find return null, so the field access throws. Null
                // timezones after a failed load also throws here. Both cases land in the fallback.
                return timezones.Item(timezone_info.Find(x => x.nOffset == offset).sRDOId);
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Cannot find timezone of offset " + offset + " due to " + e.ToString());
                // The null-conditional yields null when the RDO zones could not be loaded.
                return timezones?.Item("Taipei Standard Time");
            }
        }

        public static String convertOffsetToGALLALIATimeZoneName(int offset)
        {
            // Initialized here too even though only the static table is read, so the first call of
            // either lookup loads the RDO zones.
            if (!bInitTz) initTimezoneInfoId();

            try
            {
                return timezone_info.Find(x => x.nOffset == offset).sGALLALIAName;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Cannot find timezone of offset " + offset + " due to " + e.ToString());
                // 28800 finds Asia/Taipei directly, while an unlisted offset such as 14 * 3600
                // falls back to the same name.
                return "Asia/Taipei";
            }
        }

        private static void initTimezoneInfoId()
        {
            if (bInitTz) return;
            timezones = RDOUtil.getAllTimeZones();
            if (timezones == null) return;

            var fixedZones = new List<RDOTimeZone>();
            // Only zones without daylight saving are candidates, so an entry filled here is never
            // tied to a zone whose offset shifts during the year.
            foreach (RDOTimeZone tz in timezones)
                if (!tz.ObservesDaylight)
                    fixedZones.Add(tz);

            foreach (var info in timezone_info)
                if (info.sRDOId == null)
                    foreach (var tz in fixedZones)
                        if (tz.Bias * -60 == info.nOffset)
                        {
                            info.sRDOId = tz.ID;
                            break;
                        }

            bInitTz = true;
        }

        #endregion
    }
}
