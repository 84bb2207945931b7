/*
 * Keeps a process-wide, in-memory list of calendar sync records, each carrying its event records,
 * and mirrors additions, removals and updates into the SQLite Calendar and Event tables reached
 * through StatusDatabase.conn. The list has to be filled first, by load from serialized files, by
 * loadCalendarStatusList from the database, or by setCalendarStatusList; until then lookups either
 * throw or fall into catch blocks that return null or false. Adding a calendar or event puts it in
 * memory and then inserts a row, and the insert writes the generated row id back onto the object.
 * Events point at their calendar through that id, so a calendar's row must exist before its events
 * are added. The database write helpers log SQLite errors instead of throwing them, while the list
 * readers let them propagate.
 */
using System;
using System.Data.SQLite;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data.Common;

namespace Utility
{
  [DataContract]
  public class CalendarSyncStatus
  {
    // store the information change period
    // do not change once has set
    public static string filepath;
    /// <summary>
    /// Null until load, loadCalendarStatusList or setCalendarStatusList assigns it; every lookup
    /// below reads this one shared list, not a copy.
    /// </summary>
    static List<CalendarStatus> CalendarStatusList;
    /// <summary>
    /// Cleared at the start of load and set again only when load finishes or falls back to an empty
    /// list; a load that throws leaves it false.
    /// </summary>
    static bool isValid = false; // indicate whether current idmap is valid

    #region bl functions
    /// <summary>
    /// A calendar is identified by ID and type together, so the same ID with two types gives two
    /// separate records.
    /// </summary>
    public static CalendarStatus getCalendarStatus(string sCalendarID, GALLALIACalendarType nType)
    {
      try
      {
        // If the list was never loaded, the NullReferenceException lands in the catch and the
        // caller gets null, the same as "not found".
        return CalendarStatusList.Find(x => x.sGALLALIACalendarID == sCalendarID && x.nType == nType);
      }
      catch
      {
        return null;
      }
    }
    /// <summary>
    /// Looks up by the database row id assigned in InsertCalendarToDb or read back from the
    /// Calendar table.
    /// </summary>
    public static CalendarStatus getCalendarStatusByCalendarId(int nCalendarStatusDbID)
    {
      try
      {
        return CalendarStatusList.Find(x => x.nCalendarStatusDbID == nCalendarStatusDbID);
      }
      catch
      {
        return null;
      }
    }
    public static List<Tuple<string, GALLALIACalendarType>> getAllCalendarIDTuple()
    {
      // Builds a fresh list of (ID, type) pairs, so removing calendars while walking the result
      // doesn't change the collection being enumerated.
      List<Tuple<string, GALLALIACalendarType>> cloneID = new List<Tuple<string, GALLALIACalendarType>>();
      // No catch here: an unloaded list throws to the caller.
      CalendarStatusList.ForEach(item =>
      {
        cloneID.Add(new Tuple<string, GALLALIACalendarType>(item.sGALLALIACalendarID, item.nType));
      });
      return cloneID;
    }
    // return event list of specific calendar
    public static List<EventStatus> getEventListOfCalendar(string sCalendarID, GALLALIACalendarType stType)
    {
      // Null when the calendar is unknown; otherwise the calendar's live event list, so changes a
      // caller makes to it show up in memory but are not written to the database.
      CalendarStatus calendar = getCalendarStatus(sCalendarID, stType);
      if (calendar == null)
      {
        return null;
      }
      // The list created here is stored on the calendar, so a later addEvent or lookup finds the
      // same list.
      if (calendar.stEventStatusList == null)
      {
        calendar.stEventStatusList = new List<EventStatus>();
      }
      return calendar.stEventStatusList;
    }
    public static CalendarStatus addCalendar(string entryID, string displayNameAtOutlook, GALLALIACalendar M2Kcalendar)
    {
      // Returns null after logging when the lookup fails with anything other than
      // ArgumentNullException, for example when the list was never loaded.
      CalendarStatus newcalendar = null;
      try
      {
        // A match on either the Outlook entry ID alone or on the calendar ID plus type counts as
        // the same calendar.
        newcalendar = CalendarStatusList.Find(x => x.sRDOEntryID == entryID || (x.sGALLALIACalendarID == M2Kcalendar.sID && x.nType == M2Kcalendar.Type));
      }
      catch (ArgumentNullException) { }
      catch (Exception e)
      {
        Log.Write(LogLevel.ERROR, "Exception: " + e.ToString());
        return null;
      }
      if (newcalendar != null)
      {
        // An existing record is returned unchanged; the display name, rights and times passed in
        // are not copied onto it.
        return newcalendar;   //return exists item
      }
      // add to memory
      newcalendar = new CalendarStatus();
      newcalendar.sRDOEntryID = entryID;
      newcalendar.sDisplayNameAtOutlook = displayNameAtOutlook;
      newcalendar.sGALLALIACalendarID = M2Kcalendar.sID;
      newcalendar.nType = M2Kcalendar.Type;
      newcalendar.nMetadata = M2Kcalendar.nMetadata;
      newcalendar.nRight = M2Kcalendar.Right;
      newcalendar.nLastModifyTime = M2Kcalendar.nModifyTime;
      // A newly added calendar always starts as not fully synced.
      newcalendar.bFullSynced = false;
      // The record goes into memory before the insert, and InsertCalendarToDb's bool result is not
      // checked here.
      CalendarStatusList.Add(newcalendar);
      // add to database; the insert sets nCalendarStatusDbID to the new row's id
      InsertCalendarToDb(newcalendar);
      // Gives the new calendar a non-null event list read from the Event table for its new row id;
      // this read has no catch, so a SQLite error here reaches the caller after the calendar is
      // already in memory and in the database.
      newcalendar.stEventStatusList = getEventStatusListFromDb(newcalendar.nCalendarStatusDbID);
      return newcalendar;
    }

