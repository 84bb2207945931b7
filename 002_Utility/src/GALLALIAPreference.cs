/*
 * Holds the calendar preference record returned by the server, bound through data-contract member
 * names. It also turns the public-calendar metadata string into (calendar ID, number) pairs.
 * getPublicMetas splits that string on commas, substitutes the caller's domain for the literal
 * text "domain", and keeps only entries with exactly one '='.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Utility 
{
    [DataContract]
    public class GALLALIAPreference
    {

        [DataMember(Name = "active_calendar")]      // no use
        public string sActiveCalendar;
        [DataMember(Name = "cal_show_holiday")]     // no use
        public string sShowHoliday;
        [DataMember(Name = "cal_show_lunar")]       // no use
        public string sShowLunar;
        [DataMember(Name = "cal_view_bgn")]         // no use
        public string sViewBegin;
        [DataMember(Name = "cal_view_default")]     // no use
        public string sViewDefault;
        [DataMember(Name = "cal_view_end")]         // no use
        public string sViewEnd;
        [DataMember(Name = "cal_wkst")]             // no use
        public string sWkst;
        [DataMember(Name = "default_flag")]         // no use
        public string sDefaultFlag;
        [DataMember(Name = "pub_cal_meta")]
        public string sPublicCalendarMeta;  // format: a=metadata1,b=metadata2
        [DataMember(Name = "public_flag")]      // no use
        public string sPublicFlag;
        [DataMember(Name = "schedule_calendar")]    // no use
        public string sScheduleCalendar;
        [DataMember(Name = "schedule_privacy")]     // no use
        public string sSchedulePrivacy;
        [DataMember(Name = "subscribed_flag")]      // no use
        public string sSubscribedFlag;

        /// <summary>
        /// Returns null, not an empty list, when no metadata is stored. With domain "d", the input
        /// "x=1,domain_y=2,z" gives (x,1) and (d_y,2), and "z" is skipped because it has no '='. A
        /// non-numeric value makes Convert.ToInt32 throw FormatException, which reaches the caller.
        /// </summary>
        public List<Tuple<String, int>> getPublicMetas(string domain = "")
        {
            if (string.IsNullOrEmpty(sPublicCalendarMeta))
            {
                return null;
            };

            List<Tuple<String, int>> list = new List<Tuple<string, int>>();

            string[] metas = sPublicCalendarMeta.Split(",".ToCharArray());
            if (metas == null)
            {
                return null;
            }
            foreach (string item in metas)
            {
                // Replace runs on the whole entry, value included; with the default empty domain
                // it simply deletes the text.
                string[] pair = item.Replace("domain", domain).Split("=".ToCharArray());
                if (pair != null && pair.Length == 2)
                {
                    list.Add(new Tuple<string, int>(pair[0], Convert.ToInt32(pair[1])));
                }
            }
            return list;
        }
    }
}
