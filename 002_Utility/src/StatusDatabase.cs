/*
 * Opens one SQLite database over a static connection shared by all methods and creates its schema:
 * Calendar and Event tables for calendar sync state, and adb and Entry tables for contacts.
 * CreateDatabase opens the connection first, then creates the calendar, event and contact tables
 * in that order, and returns false if any step fails. Every statement uses IF NOT EXISTS, so
 * running it against an existing file keeps the stored rows. closeDbConnection releases the
 * connection and clears the static field.
 */
using System;
using System.Data.SQLite;

namespace Utility
{
    public class StatusDatabase
    {
        public static string connectionString = null;
        public static SQLiteConnection conn = null;
        public static int sqLiteVersion = 3;

        public static Boolean CreateDatabase(String path)
        {
            if (path == null) return false;

            if (!initDbConnection(path))
                return false;

            try {
                CreateCalendarTable();
                CreateEventTable();
                CreateContactTable();
            } catch (Exception e) {
                Log.Write(LogLevel.ERROR, "Create database err : {0}", e.ToString());
                // A table failure leaves the connection opened by initDbConnection still open.
                return false;
            }
            
            return true;
        }

        static void CreateContactTable()
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS adb (
                    adb_id TEXT PRIMARY KEY UNIQUE,
                    adb_name TEXT,
                    RootGallaliaId TEXT,
                    RootRdoId TEXT
                );
            ";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                // Each Entry row links a GALLALIA id and an RDO id for one directory or contact,
                // with a parent and an etag kept for each side.
                cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS Entry (
                    entry_id INTEGER PRIMARY KEY AUTOINCREMENT,
                    adb_id TEXT,
                    gallalia_id TEXT,
                    rdo_id TEXT,
                    type TEXT,             -- 'directory' or 'contact'                 
                    gallalia_parent TEXT,
                    gallalia_etag TEXT,
                    rdo_parent TEXT,
                    rdo_etag TEXT,
                    FOREIGN KEY (adb_id) REFERENCES adb(adb_id) ON DELETE CASCADE
                );
            ";
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                // Both index statements run from one command text; the second covers lookups by
                // adb and GALLALIA id together.
                cmd.CommandText = @"
                    CREATE INDEX IF NOT EXISTS idx_entry_adb_id ON Entry(adb_id);
                    CREATE INDEX IF NOT EXISTS idx_entry_gallalia_adb_id ON Entry(adb_id, gallalia_id);
                ";
                cmd.ExecuteNonQuery();
            }

        }

        static void CreateCalendarTable()
        {
            using (var cmd = conn.CreateCommand())
            {
                // sRDOEntryID is UNIQUE, so a second row for the same RDO entry is rejected as a
                // constraint error.
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS Calendar (
                        nCalendarStatusDbID INTEGER PRIMARY KEY AUTOINCREMENT,
                        sGALLALIACalendarID TEXT,
                        bFullSynced BOOLEAN,
                        nLastModifyTime INTEGER,
                        nMetadata INTEGER,
                        nRight INTEGER,
                        nType INTEGER,
                        sDisplayNameAtOutlook TEXT,
                        sRDOEntryID TEXT UNIQUE
                    );
                ";
                cmd.ExecuteNonQuery();
            }
        }

        static void CreateEventTable()
        {
            try {
                using (var cmd = conn.CreateCommand())
                {
                    // ExDates is a TEXT column, so the List<int> of EventStatus has to be stored
                    // as text. Deleting a Calendar row removes its events through the cascade.
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Event (
                            nEventStatusDbID INTEGER PRIMARY KEY AUTOINCREMENT,
                            ExDates TEXT,
                            nLastModifyTime INTEGER,
                            nLastSyncTime INTEGER,
                            nGALLALIAEventID INTEGER,
                            sRDOEntryID TEXT UNIQUE,
                            nCalendarStatusDbID INTEGER,
                            FOREIGN KEY (nCalendarStatusDbID) REFERENCES Calendar(nCalendarStatusDbID) ON DELETE CASCADE
                        );
                    ";
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        CREATE INDEX IF NOT EXISTS idx_event_nCalendarStatusDbID ON Event(nCalendarStatusDbID);
                        CREATE INDEX IF NOT EXISTS idx_event_cal_gallalia_Id ON Event(nCalendarStatusDbID, nGALLALIAEventID);
                    ";
                    cmd.ExecuteNonQuery();
                }
            } catch (SQLiteException e) {
                Log.Write(LogLevel.ERROR, "Create event table failed : {0}", e.ToString());
                // Rethrown so that CreateDatabase logs the error again and returns false.
                throw;
            }
        }

        public static Boolean initDbConnection(String path)
        {
            try
            {
                // Version=3 comes from sqLiteVersion; opening a path with no file creates a new
                // database there.
                connectionString = string.Format("Data Source={0};Version={1};", path, sqLiteVersion);
                conn = new SQLiteConnection(connectionString);
                conn.Open();

                using (var cmd = new SQLiteCommand("PRAGMA foreign_keys = ON;", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Open database failed : {0}", e.ToString());
                return false;
            }
            Log.Write(LogLevel.DEBUG, "Connect database successed");
            return true;
        }

        public static Boolean closeDbConnection()
        {
            // Returns true even when there was nothing to close; a connection that is not open
            // stays assigned.
            if (conn != null && conn.State == System.Data.ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
                conn = null;
                Log.Write(LogLevel.DEBUG, "Close database successed");
            }
            return true;
        }
    }
}