    /// <summary>
    /// The calendar is taken from memory, and from the database only when memory has none, so the
    /// event joins the list that later lookups read. Returns null when no calendar matches the ID
    /// and type.
    /// </summary>
    public static EventStatus addEvent(string entryID, int eventID, string calendarID, GALLALIACalendarType type, int last_modify_time, int last_sync_time, List<int> ex_dates = null)
    {
      // The calendar in memory, read from the db only when memory has none.
      CalendarStatus calendar = getCalendarStatus(calendarID, type) ?? getCalendarStatusFromDb(calendarID, type);
      // A calendar found only through getCalendarStatusFromDb is a new object that is not in
      // CalendarStatusList, so the event added to it below can't be reached through
      // getCalendarStatus; it is still inserted into the database.
      if(calendar==null)
      {
        return null;
      }
      EventStatus eventstatus = null;
      if (calendar.stEventStatusList == null)
      {
        calendar.stEventStatusList = new List<EventStatus>();
      }
      try
      {
        // An event counts as a duplicate when its Outlook entry ID matches, or when its event ID
        // matches within this calendar's row id.
        eventstatus = calendar.stEventStatusList.Find(x => x.sRDOEntryID == entryID || (x.nGALLALIAEventID == eventID && x.nCalendarStatusDbID == calendar.nCalendarStatusDbID));
      }
      catch (Exception e)
      {
        Log.Write(LogLevel.ERROR, "Exception: " + e.ToString());
        return null;
      }
      if (eventstatus != null)
      {
        // A duplicate is returned unchanged; the times and excluded dates passed in are not
        // applied to it.
        return eventstatus;
      }
      eventstatus = new EventStatus();
      eventstatus.sRDOEntryID = entryID;
      eventstatus.nGALLALIAEventID = eventID;
      // Links the event to its calendar by the calendar's row id, which is why the calendar must
      // have been inserted first.
      eventstatus.nCalendarStatusDbID = calendar.nCalendarStatusDbID;
      eventstatus.nLastModifyTime = last_modify_time;
      eventstatus.nLastSyncTime = last_sync_time;

      // A null ex_dates becomes an empty list; a supplied list is stored by reference, so later
      // changes the caller makes to it also change this record.
      if (ex_dates == null)
      {
        eventstatus.ExDates = new List<int>();
      }else  {

        eventstatus.ExDates = ex_dates;
      }
      // Added to memory first, then inserted; the insert logs its own SQLite errors, so the event
      // is returned even if no row was written.
      calendar.stEventStatusList.Add(eventstatus);
      // The insert writes the new nEventStatusDbID back onto the record, and updateEventStatusToDb
      // and deleteEventStatusFromDb both match rows on that id.
      insertEventStatusToDb(eventstatus);
      return eventstatus;
    }

