/*
 * Mirrors GALLALIA calendars and events into an Outlook message store through a Redemption RDO
 * session. loadProfileAndStore must run first: it logs on to a profile and opens one store by
 * entry ID, keeping profile, session and store in static fields that checkSession and most
 * calendar methods depend on. importGALLALIACalendar chooses between adding and modifying a
 * calendar folder from the mapping kept in CalendarSyncStatus. Synced folders are subfolders of
 * the store's default calendar tagged with the description "mail2000". copyDataFromEventToRDOItem
 * turns one event into an appointment, handing attendees, reminders and excluded dates to private
 * helpers. Failures are reported both by return value and through the shared static errorNum.
 */
using Redemption;
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Utility
{
    public class RDOUtil
    {
        /// <summary>
        /// Set by loadProfileAndStore before logon and cleared again if logon throws;
        /// importGALLALIACalendar returns ERR_NEED_PROFILE while it is blank.
        /// </summary>
        private static string _profile;
        /// <summary>
        /// Session that every method working on the loaded store goes through; it stays null until
        /// loadProfileAndStore logs on successfully.
        /// </summary>
        private static RDOSession _session;
        /// <summary>
        /// Store opened from the entry ID passed to loadProfileAndStore; it is null when that
        /// lookup failed, and checkSession then returns false even though a session exists.
        /// </summary>
        private static RDOStore _store;
        /// <summary>
        /// Static result code shared by all callers. Only some methods reset it to SUCCESS on
        /// entry, so read it straight after the call whose outcome you need.
        /// </summary>
        public static RDOUtilError errorNum;

        public static RDOStore Store
        {
            get
            {
                return _store;
            }
        }

        public static string Profile
        {
            get
            {
                return _profile;
            }
        }

        /// <summary>
        /// Logs on to the named profile in a fresh session, independent of the static one, and
        /// returns true only when that profile's default store is an ANSI or Unicode PST. An
        /// exception during logon or lookup gives false, the same result as a store of another
        /// kind.
        /// </summary>
        public static bool checkPSTStore(string profile)
        {
            try
            {
                RDOSession NewSession = new Redemption.RDOSession();
                NewSession.Logon(profile, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                if (NewSession.Stores.DefaultStore.StoreKind == TxStoreKind.skPstAnsi || NewSession.Stores.DefaultStore.StoreKind == TxStoreKind.skPstUnicode)
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Compares entry IDs to tell whether the loaded store is the profile's default store. With
        /// no session or store loaded, the member access throws, a warning is logged and the result
        /// is false.
        /// </summary>
        public static bool checkDefaultStore()
        {
            try
            {
                return _session.Stores.DefaultStore.EntryID == _store.EntryID;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.WARN, "Check default store failed, Exception: {0}", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Logs on to the given profile in a separate session and returns the entry ID of its
        /// default store, a value of the kind loadProfileAndStore takes as its store argument. If
        /// logon or lookup throws, the error is logged and null is returned.
        /// </summary>
        public static string getDefaultStoreId(string profile)
        {
            try
            {
                RDOSession NewSession = new Redemption.RDOSession();
                NewSession.Logon(profile, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                return NewSession.Stores.DefaultStore.EntryID;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.ERROR, "getDefaultStoreId failed, Exception: {0}", ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Adds a PST file to the given profile and returns the new store's entry ID, or null after
        /// logging a failure. The file path joins storePath, a backslash, the account email from
        /// Settings and a fixed suffix; for example storePath D:\Sync with email X gives
        /// D:\Sync\X_outlooksync.pst.
        /// </summary>
        public static string createPSTStore(string profile, string storePath)
        {
            try
            {
                RDOSession NewSession = new Redemption.RDOSession();
                NewSession.Logon(profile, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                RDOPstStore store = NewSession.Stores.AddPSTStore(storePath + "\\" + Utility.Settings.account.sEmail + "_outlooksync.pst", 1, "OutlookSync");
                // Has Redemption build the new store's default folder tree before its entry ID is
                // returned; the calendar code later reaches the calendar folder through
                // GetDefaultFolder.
                store.ValidateIPMTree();
                return store.EntryID;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.ERROR, "Create PST Store failed, Exception: {0}", ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Replaces the static session and store that the calendar and event methods use. Null
        /// arguments return false without touching the current state.
        /// </summary>
        public static bool loadProfileAndStore(string profile, string store)
        {

            if (profile == null || store == null) return false;

            try
            {
                // The profile is stored before logon so the catch can clear it along with the
                // session; after a failed logon Profile reads null.
                _profile = profile;
                _session = new RDOSession();
                _session.Logon(_profile, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch (Exception ex)
            {
                _session = null;
                _profile = null;
                Log.Write(LogLevel.ERROR, "Create session of profile {0} failed, Exception: {1}", profile, ex.ToString());
                return false;
            }

            try
            {
                // On a store failure the session is kept, but checkSession fails while _store is
                // null.
                _store = _session.GetStoreFromID(store, Type.Missing);
            }
            catch (Exception ex)
            {
                // Clearing the field drops any store left from an earlier call, so a store from an
                // older session is not paired with the new one.
                _store = null;
                Log.Write(LogLevel.ERROR, "Load store {0} failed, Exception: {1}", store, ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a file path only when the loaded store is a PST. For any other store kind the
        /// as-cast gives null, the property access throws, the error is logged and null is
        /// returned.
        /// </summary>
        public static string GetPstPath()
        {
            string pstPath = null;
            try
            {
                pstPath = (_store as RDOPstStore).PstPath;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.ERROR, "Get pst path failed, Exception: {0}", ex.ToString());
            }
            return pstPath;
        }

        /// <summary>
        /// The order of checks sets errorNum: a null calendar gives ERR_PARAM, while a blank
        /// profile or a missing session or store both give ERR_NEED_PROFILE. Whether the calendar
        /// is new is decided by the CalendarSyncStatus mapping, not by searching Outlook: a blank
        /// mapped entry ID leads to addGALLALIACalendar, any other value to modifyGALLALIACalendar.
        /// </summary>
        public static bool importGALLALIACalendar(GALLALIACalendar M2Kcalendar, bool bUseDefaultCalendar = false)
        {
            errorNum = RDOUtilError.SUCCESS;

            if (M2Kcalendar == null)
            {
                errorNum = RDOUtilError.ERR_PARAM;
                return false;
            }

            if (string.IsNullOrWhiteSpace(Profile))
            {
                errorNum = RDOUtilError.ERR_NEED_PROFILE;
                return false;
            }

            if (!checkSession())
            {
                errorNum = RDOUtilError.ERR_NEED_PROFILE;
                return false;
            }

            if (string.IsNullOrWhiteSpace(CalendarSyncStatus.GALLALIACalendarIDToEntryID(M2Kcalendar.sID, M2Kcalendar.Type)))
            {
                return addGALLALIACalendar(M2Kcalendar, bUseDefaultCalendar);
            }
            else
            {
                return modifyGALLALIACalendar(M2Kcalendar, bUseDefaultCalendar);
            }
        }

        /// <summary>
        /// Updates a folder that is already mapped in CalendarSyncStatus. It does not check the
        /// session itself; with no session loaded, getGALLALIACalendarByEntryID returns null and
        /// the call ends with ERR_MISSING_CALENDAR.
        /// </summary>
        public static bool modifyGALLALIACalendar(GALLALIACalendar M2Kcalendar, bool bUseDefaultCalendar = false)
        {
            errorNum = RDOUtilError.SUCCESS;
            CalendarStatus calendarStatus = CalendarSyncStatus.getCalendarStatus(M2Kcalendar.sID, M2Kcalendar.Type);
            // Personal calendars are skipped when their modify time is not newer than the one
            // recorded at the last sync; for example nModifyTime 100 with a stored 100 returns
            // true without touching Outlook. Other calendar types always go on to the update.
            if (M2Kcalendar.Type == GALLALIACalendarType.PERSONAL && M2Kcalendar.nModifyTime <= calendarStatus.nLastModifyTime)
            {
                // Nothing to modify, return success
                return true;
            }
            RDOFolder calendar = getGALLALIACalendarByEntryID(calendarStatus.sRDOEntryID);
            if (calendar == null)
            {
                errorNum = RDOUtilError.ERR_MISSING_CALENDAR;
                return false;
            }
            // Same rule as in addGALLALIACalendar: the default Outlook calendar keeps its own name and
            // is not rewritten.
            if (!(GALLALIACalendarType.PERSONAL == M2Kcalendar.Type && "1" == M2Kcalendar.sID && bUseDefaultCalendar))
            {
                copyDataFromGallaliaCalendar(M2Kcalendar, calendar);
            }
            // When nMetadata has changed, every appointment's reminder is forced on or off: 0
            // switches reminders on and any other value switches them off. The new value is kept
            // on calendarStatus; the database write below carries only the modify time and display
            // name.
            if (calendarStatus.nMetadata != M2Kcalendar.nMetadata)
            {
                calendarStatus.nMetadata = M2Kcalendar.nMetadata;
                foreach (RDOAppointmentItem item in calendar.Items)
                {
                    item.ReminderOverrideDefault = true;
                    if (calendarStatus.nMetadata == 0)
                    {
                        item.ReminderSet = true;
                    }
                    else
                    {
                        item.ReminderSet = false;
                    }
                }
            }
            // The folder is saved once, after the optional rename and retag and before the status
            // is recorded.
            calendar.Save();

            // The status records the folder name as Outlook holds it after the save, which can
            // differ from sDisplayName.
            calendarStatus.nLastModifyTime = M2Kcalendar.nModifyTime;
            calendarStatus.sDisplayNameAtOutlook = calendar.Name;

            // The keys are passed unchanged to updateCalendarStatusToDb, so they must keep the
            // exact spelling that method expects.
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("nLastModifytime", M2Kcalendar.nModifyTime);
            dict.Add("sDisplayNameAtOutlook", calendar.Name);
            CalendarSyncStatus.updateCalendarStatusToDb(calendarStatus.nCalendarStatusDbID, dict);

            return true;
        }

        /// <summary>
        /// Only direct subfolders of the store's default calendar are searched, so the default
        /// calendar itself gives ERR_INVALID_ID. When a match is found the folder is deleted first
        /// and its mapping is dropped afterwards through CalendarSyncStatus.removeCalendar.
        /// </summary>
        public static bool removeGALLALIACalendar(string entryID)
        {
            errorNum = RDOUtilError.SUCCESS;

            if (!checkSession())
            {
                errorNum = RDOUtilError.ERR_NEED_PROFILE;
                return false;
            }

            var defaultCalendar = _store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
            RDOFolder targetCalendar = null;
            foreach (RDOFolder subCalendar in defaultCalendar.Folders)
            {
                if (subCalendar.EntryID == entryID)
                {
                    targetCalendar = subCalendar; break;
                }
            }

            if (targetCalendar != null)
            {
                targetCalendar.Delete();
                CalendarSyncStatus.removeCalendar(entryID, true);
            }
            else
            {
                errorNum = RDOUtilError.ERR_INVALID_ID;
            }
            
            // errorNum doubles as the outcome here: it stays SUCCESS only when the folder was
            // found and deleted.
            if (errorNum != RDOUtilError.SUCCESS)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Finds the calendar with getGALLALIACalendarByEntryID, which also covers the default
        /// calendar, then scans its items one by one for the matching entry ID. A missing calendar
        /// gives ERR_MISSING_CALENDAR and a missing item gives ERR_INVALID_ID.
        /// </summary>
        public static bool removeGALLALIAEvent(string calendar_entryID, string entryID)
        {
            errorNum = RDOUtilError.SUCCESS;

            if (!checkSession())
            {
                errorNum = RDOUtilError.ERR_NEED_PROFILE;
                return false;
            }

            var calendar = getGALLALIACalendarByEntryID(calendar_entryID);
            if (calendar == null)
            {
                errorNum = RDOUtilError.ERR_MISSING_CALENDAR;
                return false;
            }
            RDOAppointmentItem targetItem = null;
            // The foreach casts every item to RDOAppointmentItem, so the folder is expected to
            // hold only appointments.
            foreach (RDOAppointmentItem subItem in calendar.Items)
            {
                if (subItem.EntryID == entryID)
                {
                    targetItem = subItem; break;
                }
            }

            if (targetItem != null)
            {
                targetItem.Delete();
            }
            else
            {
                errorNum = RDOUtilError.ERR_INVALID_ID;
            }

            if (errorNum != RDOUtilError.SUCCESS)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the folder directly and leaves errorNum unchanged on success. The item is found
        /// with a Find query instead of a scan; single quotes in entryID are doubled so the value
        /// stays one string literal, for example ab'c becomes 'ab''c'. Any exception, including
        /// Delete on a null result when nothing matches, ends in ERR_RDO_ERROR.
        /// </summary>
        public static bool removeGALLALIAEvent(string entryID, RDOFolder calendar)
        {
            if (string.IsNullOrEmpty(entryID) || calendar == null)
            {
                errorNum = RDOUtilError.ERR_PARAM;
                return false;
            }
            try
            {
                var targetAppointment = (RDOAppointmentItem)calendar.Items.Find(string.Format("SELECT * from Folder WHERE EntryID = '{0}'", entryID.Replace("'", "''")));
                targetAppointment.Delete();
            }
            catch
            {
                errorNum = RDOUtilError.ERR_RDO_ERROR;
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Copies the profile names known to the session into a list. The Redemption collection is
        /// 1-based, so the loop runs from 1 to Count inclusive. _session is read without a null
        /// check, so loadProfileAndStore must have logged on first.
        /// </summary>
        public static List<string> getProfiles()
        {
            errorNum = RDOUtilError.SUCCESS;
            var profileNameList = _session.Profiles;
            List<string> profileNames = new List<string>();
            for (int i = 1; i <= profileNameList.Count; i++)
            {
                profileNames.Add(profileNameList[i]);
            }
            return profileNames;
        }

        /// <summary>
        /// Returns null instead of throwing while no session is loaded.
        /// </summary>
        public static RDOTimeZones getAllTimeZones()
        {
            if (_session == null)
                return null;
            return _session.TimeZones;
        }
        
        /// <summary>
        /// Returns the Items of the default calendar or of a direct subfolder whose entry ID
        /// matches. It returns null when nothing matches, and also when no session or store is
        /// loaded, in which case errorNum is ERR_NEED_PROFILE. Folders are indexed from 1, as in
        /// other Redemption collections.
        /// </summary>
        public static RDOItems getAppointmentsInCalendar(string entryID)
        {
            errorNum = RDOUtilError.SUCCESS;
            if (!checkSession())
            {
                errorNum = RDOUtilError.ERR_NEED_PROFILE;
                return null;
            }

            var allCalendar = _store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
            RDOFolder currentCalendar = null;
            RDOItems currentCalendarAppointments = null;
            if (allCalendar.EntryID == entryID)
            {
                currentCalendar = allCalendar;
            }
            else
            {
                for (int i = 1; i <= allCalendar.Folders.Count; ++i)
                {
                    if (allCalendar.Folders[i].EntryID == entryID)
                    {
                        currentCalendar = allCalendar.Folders[i]; break;
                    }
                }
            }
            
            if (currentCalendar != null)
            {
                currentCalendarAppointments = currentCalendar.Items;
            }
            return currentCalendarAppointments;
        }

        /// <summary>
        /// Goes through getGALLALIACalendarByEntryID, so the result is also false when no session
        /// is loaded or entryID is empty.
        /// </summary>
        public static bool isGALLALIACalendarExist(string entryID)
        {
            if (getGALLALIACalendarByEntryID(entryID) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes the tagged subfolders of the store's default calendar. The default calendar
        /// itself is never deleted here, even when tagged, because only its Folders are walked.
        /// Errors are logged rather than put into errorNum, and a missing store returns silently.
        /// </summary>
        public static void removeAllGALLALIACalendar()
        {
            if(_session == null)
            {
                errorNum = RDOUtilError.ERR_NEED_PROFILE;
                return;
            }
            if (_store == null) return;
            try
            {
                var defaultCalendar = _store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
                // Walks from the last folder back, so a deletion does not move the ones still to come.
                for (int i = defaultCalendar.Folders.Count; i >= 1; i--)
                {
                    RDOFolder subCalendar = defaultCalendar.Folders[i];
                    // Only folders tagged "mail2000" by this class are deleted.
                    if (subCalendar.Description == "mail2000")
                    {
                        subCalendar.Delete();
                    }
                }
            }
            catch(Exception e)
            {
                Log.Write(LogLevel.ERROR, "Remove all gallalia calendar fail: " + e.ToString());
            }
        }

        /// <summary>
        /// Turns an Outlook folder name back into the source name. It first removes " - " followed
        /// by the localized type label looked up in the WPF application resources, then a trailing
        /// parenthesized number with any spaces after it. Example, with a personal label of
        /// Personal: "Team (2) - Personal" becomes "Team (2)", then "Team ", and after Trim "Team".
        /// </summary>
        public static string getOriginName(string nameAtOutlook, GALLALIACalendarType type)
        {
            string strOriginName = nameAtOutlook;

            switch (type)
            {
                case GALLALIACalendarType.PERSONAL:
                    strOriginName = nameAtOutlook.Replace(" - " + Application.Current.TryFindResource("personalCalendar"), "");
                    break;
                case GALLALIACalendarType.PUBLIC:
                    strOriginName = nameAtOutlook.Replace(" - " + Application.Current.TryFindResource("publicCalendar"), "");
                    break;
                case GALLALIACalendarType.SHARED:
                    strOriginName = nameAtOutlook.Replace(" - " + Application.Current.TryFindResource("sharedCalendar"), "");
                    break;
            }

            // The pattern is anchored at the end, so there is at most one match, but Replace
            // removes every copy of the matched text; for example "A (1) B (1)" becomes "A  B" and
            // then "A  B" after Trim.
            MatchCollection mc = Regex.Matches(strOriginName, @"(\(\d+\) *)$");
            if (mc.Count == 0) return strOriginName.Trim();
            foreach (Match m in mc)
            {
                strOriginName = strOriginName.Replace(m.Value, "");
            }
            return strOriginName.Trim();
        }
        
        /// <summary>
        /// Searches the store's default calendar and its direct subfolders only; deeper folders are
        /// not reached. Returns null when no session or store is loaded, when entryID is empty, or
        /// when nothing matches.
        /// </summary>
        public static RDOFolder getGALLALIACalendarByEntryID(string entryID)
        {
            if (!checkSession() || string.IsNullOrEmpty(entryID)) return null;
            if (entryID == _store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar).EntryID)
            {
                return _store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
            }
            RDOFolder target = null;
            foreach (RDOFolder calendar in _store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar).Folders)
            {
                if (calendar.EntryID == entryID) { target = calendar; break; }
            }
            return target;
        }

       /// <summary>
       /// Writes one event onto an appointment in this order: times, recurrence, plain fields,
       /// organizer, attendees, reminder, excluded dates, then a final save. Duration is set before
       /// the recurrence pattern because the pattern copies it, and excluded dates come last
       /// because they delete occurrences of the finished pattern. With hasAlarm false the reminder
       /// is switched off whatever the calendar type.
       /// </summary>
       public static bool copyDataFromEventToRDOItem(GALLALIAEvent GALLALIAEvent, RDOAppointmentItem item, bool hasAlarm = true)
        {
            if (item == null || GALLALIAEvent == null) { return false; }
          

            // 基本信息
            if (GALLALIAEvent.bIsAllday)
            {
                // All-day events take their start and end days from the event and the session's
                // current time zone, and Duration is derived from them; start and end 24 hours
                // apart give 1440 minutes. This path reads _session, so a session must be loaded.
                item.AllDayEvent = true;
                item.Start = GALLALIAEvent.getStartDay();
                item.End = GALLALIAEvent.getEndDay();
                item.Duration = Convert.ToInt32((item.End - item.Start).TotalMinutes);
                item.StartTimeZone = _session.TimeZones.CurrentTimeZone;
                item.EndTimeZone = _session.TimeZones.CurrentTimeZone;

            }
            else
            {
                item.AllDayEvent = false;
                // Integer division by 60 turns the second timestamps into minutes. Example: 5400
                // seconds gives 90.
                item.Duration = (GALLALIAEvent.nDtend - GALLALIAEvent.nDtstart) / 60;
                // sOffset is parsed as an integer and mapped to an RDO time zone for both ends.
                // The zones are assigned before StartInStartTimeZone and EndInEndTimeZone so the
                // times are taken in the event's zone.
                item.StartTimeZone = FormatConvert.getRDOTimezoneFromOffset(Convert.ToInt32(GALLALIAEvent.sOffset));
                item.EndTimeZone = FormatConvert.getRDOTimezoneFromOffset(Convert.ToInt32(GALLALIAEvent.sOffset));
                item.StartInStartTimeZone = GALLALIAEvent.getStartTime();
                item.EndInEndTimeZone = GALLALIAEvent.getEndTime();
        }

            // 重复事件
            if (GALLALIAEvent.bIsRoutine)
            {
                // 周期参数
                var pattern = item.GetRecurrencePattern();
                // An interval of 0 or less becomes 1.
                pattern.Interval = (GALLALIAEvent.RoutineRules.nInterval > 0) ? GALLALIAEvent.RoutineRules.nInterval : 1;
                pattern.Duration = item.Duration;

                // 结束方式
                if (GALLALIAEvent.RoutineRules.nCount > 0)
                {
                    // A count takes precedence over an until timestamp, and with neither set the
                    // series has no end. For example, nCount 5 with nUntil also set gives 5
                    // occurrences and nUntil is ignored.
                    pattern.Occurrences = GALLALIAEvent.RoutineRules.nCount;
                }
                else if (GALLALIAEvent.RoutineRules.nUntil > 0)
                {
                    pattern.PatternEndDate = Util.timestamp2Datetime(GALLALIAEvent.RoutineRules.nUntil, Convert.ToInt32(GALLALIAEvent.sOffset));
                }
                else
                {
                    pattern.NoEndDate = true;
                }

                // 周期细节
                int weekMask = FormatConvert.convertDayStringToWeekMask(GALLALIAEvent.RoutineRules.sByDay);
                // occurrence is the first signed integer found in sByDay, for example 2 from 2MO
                // or -1 from -1FR; it stays 0 when sByDay contains no digits.
                int occurrence = 0;
                Match match = Regex.Match(GALLALIAEvent.RoutineRules.sByDay, @"[\+-]?\d+");
                if (match.Success)
                {
                    occurrence = int.Parse(match.Value);
                }

                switch (GALLALIAEvent.getTypeofRoutine())
                {
                    case RoutineType.DAILY:
                        pattern.RecurrenceType = rdoRecurrenceType.olRecursDaily;
                        // A daily rule carries its weekday mask only when the interval is 1 or
                        // less and the mask is not empty.
                        if (GALLALIAEvent.RoutineRules.nInterval <= 1 && weekMask != 0)
                        {
                            pattern.DayOfWeekMask = weekMask;
                        }
                        break;
                    case RoutineType.WEEKLY:
                        pattern.RecurrenceType = rdoRecurrenceType.olRecursWeekly;

                        if (weekMask != 0)
                        {
                            pattern.DayOfWeekMask = weekMask;
                        }
                        break;
                    case RoutineType.MONTHLY:
                        // Monthly rules take one of three shapes: an explicit set position gives
                        // an nth-weekday pattern; failing that, a number inside sByDay does;
                        // otherwise the result is a plain day-of-month pattern.
                        if (!string.IsNullOrEmpty(GALLALIAEvent.RoutineRules.sBySetpos))
                        {
                            pattern.RecurrenceType = rdoRecurrenceType.olRecursMonthNth;
                            if (weekMask != 0)
                            {
                                pattern.DayOfWeekMask = weekMask;
                            }
                            int num = Convert.ToInt32(GALLALIAEvent.RoutineRules.sBySetpos);
                            // A position of -1 is written as instance 5, and any other value is
                            // used as it stands; for example sBySetpos 3 gives 3.
                            pattern.Instance = num == -1 ? 5 : num;
                        }
                        else if (occurrence > 0 || occurrence == -1)
                        {
                            // Only positive numbers and -1 reach this branch; 2TU gives instance 2
                            // and -1FR gives 5. Any other negative number falls through to the
                            // day-of-month branch.
                            pattern.RecurrenceType = rdoRecurrenceType.olRecursMonthNth;
                            pattern.DayOfWeekMask = weekMask;
                            pattern.Instance = occurrence == -1 ? 5 : occurrence;
                        }
                        else
                        {
                            pattern.RecurrenceType = rdoRecurrenceType.olRecursMonthly;
                            if (!string.IsNullOrEmpty(GALLALIAEvent.RoutineRules.sByMonthday))
                            {
                                pattern.DayOfMonth = Convert.ToInt32(GALLALIAEvent.RoutineRules.sByMonthday);
                            }
                        }
                        break;
                    case RoutineType.YEARLY:
                        // Yearly rules follow the monthly ones but never read a number from
                        // sByDay: a set position gives an nth-weekday pattern inside sByMonth,
                        // otherwise a fixed month and day.
                        if (!string.IsNullOrEmpty(GALLALIAEvent.RoutineRules.sBySetpos))
                        {
                            pattern.RecurrenceType = rdoRecurrenceType.olRecursYearNth;
                            if (!string.IsNullOrEmpty(GALLALIAEvent.RoutineRules.sByMonth))
                            {
                                pattern.MonthOfYear = Convert.ToInt32(GALLALIAEvent.RoutineRules.sByMonth);
                            }
                            if (weekMask != 0)
                            {
                                pattern.DayOfWeekMask = weekMask;
                            }
                            int num = Convert.ToInt32(GALLALIAEvent.RoutineRules.sBySetpos);
                            pattern.Instance = num == -1 ? 5 : num;
                        }
                        else
                        {
                            pattern.RecurrenceType = rdoRecurrenceType.olRecursYearly;
                            if (!string.IsNullOrEmpty(GALLALIAEvent.RoutineRules.sByMonth))
                            {
                                pattern.MonthOfYear = Convert.ToInt32(GALLALIAEvent.RoutineRules.sByMonth);
                            }
                            if (!string.IsNullOrEmpty(GALLALIAEvent.RoutineRules.sByMonthday))
                            {
                                pattern.DayOfMonth = Convert.ToInt32(GALLALIAEvent.RoutineRules.sByMonthday);
                            }
                        }
                        break;
                }
            }

            // 普通信息
            item.GlobalAppointmentID = convertUIDToGlobalAppointmentID(GALLALIAEvent.sUID);
            item.Subject = GALLALIAEvent.sSummary;
            item.Location = GALLALIAEvent.sLocation;
            item.Body = GALLALIAEvent.sDescription;
            item.BodyFormat = 1; // plain text

            // Only the lower-case "mailto:" prefix is removed here. The result goes into a MAPI
            // property and into the sender address, and the sender name is the part before @; for
            // example x@host gives x.
            var organizer = GALLALIAEvent.sOrganizer.Replace("mailto:", "");
            item["http://schemas.microsoft.com/mapi/proptag/0x0042001F"] = organizer;
            item.SenderEmailAddress = organizer;
            item.SenderName = organizer.Contains("@") ? organizer.Split('@')[0] : organizer;

            // 参会人信息
            copyAttendeesFromEventToRDOItem(item, GALLALIAEvent);

            // 提醒
            bool shouldHasAlarm = false;
            // Reminders are allowed for personal calendars, and for shared or public ones only
            // when the current account owns the event. If creator checks are enabled and a creator
            // is set, it must equal the account email exactly; otherwise the organizer must
            // contain the account email. Any other calendar type leaves shouldHasAlarm false.
            GALLALIACalendarType calendarType = GALLALIACalendar.getCalendarTypeFromFeed(GALLALIAEvent.sFeeds);
            switch (calendarType)
            {
                case GALLALIACalendarType.PERSONAL:
                    shouldHasAlarm = true;
                    break;
                case GALLALIACalendarType.SHARED:
                case GALLALIACalendarType.PUBLIC:
                    if (GALLALIAUtil.isCreatorEnabled() && !string.IsNullOrEmpty(GALLALIAEvent.sCreator))
                    {
                        shouldHasAlarm = (GALLALIAEvent.sCreator == Utility.Settings.account.sEmail);
                    }
                    else
                    {
                        shouldHasAlarm = GALLALIAEvent.sOrganizer.Contains(Utility.Settings.account.sEmail);
                    }
                    
                    break;
            }

            // When no reminder applies, the default is overridden and the reminder is switched off
            // explicitly, rather than left to the folder default.
            if (hasAlarm && shouldHasAlarm)
            {
                copyAlarmFromEventToRDOItem(item, GALLALIAEvent);
            }
            else
            {
                item.ReminderOverrideDefault = true;
                item.ReminderSet = false;
            }

            // 删除排除日期
            if (GALLALIAEvent.Exdates != null)
            {
                copyExdateFromEventToRDOItem(item, GALLALIAEvent);
            }
            // The final save comes after the attendee helper has already saved the item once.
            item.Save();
            return true;
        }
        
        /// <summary>
        /// Builds a hex GlobalAppointmentID from an event UID. A UID that already has this form
        /// (the fixed prefix followed by upper-case hex, even length, at least 82 characters) is
        /// returned unchanged. Otherwise the UID's UTF-8 bytes plus a closing zero byte are
        /// hex-encoded and appended after the prefix, 40 zero digits, a 4-byte length and a fixed
        /// 12-byte marker.
        /// </summary>
        private static string convertUIDToGlobalAppointmentID(string uid)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                return null;
            }
            Regex oldFormatRegex = new Regex(@"^040000008200E00074C5B7101A82E008[0-9A-F]+$");
            if (uid.Length % 2 == 0 && uid.Length >= 82 && oldFormatRegex.IsMatch(uid))
            {
                return uid;
            }
            StringBuilder result = new StringBuilder();
            string hexUID = BitConverter.ToString(Encoding.UTF8.GetBytes(uid)).Replace("-", "") + "00";
            // The length counts the UID bytes, including the zero, plus 12 for the marker. For
            // example, a 3-byte UID gives 8 hex digits, so 4 bytes, and the field is 16.
            // BitConverter writes the value in machine byte order, which is little-endian on x86,
            // so 16 becomes 10000000.
            uint sizeOfAppendingUIDField = (uint)(hexUID.Length / 2 + 12);
            result.Append("040000008200E00074C5B7101A82E008");
            result.Append('0', 40);
            result.Append(BitConverter.ToString(BitConverter.GetBytes(sizeOfAppendingUIDField)).Replace("-", ""));
            result.Append("7643616C2D55696401000000");
            result.Append(hexUID);

            return result.ToString();
        }

        /// <summary>
        /// Aligns the recipients with the event's attendees by lower-cased address. Recipients that
        /// are not in the event are deleted, then attendees that are not yet present are added.
        /// Deletions are collected first and carried out after the loop, so the recipient
        /// collection is not changed while it is being enumerated.
        /// </summary>
        private static bool copyAttendeesFromEventToRDOItem(RDOAppointmentItem item, GALLALIAEvent GALLALIAEvent)
        {
            if (item == null || GALLALIAEvent == null) { return false; }
            if (GALLALIAEvent.Attendees == null) { return true; }
            // Addresses are lower-cased before "mailto:" is removed, so any casing of the prefix
            // is stripped. Duplicate attendees collapse to their first entry.
            Dictionary<string, GALLALIAAttendee> eventAttendees = (from x in GALLALIAEvent.Attendees
                                                             group x by x.sAttendee.ToLower().Replace("mailto:", "") into x
                                                             select x
                                                   ).ToDictionary(x => x.Key, x => x.First());
            Dictionary<string, RDORecipient> existingAttendees = new Dictionary<string, RDORecipient>();
            RDORecipients recipients = item.Recipients;
            List<RDORecipient> attendeesShouldBeRemoved = new List<RDORecipient>();
            foreach (RDORecipient attendee in recipients)
            {
                // Recipient addresses are only lower-cased, not stripped, so they match only if
                // they are stored as bare addresses.
                if (!eventAttendees.ContainsKey(attendee.Address.ToLower()))
                {
                    attendeesShouldBeRemoved.Add(attendee);
                }
                else if (!existingAttendees.ContainsKey(attendee.Address.ToLower()))
                {
                    existingAttendees.Add(attendee.Address.ToLower(), attendee);
                }
            }
            foreach (RDORecipient attendee in attendeesShouldBeRemoved)
            {
                attendee.Delete();
            } 
            //添加
            foreach (GALLALIAAttendee attendee in GALLALIAEvent.Attendees)
            {
                rdoMailRecipientType attendeeType = rdoMailRecipientType.olTo;
                // Removes "mailto:" in any case, for the lookup and for AddEx below.
                string address = Regex.Replace(attendee.sAttendee, "mailto:", "", RegexOptions.IgnoreCase);
                if (!existingAttendees.ContainsKey(address.ToLower()))
                {
                    // Role 2 maps to CC; role 1 and any other value stay To.
                    switch (attendee.nAttendee_role)
                    {
                        case 1:
                            attendeeType = rdoMailRecipientType.olTo;
                            break;
                        case 2:
                            attendeeType = rdoMailRecipientType.olCC;
                            break;
                    }
                    // When there is no common name, the address is also used as the display name.
                    if (string.IsNullOrEmpty(attendee.sAttendee_cn))
                    {
                        recipients.AddEx(address, address, "SMTP", attendeeType);
                    }
                    else
                    {
                        recipients.AddEx(attendee.sAttendee_cn, address, "SMTP", attendeeType);
                    }
                }
            }
            // Whether the account email appears in the organizer decides between an organized
            // meeting and a received one.
            if (GALLALIAEvent.sOrganizer.Contains(Utility.Settings.account.sEmail))
            {
                item.MeetingStatus = rdoMeetingStatus.olMeeting;
            }
            else
            {
                item.MeetingStatus = rdoMeetingStatus.olMeetingReceived;

            }
            item.Save();
            return true;
        }

        /// <summary>
        /// Turns on a reminder for each DISPLAY alarm; when there are several, the last one
        /// processed wins because each writes the same fields. A null alarm list switches reminders
        /// off, while a list with no DISPLAY alarm leaves the reminder fields as they were. An
        /// error on one alarm is logged and the loop moves on.
        /// </summary>
        private static bool copyAlarmFromEventToRDOItem(RDOAppointmentItem item, GALLALIAEvent GALLALIAEvent)
        {
            if (item == null || GALLALIAEvent == null)
            {
                errorNum = RDOUtilError.ERR_PARAM;
                return false;
            }
            if (GALLALIAEvent.Alarms == null)
            {
                item.ReminderOverrideDefault = true;
                item.ReminderSet = false;
                return true;
            }
            foreach (GALLALIAAlarm alarm in GALLALIAEvent.Alarms)
            {
                if (alarm.nAction == AlarmAction.DISPLAY)
                {
                    try
                    {
                        item.ReminderOverrideDefault = true;
                        item.ReminderSet = true;
                        item.ReminderMinutesBeforeStart = alarm.nBeforeMinute;
                        // ReminderTime is taken from the alarm's begin timestamp in the event's
                        // offset and is written after the minutes-before value.
                        item.ReminderTime = Util.timestamp2Datetime(alarm.nBeginTime, Convert.ToInt32(GALLALIAEvent.sOffset));
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogLevel.ERROR, "Set alarm error (min:" + alarm.nBeforeMinute + "): " + e.ToString());
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes the occurrence that falls on each excluded date of the recurring item, using
        /// only the date part to look it up. A failed lookup or delete is logged with the event,
        /// calendar and date, and the next date is tried.
        /// </summary>
        private static bool copyExdateFromEventToRDOItem(RDOAppointmentItem item, GALLALIAEvent GALLALIAEvent)
        {
            if (item.GetRecurrencePattern() == null)
            {
                return false;
            }
            foreach (GALLALIAExdate exdate in GALLALIAEvent.Exdates)
            {
                DateTime exdateTime = Util.timestamp2Datetime(exdate.nExdate, Convert.ToInt32(GALLALIAEvent.sOffset));
                if (GALLALIAEvent.bIsAllday)
                {
                    // For all-day events the local standard UTC offset is added before the day is
                    // taken; with a +8 hour local offset, 20:00 becomes 04:00 on the next day.
                    exdateTime = exdateTime.Add(TimeZoneInfo.Local.BaseUtcOffset);
                }
                try
                {
                    // The occurrence is looked up by midnight of the computed day, so any time of
                    // day is dropped.
                    var occurrence = (RDOAppointmentItem)item.GetRecurrencePattern().GetOccurence(new DateTime(exdateTime.Year, exdateTime.Month, exdateTime.Day));
                    if (occurrence != null)
                    {
                        occurrence.Delete();
                    }
                }
                catch
                {
                    Log.Write(LogLevel.ERROR, "Event id={0} in calendar={1} will not happen on {2}({3})", GALLALIAEvent.nID, GALLALIAEvent.sCalendarID, exdateTime.ToShortDateString(), exdate.nExdate);
                }
            }
            return true;
        }

        /// <summary>
        /// Creates a new tagged subfolder under the store's default calendar and registers it in
        /// CalendarSyncStatus. In the special case it uses the session's default calendar instead.
        /// </summary>
        private static bool addGALLALIACalendar(GALLALIACalendar M2Kcalendar, bool bUseDefaultCalendar = false)
        {
            errorNum = RDOUtilError.SUCCESS;
            // _store is used without a check; importGALLALIACalendar verifies the session before
            // it calls this method.
            RDOFolder defaultCalendar = _store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
            RDOFolder targetCalendar = null;

            int tryNum = 0;
            // Personal calendar "1", when the default calendar is allowed, maps onto
            // Outlook's own Calendar folder and is never renamed. That folder comes from the
            // session, not from _store.
            if ((bUseDefaultCalendar && "1" == M2Kcalendar.sID) && (GALLALIACalendarType.PERSONAL == M2Kcalendar.Type))
            {
                targetCalendar = _session.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
                targetCalendar.Description = "mail2000";
                targetCalendar.Save();
                // If registration fails, false is returned and the description tag saved just
                // before is left on the folder.
                if (CalendarSyncStatus.addCalendar(targetCalendar.EntryID, targetCalendar.Name, M2Kcalendar) == null)
                {
                    Log.Write(LogLevel.ERROR, "Cannot set default calendar as sync target");
                    return false;
                }
                return true;
            }

            while (true)
            {
                try
                {
                    // Each pass tries the next suffixed name. A name collision (0x80040604) raises
                    // tryNum and tries again. Any other COM error ends with ERR_RDO_ERROR.
                    targetCalendar = defaultCalendar.Folders.Add(M2Kcalendar.getNameInOutlook(tryNum));
                    copyDataFromGallaliaCalendar(M2Kcalendar, targetCalendar);
                    // When addCalendar returns null, the folder created on this pass is removed again.
                    if (CalendarSyncStatus.addCalendar(targetCalendar.EntryID, targetCalendar.Name, M2Kcalendar) != null)
                    {
                        return true;
                    }
                    else
                    {
                        targetCalendar.Delete();
                        Log.Write(LogLevel.ERROR, "Cannot set calendar {0} as sync target", M2Kcalendar.sDisplayName);
                        return false;
                    }                
                }
                catch (COMException ex)
                {
                    // A collision leaves ERR_COLLISION_CALENDAR in errorNum even when a later pass
                    // returns true.
                    if (ex.ErrorCode == unchecked((int)0x80040604))
                    {
                        tryNum++;
                        Log.Write(LogLevel.INFO, "Fail when adding calendar {0}, due to same name", M2Kcalendar.sDisplayName);
                        errorNum = RDOUtilError.ERR_COLLISION_CALENDAR;
                    }
                    else
                    {
                        Log.Write(LogLevel.ERROR, "Fail when adding calendar {0}, (MAPICode:{1})", M2Kcalendar.sDisplayName, ex.ErrorCode);
                        errorNum = RDOUtilError.ERR_RDO_ERROR;
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Renames the folder to the calendar's Outlook name when its current base name differs,
        /// then tags it and saves. The base name ends two characters before the last hyphen; for
        /// example "Team - Personal" gives "Team", which is then compared with sDisplayName. A name
        /// with no hyphen is compared as a whole.
        /// </summary>
        private static bool copyDataFromGallaliaCalendar(GALLALIACalendar GALLALIACalendar, RDOFolder folder)
        {
            if (GALLALIACalendar == null)
            {
                Log.Write(LogLevel.ERROR, "Cannot copy data from NULL GALLALIACalendar");
                return false;
            }
            if (folder == null)
            {
                Log.Write(LogLevel.ERROR, "Cannot copy data into NULL");
                return false;
            }

            bool needRenameCalendar = false;
            if (string.IsNullOrWhiteSpace(folder.Name))
            {
                needRenameCalendar = true;
            }
            else
            {
                string OutlookCalendarName;
                if(folder.Name.LastIndexOf("-") >= 0)
                {
                    OutlookCalendarName = folder.Name.Substring(0, folder.Name.LastIndexOf("-")-1);
                }
                else
                {
                    OutlookCalendarName = folder.Name;
                }
                
                if (OutlookCalendarName != GALLALIACalendar.sDisplayName)
                {
                    needRenameCalendar = true;
                }
            }

            if (needRenameCalendar)
            {
                // 更换名称，解决如果需要登录窗口重复输入密码的问题
                int tryCount = 0;
                // Assigns candidate names with a rising index until the folder's Name reads back
                // equal to the candidate just set. For example, if name 0 does not stick, name 1
                // is tried next, and so on.
                do
                {
                    folder.Name = GALLALIACalendar.getNameInOutlook(tryCount);
                } while (folder.Name != GALLALIACalendar.getNameInOutlook(tryCount++));
            }
            // This tag is what removeAllGALLALIACalendar looks for when deleting folders.
            folder.Description = "mail2000";

            folder.Save();
            return true;
        }
        /// <summary>
        /// Both the session and the store must be set; loadProfileAndStore can leave a session
        /// loaded without a store.
        /// </summary>
        private static bool checkSession()
        {
            return _session != null && _store != null;
        }

        /// <summary>
        /// Copies times, text, organizer, recipients and reminder from one appointment to another
        /// without the recurrence pattern, then saves the target. For items that are not all-day,
        /// only Duration and StartInStartTimeZone are copied, not End.
        /// </summary>
        public static bool copyDataFromRDOItemToRDOItemWithoutRecur(RDOAppointmentItem source, RDOAppointmentItem target)
        {
            if (source == null || target == null)
            {
                return false;
            }

            // 基本信息
            target.StartTimeZone = source.StartTimeZone;
            target.EndTimeZone = source.EndTimeZone;
            target.AllDayEvent = source.AllDayEvent;
            if (source.AllDayEvent)
            {
                target.Start = source.Start;
                target.End = source.End;
                target.Duration = source.Duration;
            }
            else
            {
                target.Duration = source.Duration;
                target.StartInStartTimeZone = source.StartInStartTimeZone;
            }

            // 普通信息
            target.Subject = source.Subject;
            target.Location = source.Location;
            target.Body = source.Body;
            target.BodyFormat = source.BodyFormat;
            // The organizer property is filled from source.Organizer, not from the source's own
            // property of the same tag.
            target["http://schemas.microsoft.com/mapi/proptag/0x0042001F"] = source.Organizer;

            // 参会人信息
            if (source.Recipients != null && source.Recipients.Count != 0)
            {
                RDORecipients targetRecipients = target.Recipients;
                // Target recipients are cleared only when the source has some; a source without
                // recipients leaves the target's list unchanged.
                targetRecipients.Clear();
                foreach (RDORecipient attendee in source.Recipients)
                {
                    rdoMailRecipientType attendeeType = rdoMailRecipientType.olTo;
                    // Recipient types other than To and CC become To, and each recipient is
                    // re-added as SMTP with its name and address.
                    switch (attendee.Type)
                    {
                        case (int)rdoMailRecipientType.olTo:
                            attendeeType = rdoMailRecipientType.olTo;
                            break;
                        case (int)rdoMailRecipientType.olCC:
                            attendeeType = rdoMailRecipientType.olCC;
                            break;
                    }
                    targetRecipients.AddEx(attendee.Name, attendee.Address, "SMTP", attendeeType);
                }
            }
            // 提醒
            target.ReminderOverrideDefault = true;
            // Minutes are copied only when the copied reminder is set.
            target.ReminderSet = source.ReminderSet;
            if (target.ReminderSet)
            {
                target.ReminderMinutesBeforeStart = source.ReminderMinutesBeforeStart;
            }

            target.Save();
            return true;
        }
    }
}
