/*
 * Static gateway to the calendar server: it logs in, keeps the session in shared static fields,
 * and issues the event and calendar requests used when syncing Outlook items. login must succeed
 * first, because it sets uri, the cookie container and session, and setConfByServer reads uri and
 * the cookies. Before an item is serialized, handleExdateEvent splits each modified occurrence of
 * a recurring item into a standalone item and uploads it. After event adds and modifies, sync
 * records are written through CalendarSyncStatus.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Net;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Management;
using Redemption;

namespace Utility
{
    public class GALLALIAUtil
    {
        /// <summary>
        /// Names of configuration fields whose values setConfByServer took from the server.
        /// </summary>
        public static List<string> forceConfList = new List<string>();
        /// <summary>
        /// Maps each calendar kind to its URL path segment; a kind that is not listed makes the
        /// indexer throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<GALLALIACalendarType, string> _typeString = new Dictionary<GALLALIACalendarType, string>(){{GALLALIACalendarType.PERSONAL, "default"}, {GALLALIACalendarType.SHARED, "subscribed"}, {GALLALIACalendarType.PUBLIC, "public"}};
        private static CookieContainer _cookies;
        private static CalSystemConfig _config = null;
        public static CookieContainer cookies
        {
            get
            {
                return _cookies;
            }
        }
        /// <summary>
        /// Set by login and shared by every later call in this class.
        /// </summary>
        public static Uri uri;
        public static string session;

        /// <summary>
        /// Test if account settings are available
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <param name="host"></param>
        /// <returns></returns>
        public static bool checkLogin(string email, string password, string host)
        {
            // Overwrites the stored account with the given values before trying them, so the new
            // settings stay in place even when login fails.
            Settings.account = new AccountSetting(){ sHost = host, sEmail=email, sPassword=password, sProfile="Outlook"};
            return (GALLALIAUtil.login() == GALLALIAErrorNum.SUCCESS);
        }
        
        /// <summary>
        /// call /cgi-bin/cgi_api to log in and keep the session key.
        /// </summary>
        /// <returns></returns>
        public static GALLALIAErrorNum login()
        {
            if (Settings.account == null || !Settings.account.bValidate)
            {
                return GALLALIAErrorNum.ERR_PASSWORD;
            }
            // A fresh container discards cookies from any earlier session.
            _cookies = new CookieContainer();
            uri = new Uri(Settings.account.sMailServer);
            if (Settings.conf != null && Settings.conf.bEncryptedConnectionMode)
            {
                enforceUriToHttps();
            }
            // The first call asks which host serves this user; a non-null data field replaces only
            // the host, keeping scheme and port.
            string result = Util.POST(uri, "/cgi-bin/cgi_api", "API_NAME=Core.HomeServiceGet&user_id=" + Uri.EscapeDataString(Settings.account.sEmail), null);
            if (result != null)
            {
                UriBuilder ub = new UriBuilder(uri);
                M2KAPILoginResult temp = Util.Deserialize<M2KAPILoginResult>(result);
                if (temp?.data != null)
                {
                    ub.Host = temp.data;
                    uri = ub.Uri;
                }
            }
            // The HTTPS rule is applied again after the host swap.
            if (Settings.conf != null && Settings.conf.bEncryptedConnectionMode)
            {
                enforceUriToHttps();
            }
            // An employee ID, when set, is used as the login name in place of the email.
            string account = (Settings.account.sEmployeeID != null) ? Settings.account.sEmployeeID : Settings.account.sEmail;
            result = Util.POST(uri, "/cgi-bin/cgi_api", "API_NAME=Core.Login&API_PUBLIC=1&user_id=" + Uri.EscapeDataString(account) + "&password=" + Uri.EscapeDataString(Settings.account.sPassword) + "&vers=2&CLIENT_TOKEN=" + Uri.EscapeDataString(Settings.account.sToken ?? ""), null);
            if (result != null)
            {
                // A response containing a "key" property uses the version 2 format with a key
                // object; otherwise data itself is the session key.
                if (result.Contains("\"key\""))
                {
                    M2KAPILoginVer2Result temp = Util.Deserialize<M2KAPILoginVer2Result>(result);
                    if (!string.IsNullOrWhiteSpace(temp.data.key))
                    {
                        Cookie c = new Cookie("key", temp.data.key, null, uri.Host);
                        _cookies.Add(c);
                        session = temp.data.key;

                        // A returned client token is saved with the account and sent as
                        // CLIENT_TOKEN on the next login.
                        if (temp.data.client_token != null)
                        {
                            Settings.account.sToken = temp.data.client_token;
                            Settings.save(Settings.type.account);
                            Log.Write(LogLevel.INFO, "API Login update token");
                        }

                        Log.Write(LogLevel.INFO, "API Login success");
                        return GALLALIAErrorNum.SUCCESS;
                    }
                    else
                    {
                        // Status code 65538 is the only failure mapped to ERR_PASSWORD; other
                        // failures fall through to ERR_OTHER.
                        if (temp.status.code == 65538)
                        {
                            Log.Write(LogLevel.INFO, "API Login failed, password error");
                            return GALLALIAErrorNum.ERR_PASSWORD;
                        }
                    }
                }
                else
                {
                    M2KAPILoginResult temp = Util.Deserialize<M2KAPILoginResult>(result);
                    if (!string.IsNullOrWhiteSpace(temp?.data))
                    {
                        Cookie c = new Cookie("key", temp.data, null, uri.Host);
                        _cookies.Add(c);
                        session = temp.data;
                        Log.Write(LogLevel.INFO, "API Login success");
                        return GALLALIAErrorNum.SUCCESS;
                    }
                    else
                    {
                        if (temp?.status.code == 65538)
                        {
                            Log.Write(LogLevel.INFO, "API Login failed, password error");
                            return GALLALIAErrorNum.ERR_PASSWORD;
                        }
                    }
                }
                
            }
            else if (Util.errorNo == ErrorNum.ERR_CONNECTION)
            {
                // A null response counts as a connection failure only when Util reports
                // ERR_CONNECTION.
                Log.Write(LogLevel.INFO, "API Login failed, connection error");
                return GALLALIAErrorNum.ERR_CONNECTION;
            }
            Log.Write(LogLevel.INFO, "API Login failed");
            return GALLALIAErrorNum.ERR_OTHER;
        }
        /// <summary>
        /// Check is account settings available
        /// </summary>
        /// <returns></returns>
        public static bool checkAccountSetting()
        {
            // Without a Redemption profile the check fails without contacting the server.
            if (RDOUtil.Profile == null)
            {
                return false;
            }
            return (GALLALIAUtil.login() == GALLALIAErrorNum.SUCCESS);
        }

        /// <summary>
        /// Get the calendar list aboout one type of calendars.
        /// </summary>
        /// <param name="type">The type of the calendars to get.</param>
        /// <returns></returns>
        public static List<GALLALIACalendar> getCalendarsByType(GALLALIACalendarType type)
        {
            // Returns null for a kind that has no path segment.
            if (!_typeString.ContainsKey(type))
                return null;

            return getCalendars(_typeString[type], type);
        }

        public static List<GALLALIAEvent> getEventsOfCalendar(GALLALIACalendar calendar)
        {
            // The calendar's Type picks the feed segment, so it must be one of the mapped kinds.
            GALLALIAEvent[] temp = CalendarAPI.Get<GALLALIAEvent[]>("/feeds/default/" + _typeString[calendar.Type] + "/" + calendar.sID
                    + "/events/");
            if (temp == null)
            {
                return null;
            }
            return new List<GALLALIAEvent>(temp);
        }

        public static GALLALIAEventBase addEventFromOutlook(GALLALIACalendar calendar, RDOAppointmentItem item)
        {
            // Looks up the stored sync status for the calendar by ID and type, then uses the
            // overload below.
            return addEventFromOutlook(CalendarSyncStatus.getCalendarStatus(calendar.sID, calendar.Type), item);
        }

        public static GALLALIAEventBase addEventFromOutlook(CalendarStatus calendarStatus, RDOAppointmentItem item)
        {
            //handle exception event
            handleExdateEvent(calendarStatus, item);

            // handleExdateEvent runs first and saves item, so the upload object reads the series
            // after its modified occurrences are split out.
            GALLALIAEventUploadObject eventUpload = new GALLALIAEventUploadObject(item);
            //set feeds and calendar_id
            eventUpload.feeds = _typeString[calendarStatus.nType];
            eventUpload.calendar_id = calendarStatus.sGALLALIACalendarID;

            string url = "/feeds/default/" + _typeString[calendarStatus.nType] + "/" + calendarStatus.sGALLALIACalendarID + "/events/";
            string exPostContent = eventUpload.getParamString();
            return CalendarAPI.Post<GALLALIAEventBase>(url, exPostContent); 
        }

        public static bool removeEvent(EventStatus eventStatus)
        {

            // The event's stored calendar database ID leads to the calendar status, which supplies
            // the feed and calendar IDs.
            CalendarStatus calendarStatus = CalendarSyncStatus.getCalendarStatusByCalendarId(eventStatus.nCalendarStatusDbID);

            string url = string.Format("/feeds/default/{0}/{1}/events/{2}", _typeString[calendarStatus.nType], calendarStatus.sGALLALIACalendarID, eventStatus.nGALLALIAEventID);
            // The same IDs are sent both in the path and in the body.
            string exPostContent = string.Format("feeds={0}&calendar_id={1}&id={2}", _typeString[calendarStatus.nType], calendarStatus.sGALLALIACalendarID, eventStatus.nGALLALIAEventID);
            
            return CalendarAPI.Delete<bool>(url, exPostContent);
        }

        public static bool removeEvent(int eventID, string calendarID, GALLALIACalendarType type)
        {
            string url = string.Format("/feeds/default/{0}/{1}/events/{2}", _typeString[type], calendarID, eventID);
            string exPostContent = string.Format("feeds={0}&calendar_id={1}&id={2}", _typeString[type], calendarID, eventID);

            return CalendarAPI.Delete<bool>(url, exPostContent);
        }

        public static bool modifyEvent(EventStatus eventStatus, RDOAppointmentItem item)
        {
            CalendarStatus calendarStatus = CalendarSyncStatus.getCalendarStatusByCalendarId(eventStatus.nCalendarStatusDbID);
            //handle exception event
            handleExdateEvent(calendarStatus, item);

            GALLALIAEventUploadObject eventUpload = new GALLALIAEventUploadObject(item);
            // The feed segment here comes from FormatConvert rather than _typeString.
            eventUpload.feeds = FormatConvert.convertGALLALIACalendarTypeToString(calendarStatus.nType);
            eventUpload.calendar_id = calendarStatus.sGALLALIACalendarID;
            string url = "/feeds/default/" + eventUpload.feeds + "/" + eventUpload.calendar_id + "/events/" + eventStatus.nGALLALIAEventID.ToString();
            string exPostContent = eventUpload.getParamString();

            GALLALIAEventBase result = CalendarAPI.Put<GALLALIAEventBase>(url, exPostContent);
            // On failure nothing is written to the sync database.
            if (result == null)
            {
                return false;
            }
            // Records the server's new modification time and the item's Outlook modification time,
            // then persists the record.
            eventStatus.nLastModifyTime = result.nLastModifyTime;
            //update last sync time of EventStatus(<- item.LastModificationTime)
            eventStatus.nLastSyncTime = Util.datetime2Timestamp(item.LastModificationTime);

            //update db
            CalendarSyncStatus.updateEventStatusToDb(eventStatus);
            return true;
        }

        public static bool modifyCalendarName(CalendarStatus calendarStatus, GALLALIACalendar calendar, string name)
        {
            
            // The name is changed on the passed calendar before the PUT and is not restored if it
            // fails; only the log keeps the old name.
            string oldName = calendar.sDisplayName;
            calendar.sDisplayName = name;
            
            GALLALIACalendarUploadObject calendarUpload = new GALLALIACalendarUploadObject(calendar);
            string url = "/feeds/default/" + calendarUpload.feeds + "/" + calendarUpload.id.ToString();
            string exPostContent = calendarUpload.getParamString();
            GALLALIACalendar result = CalendarAPI.Put<GALLALIACalendar>(url, exPostContent);
            if (result == null)
            {
                Log.Write(LogLevel.INFO, string.Format("update calendar name from '{0}' to '{1}' failed", oldName, name));
                return false;
            }
            // Only the in-memory status receives the server's modification time; nothing is saved
            // here.
            calendarStatus.nLastModifyTime = result.nModifyTime;
            return true;
        }

        /// <summary>
        /// Get the preference object
        /// </summary>
        /// <returns></returns>
        public static GALLALIAPreference getPreference()
        {
            return CalendarAPI.Get<GALLALIAPreference>("/api/default/preference");
        }

        public static bool isCreatorEnabled()
        {
            // The system config is fetched once and cached; a null result is not cached, so the
            // next call asks again.
            if (_config == null)
            {
                _config = CalendarAPI.Get<CalSystemConfig>("/api/default/system/getSystemConfig");
            }
            return (_config != null && _config.bEnableCreator);
        }

        private static List<GALLALIACalendar> getCalendars(string type, GALLALIACalendarType enumType)
        {
            try
            {
                GALLALIACalendar[] calendars = CalendarAPI.Get<GALLALIACalendar[]>("/feeds/default/" + type + "/");
                if (calendars == null)
                {
                    return null;
                }
                foreach (GALLALIACalendar calendar in calendars)
                {
                    // Each calendar is tagged with the kind it was fetched as.
                    calendar.Type = enumType;
                }

                // Load public calendars' permission
                if (enumType == GALLALIACalendarType.PUBLIC)
                {
                    GALLALIAPreference prefs = getPreference();
                    if (prefs != null)
                    {
                        // Metadata entries may contain the domain placeholder, which is replaced
                        // by the account's domain.
                        var pubs = prefs.getPublicMetas(Settings.account.sDomain);
                        if (pubs != null && pubs.Count > 0)
                        {
                            foreach(var pub in pubs) {
                                try
                                {
                                    // First throws when no calendar has the entry's ID; that entry
                                    // is logged and skipped, and the remaining entries still
                                    // apply.
                                    calendars.First(x => x.sID == pub.Item1).nMetadata = pub.Item2;
                                }
                                catch (Exception ignore)
                                {
                                    Log.Write(LogLevel.WARN, "Error when getting preference of " + pub.Item1 + ". Exception:" + ignore.ToString());
                                }
                            }
                        }
                    }
                }

                return new List<GALLALIACalendar>(calendars);
            }
            catch (Exception e)
            {
                // Any other failure is logged and reported as null.
                Log.Write(LogLevel.ERROR, "Get calendar metadata fail: {0}", e.ToString());
            }
            return null;
        }

        private static bool handleExdateEvent(CalendarStatus calStatus, RDOAppointmentItem item)
        {
            // Returns false only for null input; a non-recurring item needs no work and returns
            // true.
            if (calStatus == null || item == null)
                return false;

            if (!item.IsRecurring)
                return true;

            RDOExceptions exceptions = item.GetRecurrencePattern().Exceptions;

            // Redemption exceptions are 1-based.
            for (int i = 1; i <= exceptions.Count; i++)
            {
                RDOAppointmentItem exceptionItem = (RDOAppointmentItem)exceptions[i].Item;

                // Only exceptions that have an item of their own are split out.
                if (exceptionItem != null)
                {
                    // The occurrence is copied into a new item in the same folder and saved, so it
                    // has an EntryID before it is uploaded.
                    RDOAppointmentItem newItem = (RDOAppointmentItem)(item.Parent as RDOFolder).Items.Add();
                    RDOUtil.copyDataFromRDOItemToRDOItemWithoutRecur(exceptionItem, newItem);
                    newItem.Save();

                    // Uploads the copy through the normal path; the nested handleExdateEvent
                    // returns at once when the copy does not recur.
                    GALLALIAEventBase newEvent = GALLALIAUtil.addEventFromOutlook(calStatus, newItem);
                    if (newEvent != null)
                    {
                        // The sync record links the new Outlook entry to the server event and
                        // stamps it with the series' last modification time.
                        CalendarSyncStatus.addEvent(newItem.EntryID, newEvent.nID, calStatus.sGALLALIACalendarID, calStatus.nType, newEvent.nLastModifyTime, Util.datetime2Timestamp(item.LastModificationTime));
                        Log.Write(LogLevel.DEBUG, "Add a event from outlook which subject is {0} into calendar {1} and eventID={2}", item.Subject, calStatus.sGALLALIACalendarID, newEvent);
                    }
                    else
                    {
                        Log.Write(LogLevel.ERROR, "Cannot add a event from outlook which subject is {0} into calendar {1}", item.Subject, calStatus.sGALLALIACalendarID, newEvent);
                    }
                    // The exception is deleted whether or not its upload succeeded.
                    exceptionItem.Delete();
                }
            }
            // The series is saved once after all exceptions are processed, and the method returns
            // true even when some uploads failed.
            item.Save();
            return true;
        }


        public static string convertGlobalAppointmentIDToUID(string appointmentID)
        {
            if (string.IsNullOrWhiteSpace(appointmentID))
                return null;

            // An ID of at least 104 characters whose characters 80 to 103 equal a fixed
            // 24-character hex marker holds a UTF-8 UID as hex from position 104 on. Any other ID
            // is returned unchanged.
            if (appointmentID.Length >= 104 && appointmentID.Substring(80, 24) == "7643616C2D55696401000000")
            {
                string utf8uid = appointmentID.Substring(104);

                // Pairs of hex digits become bytes, starting at even positions below Length - 2,
                // so the final pair is dropped: 10 hex digits give four bytes.
                return Encoding.UTF8.GetString(Enumerable.Range(0, utf8uid.Length - 2).Where(x => x % 2 == 0).Select(x => Convert.ToByte(utf8uid.Substring(x, 2), 16)).ToArray());

            }
            else
            {
                return appointmentID;
            }


        }

        /// <summary>
        /// Call get API to get Configuration about Calendar
        /// </summary>
        public static void setConfByServer()
        {
            try
            {
                // The session cookie is looked up under an http URI for the current host. If login
                // has not run, cookies or uri is null, the resulting exception is swallowed and
                // nothing changes.
                CookieCollection cc = cookies.GetCookies(new Uri("http://" + uri.Host));
                if (cc.Count <= 0)
                {
                    return;
                }

                // The first cookie's value is sent as the session.
                string result = Util.POST(uri, "/cgi-bin/cgi_api", "API_NAME=OutlookSync.ConfGet&API_SESSION=" + cc[0].Value, null);
                if (result == null)
                {
                    return;
                }
                M2KAPIConfResult temp = Util.Deserialize<M2KAPIConfResult>(result);
                if (temp == null)
                    return;

                // Each public field of Conf is checked against the raw response text.
                foreach (FieldInfo field in typeof(Conf).GetFields())
                {
                    string key = field.Name;
                    // This field appears under a different name in the server response.
                    if (field.Name == "nCalendarSyncIntervalIndex")
                    {
                        key = "nSyncIntervalIndex";
                    }
                    // A key counts as present when it occurs anywhere after the first character of
                    // the raw text, even inside a longer name. Its value is then copied from the
                    // parsed result and the key is recorded as forced.
                    if (result.IndexOf(key) > 0)
                    {
                        GALLALIAUtil.forceConfList.Add(key);
                        field.SetValue(Settings.conf, field.GetValue(temp.data));
                    }
                }
                Settings.save(Settings.type.conf);
            }
            catch
            {
                // Do nothing
            }

        }

        public static void enforceUriToHttps()
        {
            try
            {
                // Falls back to the account's server when no login has set uri yet.
                if (uri == null)
                    uri = new Uri(Settings.account.sMailServer);

                if (uri.Scheme == Uri.UriSchemeHttp)
                {
                    // Port -1 makes the builder use the scheme's default, so an explicit port such
                    // as 8080 is dropped rather than carried over to HTTPS.
                    uri = new UriBuilder(uri)
                    {
                        Scheme = Uri.UriSchemeHttps,
                        Port = -1
                    }.Uri;
                    Log.Write(LogLevel.DEBUG, "Setting Encrypted Connection: {0}", uri.ToString());
                }
            }
            catch (Exception)
            {
                Log.Write(LogLevel.ERROR, "Setting Encrypted Connection failed : {0}", uri?.ToString());
            }
            
        }

    }
}