    /// <summary>
    /// bDeleteMapfile is accepted by every removeCalendar overload but is not read in any of their
    /// bodies.
    /// </summary>
    public static bool removeCalendar(CalendarStatus calendar, bool bDeleteMapfile = true)
    {
      try
      {
        // Removes every in-memory record with this Outlook entry ID, then deletes the Event and
        // Calendar rows for its row id in one transaction.
        CalendarStatusList.RemoveAll(x => x.sRDOEntryID == calendar.sRDOEntryID);
        deleteCalendarStatusFromDb(calendar.nCalendarStatusDbID);
        // True only means the memory step ran; deleteCalendarStatusFromDb logs and rolls back
        // SQLite failures without reporting them, and a null calendar throws into the catch and
        // gives false.
        return true;
      }
      catch
      {
        return false;
      }
    }
    public static bool removeCalendar(string calendarID, GALLALIACalendarType type, bool bDeleteMapfile = true)
    {
      try
      {
        // Matches on ID and type, then removes through the entry-ID overload, which looks the
        // calendar up again by sRDOEntryID.
        CalendarStatus calendar = CalendarStatusList.Find(x => x.sGALLALIACalendarID == calendarID && x.nType == type);
        if (calendar == null) return false;
        removeCalendar(calendar.sRDOEntryID, bDeleteMapfile);
        // Returns true whenever a match was found, whatever the inner removeCalendar call
        // returned.
        return true;
      }
      catch
      {
        return false;
      }
    }
    public static bool removeCalendar(Tuple<string, GALLALIACalendarType> tuple, bool bDeleteMapfile = true)
    {
      // Takes the pairs produced by getAllCalendarIDTuple; a null tuple throws, since there is no
      // catch here.
      return removeCalendar(tuple.Item1, tuple.Item2, bDeleteMapfile);
    }
    public static bool removeCalendar(string RDOentryID, bool bDeleteMapfile = true)
    {
      try
      {
        // When no calendar has this entry ID, Find returns null, the object overload throws inside
        // its own try, and the result is false.
        return removeCalendar(CalendarStatusList.Find(x => x.sRDOEntryID == RDOentryID), bDeleteMapfile);
      }
      catch
      {
        return false;
      }
    }
    public static bool removeEvent(EventStatus eventStatus)
    {
      // Finds the parent calendar through the event's calendar row id; when it is missing, only
      // the database row is deleted.
      CalendarStatus calendar = getCalendarStatusByCalendarId(eventStatus.nCalendarStatusDbID);
      if (calendar != null && calendar.stEventStatusList != null)
      {
        // Removes every in-memory event with the same Outlook entry ID, while the database delete
        // below matches on nEventStatusDbID only.
        calendar.stEventStatusList.RemoveAll(x => x.sRDOEntryID == eventStatus.sRDOEntryID);
      }
      deleteEventStatusFromDb(eventStatus);
      // Returns true whenever it doesn't throw; database errors are only logged inside
      // deleteEventStatusFromDb.
      return true;
    }
    public static string GALLALIACalendarIDToEntryID(string calendarID, GALLALIACalendarType type)
    {
      try
      {
        // Gives null both when no calendar matches and when the list was never loaded.
        return CalendarStatusList.Find(x => x.sGALLALIACalendarID == calendarID && x.nType == type)?.sRDOEntryID;
      }
      catch
      {
        return null;
      }
    }
    public static string GALLALIACalendarIDToEntryID(Tuple<string, GALLALIACalendarType> tuple)
    {
      return GALLALIACalendarIDToEntryID(tuple.Item1, tuple.Item2);
    }
    public static EventStatus getEventStatusByRdoID(string sRdoID, string sParentEntryID, GALLALIACalendarType stParentType)
    {
      try
      {
        // sParentEntryID is passed to getCalendarStatus, which compares it with
        // sGALLALIACalendarID; an unknown calendar or a null event list throws into the catch and
        // gives null.
        return getCalendarStatus(sParentEntryID, stParentType).stEventStatusList.Find(x => x.sRDOEntryID == sRdoID);
      }
      catch
      {
        return null;
      }
    }
    #endregion

    #region io functions
    public static void setFilepath(string path)
    {
      // Sets the default base path that load uses when it is called without a path.
      filepath = path;
    }

    public static void load(string path = null)
    {
      isValid = false;
      // An explicit non-empty path wins; otherwise the path from setFilepath is used, and neither
      // being set is an error.
      string mapFilepath = string.IsNullOrEmpty(path) ? filepath : path;
      // check file paths are valid
      if (string.IsNullOrEmpty(mapFilepath))
      {
        throw new Exception("Cannot get IDMap path");
      }

      // For a base path "C:\data\idmap" the calendar list is read from "C:\data\idmap_calendar".
      string calIDMapPath = mapFilepath + "_calendar";

      // check if file exists, if not, start with an empty list
      if (!File.Exists(calIDMapPath))
      {
        // No file means nothing has been saved yet, which counts as a valid empty state.
        CalendarStatusList = new List<CalendarStatus>();
        isValid = true;
        return;
      }
      string sSerializedCalendars = Util.readFromFile(calIDMapPath, false);

      bool isEmpty = string.IsNullOrEmpty(sSerializedCalendars);
      bool isAllNull = Util.isStringAllNull(sSerializedCalendars);
      // An empty file or one whose content Util.isStringAllNull flags is logged and also treated
      // as a valid empty state rather than an error.
      if (isEmpty || isAllNull)
      {
        Log.Write(LogLevel.WARN,
            "check of read IDMap_calendar from file {0} failed, isEmpty: {1}, isAllNull: {2}",
            calIDMapPath, isEmpty, isAllNull);
        CalendarStatusList = new List<CalendarStatus>();
        isValid = true;
        return;
      }
      Log.Write(LogLevel.DEBUG, "Deserialize IDMap_calendar from file " + calIDMapPath);
      CalendarStatusList = Util.Deserialize<List<CalendarStatus>>(sSerializedCalendars);
      if (CalendarStatusList == null)
      {
        // A deserialization failure throws with isValid still false and CalendarStatusList left
        // null.
        throw new Exception("Deserialize IDMap_calendar failed.");
      }
      foreach (CalendarStatus item in CalendarStatusList)
      {
        // File.Exists returns false for a null or missing mapping path, so such a calendar simply
        // gets no events.
        if (!File.Exists(item.sMappingFile))
        {
          item.stEventStatusList = new List<EventStatus>();
          continue;
        }
        string sSerializedCalendar = Util.readFromFile(item.sMappingFile, false);
        isEmpty = string.IsNullOrEmpty(sSerializedCalendar);
        isAllNull = Util.isStringAllNull(sSerializedCalendar);
        if (isEmpty || isAllNull)
        {
          Log.Write(LogLevel.WARN,
              "check of read IDMap_event from file {0} failed, isEmpty: {1}, isAllNull: {2}",
              item.sMappingFile, isEmpty, isAllNull);
          // An empty or all-null event file discards every calendar loaded so far, not just this
          // one, and ends the load as valid with an empty list.
          CalendarStatusList = new List<CalendarStatus>();
          isValid = true;
          return;
        }
        Log.Write(LogLevel.DEBUG, "Deserialize IDMap_event from file " + item.sMappingFile);
        item.stEventStatusList = Util.Deserialize<List<EventStatus>>(sSerializedCalendar);
        if (item.stEventStatusList == null)
        {
          // Throwing here leaves CalendarStatusList holding the calendars, with only those before
          // this one having events, and isValid false.
          throw new Exception("Deserialize IDMap_event failed, file: " + item.sMappingFile);
        }
      }
      isValid = true;
    }

    public static void loadCalendarStatusList()
    {
      CalendarStatusList = new List<CalendarStatus>();
      // Errors from the query are not caught here and propagate to the caller; this method does
      // not change isValid.
      CalendarStatusList = getCalendarStatusListFromDb();
      if (CalendarStatusList == null)
      {
        Log.Write(LogLevel.WARN, "get calendar status list failed");
        CalendarStatusList = new List<CalendarStatus>();
      }

      foreach (CalendarStatus item in CalendarStatusList)
      {
        // Each calendar's events come from a separate query keyed by its row id, and a failure
        // partway leaves the list only partly filled.
        item.stEventStatusList = getEventStatusListFromDb(item.nCalendarStatusDbID);
        if (item.stEventStatusList == null)
        {
          throw new Exception("get calendar event failed : " + item.nCalendarStatusDbID.ToString());
        }
      }
    }

    public static List<CalendarStatus> getCalendarStatusList()
    {
      // Returns the live list, so changes a caller makes to it change what every lookup here sees.
      return CalendarStatusList;
    }

    public static void setCalendarStatusList(List<CalendarStatus> calendarStatusList)
    {
      // Replaces the shared list by reference without loading events or changing isValid.
      CalendarStatusList = calendarStatusList;
    }


    public static bool getIsValid()
    {
      return isValid;
    }
    public static void setIsValid(bool isValidVal)
    {
      // Lets callers set the validity flag directly, independent of load.
      isValid= isValidVal;
    }
    #endregion

    #region StatusDatabase

    // get specific event
    public static EventStatus getEventStatusFromDb(int nGALLALIAEventID, string sCalendarID, GALLALIACalendarType stType)
    {
      try
      {
        // The calendar row is read first to get its row id; when it is missing, the parameter line
        // below throws and the catch logs it and returns null.
        CalendarStatus calendar = getCalendarStatusFromDb(sCalendarID, stType);
        using (var cmd = StatusDatabase.conn.CreateCommand())
        {
          cmd.CommandText = @"
                        SELECT 
                            nEventStatusDbID, 
                            ExDates, 
                            nLastModifyTime, 
                            nLastSyncTime, 
                            nGALLALIAEventID, 
                            sRDOEntryID, 
                            nCalendarStatusDbID
                        FROM Event
                        WHERE nCalendarStatusDbID = @calendarID AND nGALLALIAEventID = @nGALLALIAEventID;
                    ";

          cmd.Parameters.AddWithValue("@calendarID", calendar.nCalendarStatusDbID);
          cmd.Parameters.AddWithValue("@nGALLALIAEventID", nGALLALIAEventID);

          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            // Only the first matching row is read, even if several events share this event ID
            // within the calendar.
            if (reader.Read())
            {
              // A NULL ExDates column gives null here, which parseExDatesToList turns into an
              // empty list.
              var exDates = reader["ExDates"] as string;

              EventStatus eventStatus = new EventStatus
              {
                nEventStatusDbID = Convert.ToInt32(reader["nEventStatusDbID"]),
                ExDates = parseExDatesToList(exDates),
                nLastModifyTime = Convert.ToInt32(reader["nLastModifyTime"]),
                nLastSyncTime = Convert.ToInt32(reader["nLastSyncTime"]),
                nGALLALIAEventID = Convert.ToInt32(reader["nGALLALIAEventID"]),
                sRDOEntryID = reader["sRDOEntryID"] as string,
                nCalendarStatusDbID = Convert.ToInt32(reader["nCalendarStatusDbID"])
              };
              return eventStatus;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Write(LogLevel.ERROR, "GetEventStatusFromDb failed: {0}", ex.ToString());
      }
      return null;
    }
    // get specific calendar
    public static CalendarStatus getCalendarStatusFromDb(string sGALLALIACalendarID, GALLALIACalendarType nType)
    {
      // Only SQLiteException is caught; other errors, such as a NULL numeric column failing
      // Convert.ToInt32, reach the caller.
      try
      {
        using (var cmd = StatusDatabase.conn.CreateCommand())
        {
          cmd.CommandText = @"
                        SELECT 
                            nCalendarStatusDbID,
                            sGALLALIACalendarID,
                            bFullSynced,
                            nLastModifyTime,
                            nMetadata,
                            nRight,
                            nType,
                            sDisplayNameAtOutlook,
                            sRDOEntryID
                        FROM Calendar
                        WHERE sGALLALIACalendarID = @sGALLALIACalendarID AND nType = @nType;
                    ";
          cmd.Parameters.AddWithValue("@sGALLALIACalendarID", sGALLALIACalendarID);
          // The type is bound as its integer value to compare against the integer stored in the
          // nType column.
          cmd.Parameters.AddWithValue("@nType", (int)nType);

          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              // Returns a new object on each call, without an event list, and separate from any
              // record in CalendarStatusList.
              CalendarStatus calendar = new CalendarStatus
              {
                nCalendarStatusDbID = Convert.ToInt32(reader["nCalendarStatusDbID"]),
                sGALLALIACalendarID = reader["sGALLALIACalendarID"] as string,
                bFullSynced = Convert.ToBoolean(reader["bFullSynced"]),
                nLastModifyTime = Convert.ToInt32(reader["nLastModifyTime"]),
                nMetadata = Convert.ToInt32(reader["nMetadata"]),
                nRight = (GALLALIACalendarRight)Convert.ToInt32(reader["nRight"]),
                nType = (GALLALIACalendarType)Convert.ToInt32(reader["nType"]),
                sDisplayNameAtOutlook = reader["sDisplayNameAtOutlook"] as string,
                sRDOEntryID = reader["sRDOEntryID"] as string
              };
              return calendar;
            }
          }
        }
      }
      catch (SQLiteException e)
      {
        Log.Write(LogLevel.ERROR, "getCalendarStatus failed: {0}", e.ToString());
      }
      return null;
    }
    // return all calendar
    public static List<CalendarStatus> getCalendarStatusListFromDb()
    {
      List<CalendarStatus> calendarsStatus = new List<CalendarStatus>();

      // No catch here: SQLite errors, and GetString on a NULL text column, propagate to the
      // caller.
      using (var cmd = StatusDatabase.conn.CreateCommand())
      {
        cmd.CommandText = @"
                    SELECT * FROM Calendar;
                ";
        using (var reader = cmd.ExecuteReader())
        {
          // Column positions are resolved once before the loop instead of by name for every row.
          var colIdxID = reader.GetOrdinal("nCalendarStatusDbID");
          var colIdxRdoID = reader.GetOrdinal("sRDOEntryID");
          var colIdxSM2KCalendarID = reader.GetOrdinal("sGALLALIACalendarID");
          var colIdxMetadata = reader.GetOrdinal("nMetadata");
          var colIdxType = reader.GetOrdinal("nType");
          var colIdxRight = reader.GetOrdinal("nRight");
          var colIdxLastModifyTime = reader.GetOrdinal("nLastModifyTime");
          var colIdxDisplayName = reader.GetOrdinal("sDisplayNameAtOutlook");
          var colIdxFullSynced = reader.GetOrdinal("bFullSynced");

          while (reader.Read())
          {
            CalendarStatus calendarStatus = new CalendarStatus();

            calendarStatus.nCalendarStatusDbID = reader.GetInt32(colIdxID);
            calendarStatus.sRDOEntryID = reader.GetString(colIdxRdoID);
            calendarStatus.sGALLALIACalendarID = reader.GetString(colIdxSM2KCalendarID);
            calendarStatus.nMetadata = reader.GetInt32(colIdxMetadata);
            calendarStatus.nType = (GALLALIACalendarType)reader.GetInt32(colIdxType);
            calendarStatus.nRight = (GALLALIACalendarRight)reader.GetInt32(colIdxRight);
            calendarStatus.nLastModifyTime = reader.GetInt32(colIdxLastModifyTime);
            calendarStatus.sDisplayNameAtOutlook = reader.GetString(colIdxDisplayName);
            calendarStatus.bFullSynced = reader.GetBoolean(colIdxFullSynced);

            // Calendars built here carry no event list; loadCalendarStatusList fills those in
            // afterwards.
            calendarsStatus.Add(calendarStatus);
          }
        }
      }
      return calendarsStatus;
    }

    //insert calendar to database
    public static bool InsertCalendarToDb(CalendarStatus calStatus)
    {
      // A null record is rejected with false before touching the database.
      if (calStatus == null) return false;
      try
      {
        using (var cmd = StatusDatabase.conn.CreateCommand())
        {
          cmd.CommandText = @"
                        INSERT INTO Calendar (
                            sGALLALIACalendarID,
                            bFullSynced,
                            nLastModifyTime,
                            nMetadata,
                            nRight,
                            nType,
                            sDisplayNameAtOutlook,
                            sRDOEntryID
                        ) VALUES (
                            @sGALLALIACalendarID,
                            @bFullSynced,
                            @nLastModifyTime,
                            @nMetadata,
                            @nRight,
                            @nType,
                            @sDisplayNameAtOutlook,
                            @sRDOEntryID
                        );
                    ";
          cmd.Parameters.AddWithValue("@sGALLALIACalendarID", calStatus.sGALLALIACalendarID);
          // Stored as 1 or 0, which the readers convert back to a bool.
          cmd.Parameters.AddWithValue("@bFullSynced", calStatus.bFullSynced ? 1 : 0);
          cmd.Parameters.AddWithValue("@nLastModifyTime", calStatus.nLastModifyTime);
          cmd.Parameters.AddWithValue("@nMetadata", calStatus.nMetadata);
          cmd.Parameters.AddWithValue("@nRight", calStatus.nRight);
          cmd.Parameters.AddWithValue("@nType", calStatus.nType);
          cmd.Parameters.AddWithValue("@sDisplayNameAtOutlook", calStatus.sDisplayNameAtOutlook);
          cmd.Parameters.AddWithValue("@sRDOEntryID", calStatus.sRDOEntryID);
          cmd.ExecuteNonQuery();
          // Read straight after this insert so the connection's last row id belongs to it;
          // addCalendar and addEvent depend on this id being set.
          calStatus.nCalendarStatusDbID = (int)StatusDatabase.conn.LastInsertRowId;
          Log.Write(LogLevel.DEBUG, "insert calendar success, RDO Id : {0}", calStatus.sRDOEntryID);
        }
      }
      catch (SQLiteException e)
      {
        Log.Write(LogLevel.ERROR, "Insert {0} into database failed : {1}", calStatus.sGALLALIACalendarID, e.ToString());
        return false;
      }
      return true;
    }

    // delete calendar from database
    public static void deleteCalendarStatusFromDb(int calendarID)
    {
        SQLiteTransaction tr = null;
      try
      {
            // Both deletes run in one transaction so a calendar's events and its own row go
            // together or not at all.
            tr = StatusDatabase.conn.BeginTransaction();

            using (var cmd = StatusDatabase.conn.CreateCommand())
            {
                cmd.Transaction = tr;
                // Event rows are deleted before the Calendar row they refer to.
                cmd.CommandText = "DELETE FROM Event " +
                            "WHERE nCalendarStatusDbID = @nCalendarStatusDbID;";
                cmd.Parameters.AddWithValue("@nCalendarStatusDbID", calendarID);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = StatusDatabase.conn.CreateCommand())
            {
                cmd.Transaction = tr;
                cmd.CommandText = "DELETE FROM Calendar " +
                            "WHERE nCalendarStatusDbID = @nCalendarStatusDbID;";
                cmd.Parameters.AddWithValue("@nCalendarStatusDbID", calendarID);
                cmd.ExecuteNonQuery();
            }

            tr.Commit();
            Log.Write(LogLevel.DEBUG, "delete calendar from database success, cal : {0}", calendarID);

      }
      catch (SQLiteException e)
      {
        // Rollback only runs for SQLite errors, and is skipped when BeginTransaction itself failed
        // and tr is still null.
        tr?.Rollback();
        Log.Write(LogLevel.ERROR, "delete calendar from database failed : {0}", e.ToString());
      }
    }

    // update existed calendar only. If not existed, use add method instead.
    public static void updateCalendarStatusToDb(int nCalendarStatusDbID, Dictionary<string, object> fields)
    {
      try
      {
        // A null or empty field map is a no-op.
        if (fields == null || fields.Count == 0)
        {
          return; // nothing to update
        }

        // Field names are joined into the SQL text as column and parameter names, so only letters,
        // digits and underscores are accepted; any other name aborts the whole update.
        if (fields.Keys.Any(key => string.IsNullOrEmpty(key) || !key.All(ch => char.IsLetterOrDigit(ch) || ch == '_')))
        {
          Log.Write(LogLevel.ERROR, "update Calendar to database failed : invalid field name");
          return;
        }

        // For fields {"bFullSynced": 1, "nLastModifyTime": 5} this gives "bFullSynced =
        // @bFullSynced, nLastModifyTime = @nLastModifyTime".
        string setClause = string.Join(", ", fields.Keys.Select(key => key + " = @" + key));
        string updateQuery = "UPDATE Calendar SET " + setClause + " WHERE nCalendarStatusDbID = @nCalendarStatusDbID ;";

        using (var cmd = StatusDatabase.conn.CreateCommand())
        {
          cmd.CommandText = updateQuery;
          cmd.Parameters.AddWithValue("@nCalendarStatusDbID", nCalendarStatusDbID);
          foreach (var item in fields)
          {
            // A null value is bound as DBNull so the column is set to NULL.
            cmd.Parameters.AddWithValue("@" + item.Key, item.Value ?? DBNull.Value);
          }

          // Only the database row changes; the matching in-memory CalendarStatus is not updated
          // here.
          cmd.ExecuteNonQuery();
        }
        Log.Write(LogLevel.DEBUG, "update Calendar to database, calendar name : {0}", nCalendarStatusDbID);

      }
      catch (SQLiteException e)
      {
        Log.Write(LogLevel.ERROR, "update Calendar to database failed : {0}", e.ToString());
      }
    }
    // return event list of specific calendar
    public static List<EventStatus> getEventStatusListFromDb(int nCalendarStatusDbID)
    {
      // Gives an empty list when the calendar has no events; there is no catch, so SQLite errors
      // propagate.
      List<EventStatus> eventsStatus = new List<EventStatus>();

      using (var cmd = StatusDatabase.conn.CreateCommand())
      {
        cmd.CommandText = @"
                    SELECT * FROM Event where nCalendarStatusDbID = @nCalendarStatusDbID;
                ";
        cmd.Parameters.AddWithValue("@nCalendarStatusDbID", nCalendarStatusDbID);

        using (var reader = cmd.ExecuteReader())
        {
          var colIdxID = reader.GetOrdinal("nEventStatusDbID");
          var colIdxRdoID = reader.GetOrdinal("sRDOEntryID");
          var colIdxSM2KEventID = reader.GetOrdinal("nGALLALIAEventID");
          var colIdxLastModifyTime = reader.GetOrdinal("nLastModifyTime");
          var colIdxLastSyncTime = reader.GetOrdinal("nLastSyncTime");
          var colIdxExDates = reader.GetOrdinal("ExDates");
          var colIdxCalendarStatusDbID = reader.GetOrdinal("nCalendarStatusDbID");

          while (reader.Read())
          {
            EventStatus eventStatus = new EventStatus();

            eventStatus.nEventStatusDbID = reader.GetInt32(colIdxID);
            eventStatus.sRDOEntryID = reader.GetString(colIdxRdoID);
            eventStatus.nGALLALIAEventID = reader.GetInt32(colIdxSM2KEventID);
            eventStatus.nLastModifyTime = reader.GetInt32(colIdxLastModifyTime);
            eventStatus.nLastSyncTime = reader.GetInt32(colIdxLastSyncTime);
            // GetString throws on a NULL ExDates; rows written by insertEventStatusToDb always
            // hold a string, possibly empty.
            string exDates = reader.GetString(colIdxExDates);
            eventStatus.ExDates = parseExDatesToList(exDates);

            eventStatus.nCalendarStatusDbID = reader.GetInt32(colIdxCalendarStatusDbID);

            eventsStatus.Add(eventStatus);
          }
        }
      }

      return eventsStatus;
    }
    private static List<int> parseExDatesToList(string sExDates) 
    {
      // The stored format is comma-separated integers, as written by insertEventStatusToDb.
      List<int> exDatesList = new List<int>();
      if (string.IsNullOrWhiteSpace(sExDates))
      {
        return exDatesList; // 如果输入为空，返回一个空列表
      }
      // For "3,x, 7" the parts are "3", "x" and " 7"; "x" is skipped and int.TryParse accepts the
      // surrounding space, giving [3, 7].
      string[] exDates = sExDates.Split(',');
      foreach (string exDate in exDates)
      {
        if (int.TryParse(exDate, out int exDateInt))
        {
          exDatesList.Add(exDateInt);
        }
      }
      return exDatesList;
    }

    // update existed event only. If not existed, use add method instead.
    public static void updateEventStatusToDb(EventStatus eventStatus)
    {
      // A null record is ignored.
      if (eventStatus == null) return;
      try
      {
        using var cmd = StatusDatabase.conn.CreateCommand();
        // Only the two time columns change; ExDates and the ID columns keep their inserted values,
        // and a row id that matches nothing updates no row without any error.
        cmd.CommandText = @"
                    UPDATE Event SET
                        nLastModifyTime = @nLastModifyTime,
                        nLastSyncTime = @nLastSyncTime
                    WHERE nEventStatusDbID = @nEventStatusDbID;
                ";
        cmd.Parameters.AddWithValue("@nLastModifyTime", eventStatus.nLastModifyTime);
        cmd.Parameters.AddWithValue("@nLastSyncTime", eventStatus.nLastSyncTime);
        cmd.Parameters.AddWithValue("@nEventStatusDbID", eventStatus.nEventStatusDbID);
        cmd.ExecuteNonQuery();
        Log.Write(LogLevel.DEBUG, "update event status success, event id : {0}, RDO id : {1}", eventStatus.nGALLALIAEventID, eventStatus.sRDOEntryID);
      }
      catch (SQLiteException e)
      {
        Log.Write(LogLevel.ERROR, "update event syn error: {0}", e.ToString());
      }
    }
    // delete event from database which should get status from event first
    public static void deleteEventStatusFromDb(EventStatus eventStatus)
    {
      // A null record is ignored.
      if (eventStatus == null) return;
      try
      {
        using (var cmd = StatusDatabase.conn.CreateCommand())
        {
          // Matches on the row id alone, so the record must carry the nEventStatusDbID set at
          // insert or read from the table.
          cmd.CommandText = @"
                        DELETE FROM Event WHERE nEventStatusDbID = @nEventStatusDbID;
                    ";
          cmd.Parameters.AddWithValue("@nEventStatusDbID", eventStatus.nEventStatusDbID);
          cmd.ExecuteNonQuery();
        }
        Log.Write(LogLevel.DEBUG, "Delete event status success, GALLALIA event id : {0}, RDO id : {1}", eventStatus.nGALLALIAEventID, eventStatus.sRDOEntryID);
      }
      catch (SQLiteException e)
      {
        Log.Write(LogLevel.ERROR, "Error deleting event from database: {0}", e.ToString());
      }
    }
    // insert all event to database. 
    public static void insertEventStatusToDb(EventStatus eventStatus)
    {
      if (eventStatus == null) return;
      try
      {
        using var cmd = StatusDatabase.conn.CreateCommand();
        cmd.CommandText = @"
                    INSERT INTO Event (
                        ExDates,
                        nLastModifyTime,
                        nLastSyncTime,
                        nGALLALIAEventID,
                        sRDOEntryID,
                        nCalendarStatusDbID
                    ) VALUES (
                        @ExDates,
                        @nLastModifyTime,
                        @nLastSyncTime,
                        @nGALLALIAEventID,
                        @sRDOEntryID,
                        @nCalendarStatusDbID
                    );
                ";
        // format ExDates to "1,2,3,4"
        string exDates = "";
        // Null and empty lists are both stored as "", which parseExDatesToList reads back as an
        // empty list; [3, 7] is stored as "3,7".
        if (eventStatus.ExDates != null && eventStatus.ExDates.Count > 0)
        {
          exDates = string.Join(",", eventStatus.ExDates);
        }
        cmd.Parameters.AddWithValue("@ExDates", exDates);
        cmd.Parameters.AddWithValue("@nLastModifyTime", eventStatus.nLastModifyTime);
        cmd.Parameters.AddWithValue("@nLastSyncTime", eventStatus.nLastSyncTime);
        cmd.Parameters.AddWithValue("@nGALLALIAEventID", eventStatus.nGALLALIAEventID);
        cmd.Parameters.AddWithValue("@sRDOEntryID", eventStatus.sRDOEntryID);
        cmd.Parameters.AddWithValue("@nCalendarStatusDbID", eventStatus.nCalendarStatusDbID);
        cmd.ExecuteNonQuery();
        // The new row id is written back onto the record so later updates and deletes can find the
        // row.
        eventStatus.nEventStatusDbID = (int)StatusDatabase.conn.LastInsertRowId;
        Log.Write(LogLevel.DEBUG, "add event status success, GALLALIA event id : {0}, RDO id : {1}", eventStatus.nGALLALIAEventID, eventStatus.sRDOEntryID);
      }
      catch (SQLiteException e)
      {
        Log.Write(LogLevel.ERROR, "add event status to database error : {0}", e.ToString());
      }

    }
    #endregion
  }
}
