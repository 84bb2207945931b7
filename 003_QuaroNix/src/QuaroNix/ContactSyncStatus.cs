/*
 * Tracks, per address book, how each gallalia-side id pairs with an rdo-side id. The pairs are
 * held in memory in adbList and mirrored into the SQLite tables adb and Entry through the shared
 * StatusDatabase.conn. The in-memory list is filled by load, from JSON files (an index of book ids
 * plus one file per book), or by loadContactSyncFromDb, from the two tables. Each loader replaces
 * adbList outright, so one of them must run before lookups return anything. Write methods change
 * the in-memory objects first and then issue SQL, and database errors are logged rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Data;
using System.Data.SQLite;
using Utility;

namespace QuaroNix
{
    public class ContactSyncStatus
    {
        /// <summary>
        /// Base path of the JSON index file; getPath adds a per-book suffix to it.
        /// </summary>
        private string file;
        /// <summary>
        /// Books currently held in memory. load and loadContactSyncFromDb each assign a new list
        /// here, so a list taken from AdbList before those calls keeps pointing at the old one.
        /// </summary>
        private List<AddressBookStatus> adbList;
        /// <summary>
        /// Book ids read from the index file; only load fills it.
        /// </summary>
        private List<string> idList;

        /// <summary>
        /// Returns the live list, not a copy, so a caller's changes show up in this object's
        /// lookups.
        /// </summary>
        public List<AddressBookStatus> AdbList
        {
            get { return this.adbList; }
        }


        /// <summary>
        /// Does no I/O; both lists stay empty until a loader runs.
        /// </summary>
        public ContactSyncStatus(string file)
        {
            this.file = file;
            this.adbList = new List<AddressBookStatus>();
            this.idList = new List<string>();
        }

        /// <summary>
        /// Builds the per-book file path as file, an underscore, then the id, with an empty id
        /// falling back to the account email from Settings. For file "status" and id "b1" the
        /// result is "status_b1"; a null id is not equal to "" and formats as nothing, giving
        /// "status_".
        /// </summary>
        public string getPath(string adbId)
        {
            string user = (adbId == "") ? Settings.account.sEmail : adbId;
            return string.Format("{0}_{1}", file, user);
        }

        /// <summary>
        /// Rebuilds adbList from disk: the index file gives the id list, then each id's file from
        /// getPath gives one AddressBookStatus. Returns false if the index cannot be deserialized
        /// (adbList stays empty) or if any book file fails to parse; a failing book is skipped and
        /// the rest still load. A null index result counts as no books and returns true.
        /// </summary>
        public bool load()
        {
            bool ret = true;
            this.adbList = new List<AddressBookStatus>();

            string json = Util.readFromFile(this.file, false);
            try
            {
                this.idList = Util.Deserialize<List<string>>(json);
            }
            catch (System.Exception e)
            {
                Log.Write(LogLevel.ERROR, "Load sync status list failed: {0}", e.ToString());
                return false;
            }

            if (this.idList == null)
            {
                this.idList = new List<string>();
                return true;
            }

            foreach (string adbId in this.idList)
            {
                // Drops any book already added under the same id, so a repeated id in the index
                // keeps only the later file. For ids [a, b, a] the list ends as [b, a], and a is
                // gone altogether if its second read gives nothing.
                adbList.RemoveAll(x => x.adbId == adbId);

                string adb_status = Util.readFromFile(getPath(adbId), false);
                // A null read leaves the book out without counting as a failure.
                if (adb_status != null)
                {
                    try
                    {
                        this.adbList.Add(Util.Deserialize<AddressBookStatus>(adb_status));
                    }
                    catch (System.Exception e)
                    {
                        Log.Write(LogLevel.ERROR, "Load sync status failed: {0}", e.ToString());
                        ret = false;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Inserts a new book or resets a known one. A new book gets a root pair, is added to
        /// memory and gets an adb row, with null name and ids stored as empty strings. A known book
        /// has its name and root ids overwritten and its entry list cleared. In one transaction its
        /// adb row is updated and all its Entry rows deleted, so memory and tables both keep only
        /// the root.
        /// </summary>
        public void setAddressBookToDb(string adbId, string adbName, string rootGallaliaId, string rootRdoId)
        {
            var adb = adbList.Find(x => x.adbId == adbId);

            // 如果不存在，插入新记录
            if (adb == null)
            {
                // The in-memory object keeps the given values, nulls included; only the SQL
                // parameters turn nulls into empty strings.
                adb = new AddressBookStatus()
                {
                    adbId = adbId,
                    adbName = adbName,
                    root = new EntryStatus(rootGallaliaId, rootRdoId)
                };
                adbList.Add(adb);
                // An insert failure is logged only; the book stays in adbList either way.
                try
                {
                    using (var cmd = StatusDatabase.conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                            INSERT INTO adb (
                                adb_id,
                                adb_name,
                                RootGallaliaId,
                                RootRdoId
                            ) VALUES (
                                @adb_id,
                                @adb_name,
                                @RootGallaliaId,
                                @RootRdoId
                            )
                        ";
                        cmd.Parameters.AddWithValue("@adb_id", adbId);
                        cmd.Parameters.AddWithValue("@adb_name", adbName ?? string.Empty);
                        cmd.Parameters.AddWithValue("@RootGallaliaId", rootGallaliaId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@RootRdoId", rootRdoId ?? string.Empty);

                        cmd.ExecuteNonQuery();
                        Log.Write(LogLevel.INFO, "insert address book {0} success", adbId);
                    }
                }
                catch (SQLiteException e)
                {
                    Log.Write(LogLevel.ERROR, "Insert address book {0} failed : {1}", adbId, e.ToString());
                }
            }
            else
            {
                // update
                if (adb.root == null) adb.root = new EntryStatus();
                // Fills in any missing root parts so the id assignments below cannot hit a null
                // StatusData.
                if (adb.root.gallalia == null) adb.root.gallalia = new StatusData();
                if (adb.root.rdo == null) adb.root.rdo = new StatusData();

                adb.adbName = adbName;
                adb.root.gallalia.id = rootGallaliaId;
                adb.root.rdo.id = rootRdoId;
                // The ?. skips a null entry list. This clear happens in memory before the
                // transaction and is not undone if the transaction rolls back.
                adb.entryList?.Clear();
      
                
                SQLiteTransaction transaction = null;
                try
                {
                    // Both statements share this transaction, so the row update and the entry
                    // delete commit together or not at all.
                    transaction = StatusDatabase.conn.BeginTransaction();
                    using (var cmd = StatusDatabase.conn.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = @"
                            UPDATE adb SET
                                adb_name   = @adb_name,
                                RootGallaliaId  = @RootGallaliaId,
                                RootRdoId  = @RootRdoId
                            WHERE adb_id = @adb_id;
                        ";
                        cmd.Parameters.AddWithValue("@adb_id", adb.adbId);
                        cmd.Parameters.AddWithValue("@adb_name", adbName ?? string.Empty);
                        cmd.Parameters.AddWithValue("@RootGallaliaId", rootGallaliaId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@RootRdoId", rootRdoId ?? string.Empty);

                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = StatusDatabase.conn.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "DELETE FROM Entry WHERE adb_id = @adb_id;";
                        cmd.Parameters.AddWithValue("@adb_id", adb.adbId);
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                    Log.Write(LogLevel.INFO, "update and clear entry for address book {0} success", adb.adbId);
                }
                catch (SQLiteException e)
                {
                    // The ?. covers a failure in BeginTransaction itself, when transaction is
                    // still null.
                    transaction?.Rollback();
                    Log.Write(LogLevel.ERROR, "update+delete address book failed for {0} : {1}", adb.adbId, e.ToString());
                }
            }
        }

        /// <summary>
        /// Deletes only the adb row; the book's Entry rows and the in-memory adbList are left as
        /// they are. An unknown id deletes nothing and still logs success.
        /// </summary>
        public void unsetAddressBookFromDb(string adbId)
        {
            try
            {
                using (var cmd = StatusDatabase.conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM adb WHERE adb_id = @adbId;";
                    cmd.Parameters.AddWithValue("@adbId", adbId);
                    cmd.ExecuteNonQuery();
                }
                Log.Write(LogLevel.INFO, "Delete address book success, adbId : {0}", adbId);
            }
            catch (SQLiteException e)
            {
                Log.Write(LogLevel.ERROR, "Delete address book failed : {0}", e.ToString());
            }
        }

        /// <summary>
        /// First book with the id, or null when none matches.
        /// </summary>
        public AddressBookStatus getAddressBook(string adbId)
        {
            return this.adbList.Find(x => x.adbId == adbId);
        }

        /// <summary>
        /// Removes the entry from memory for this book only. The database delete is by gallalia id
        /// alone, so it removes matching rows in every book.
        /// </summary>
        public void unsetEntry(string adbId, string gallaliaId)
        {
            AddressBookStatus adb = getAddressBook(adbId);
            if (adb == null)
            {
                Log.Write(LogLevel.ERROR, "Unset entry status failed, adbId not found.");
                return;
            }
            // Removes every entry in this book with that gallalia id, duplicates included.
            adb.entryList.RemoveAll(x => x.gallalia.id == gallaliaId);

            this.unsetEntryByGallaliaIdFromDb(gallaliaId);
        }

        /// <summary>
        /// Changes only the table; the in-memory entry lists keep their entries unless the caller
        /// removes them, as unsetEntry does.
        /// </summary>
        public void unsetEntryByGallaliaIdFromDb(string gallaliaId)
        {
            try
            {
                using (SQLiteCommand cmd = StatusDatabase.conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        DELETE FROM Entry WHERE gallalia_id = @gallaliaId";
                    cmd.Parameters.AddWithValue("@gallaliaId", gallaliaId);
                    cmd.ExecuteNonQuery();

                    Log.Write(LogLevel.INFO, "delete entry from database success, gallalia id : {0}", gallaliaId);
                }
            }
            catch (SQLiteException e)
            {
                Log.Write(LogLevel.ERROR, "delete entry from database failed : {0}", e.ToString());
            }
        }

        /// <summary>
        /// Returns the book's live entry list, or null for an unknown book.
        /// </summary>
        public List<EntryStatus> getEntryList(string adbId)
        {
            AddressBookStatus ab = getAddressBook(adbId);
            if (ab == null)
            {
                return null;
            }
            return ab.entryList;
        }

        /// <summary>
        /// Unlike getEntryList, this does not check adbId: for an unknown book getAddressBook
        /// returns null and the Find call throws NullReferenceException. Otherwise it returns the
        /// first entry with the gallalia id, or null.
        /// </summary>
        public EntryStatus getEntryByGALLALIAStatusId(string adbId, string gallaliaId)
        {
            var adb = getAddressBook(adbId);
            return adb.entryList.Find(x => x.gallalia.id == gallaliaId);
        }

        /// <summary>
        /// Same as above but matches on the rdo id, with the same need for a known adbId.
        /// </summary>
        public EntryStatus getEntryByRDOId(string adbId, string rdoId)
        {
            var adb = getAddressBook(adbId);
            return adb.entryList.Find(x => x.rdo.id == rdoId);
        }

        /// <summary>
        /// Translates an rdo id to its gallalia partner, checking the book's root pair first and
        /// then its entries. Null means no pair was found. Example: with root (g0, r0) and entry
        /// (g5, r5), r0 gives g0, r5 gives g5 and r9 gives null. The book must exist and have a
        /// root, or this throws.
        /// </summary>
        public string getGALLALIAId(string adbId, string rdoId)
        {
            AddressBookStatus adb = getAddressBook(adbId);
            if (rdoId == adb.root.rdo.id)
            {
                return adb.root.gallalia.id;
            }
            EntryStatus entry = adb.entryList.Find(x => x.rdo.id == rdoId);
            if (entry == null)
            {
                return null;
            }
            else
            {
                return entry.gallalia.id;
            }
        }

        /// <summary>
        /// Mirror of getGALLALIAId from the gallalia side; for the same book, g0 gives r0 and g5
        /// gives r5.
        /// </summary>
        public string getRDOId(string adbId, string gallaliaId)
        {
            AddressBookStatus adb = getAddressBook(adbId);
            if (gallaliaId == adb.root.gallalia.id)
            {
                return adb.root.rdo.id;
            }
            EntryStatus entry = adb.entryList.Find(x => x.gallalia.id == gallaliaId);
            if (entry == null)
            {
                return null;
            }
            else
            {
                return entry.rdo.id;
            }
        }

        /// <summary>
        /// Rebuilds adbList from the tables in two passes: one query reads every adb row, then one
        /// query per book reads its Entry rows. Each book gets a directory-type root and a fresh
        /// entry list, and adbName is not read. Any exception stops the load and is logged, leaving
        /// whatever books and entries were read before it.
        /// </summary>
        public void loadContactSyncFromDb()
        {
            adbList = new List<AddressBookStatus>();
            try
            {
                // load addressbook
                using (SQLiteCommand cmd = StatusDatabase.conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT adb_id, RootGallaliaId, RootRdoId FROM adb";

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // DBNull.ToString() gives an empty string, so null root id columns
                            // become "".
                            string adb_id = reader["adb_id"].ToString();
                            string gallalia_id = reader["RootGallaliaId"].ToString();
                            string rdo_id = reader["RootRdoId"].ToString();

                            AddressBookStatus adb = new AddressBookStatus()
                            {
                                adbId = adb_id,
                                root = new EntryStatus()
                                {
                                    gallalia = new StatusData() { id = gallalia_id },
                                    rdo = new StatusData() { id = rdo_id },
                                    type = EntryType.directory
                                },
                                entryList = new List<EntryStatus>()
                            };
                            adbList.Add(adb);
                        }
                    }
                }

                // load entry
                foreach (AddressBookStatus adb in adbList)
                {
                    using (SQLiteCommand cmd = StatusDatabase.conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                            SELECT gallalia_id,
                                rdo_id,
                                type,
                                gallalia_parent,
                                gallalia_etag,
                                rdo_parent,
                                rdo_etag
                             FROM Entry
                             WHERE adb_id = @adb_id
                        ";
                        cmd.Parameters.AddWithValue("@adb_id", adb.adbId);

                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Null parent and etag columns become "" explicitly, and ids use
                                // ToString, which also gives "" for null. Enum.Parse accepts a
                                // member name or a numeric string, so the type column parses
                                // whether it was written by name (saveContactStatusToDb) or by
                                // number (insertEntryToDb). Any other text throws and ends the
                                // load.
                                EntryStatus entry = new EntryStatus()
                                {
                                    gallalia = new StatusData
                                    {
                                        id = reader["gallalia_id"].ToString(),
                                        parent = reader.IsDBNull(reader.GetOrdinal("gallalia_parent")) ? "" : reader["gallalia_parent"].ToString(),
                                        etag = reader.IsDBNull(reader.GetOrdinal("gallalia_etag")) ? "" : reader["gallalia_etag"].ToString()
                                    },
                                    rdo = new StatusData
                                    {
                                        id = reader["rdo_id"].ToString(),
                                        parent = reader.IsDBNull(reader.GetOrdinal("rdo_parent")) ? "" : reader["rdo_parent"].ToString(),
                                        etag = reader.IsDBNull(reader.GetOrdinal("rdo_etag")) ? "" : reader["rdo_etag"].ToString()
                                    },
                                    type = (EntryType)Enum.Parse(typeof(EntryType), reader["type"].ToString())
                                };
                                adb.entryList.Add(entry);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Load from DB failed: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Writes one book's whole in-memory state in a single transaction. The adb row is
        /// replaced, all its Entry rows are deleted, and every entry is inserted again, so the
        /// table ends up matching entryList. An unknown id returns without writing, and any
        /// exception rolls everything back and is logged. The book's root and both of its sides
        /// must be non-null.
        /// </summary>
        public void saveContactStatusToDb(string adbId)
        {
            var adb = adbList.Find(x => x.adbId == adbId);
            if (adb == null)
                return;

            SQLiteTransaction transaction = null;
            try
            {
                transaction = StatusDatabase.conn.BeginTransaction();

                // adb 表
                using (var cmd = StatusDatabase.conn.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // INSERT OR REPLACE works whether or not the row already exists; adb_name is
                    // not among the columns written.
                    cmd.CommandText = @"
                        INSERT OR REPLACE INTO adb (
                            adb_id,
                            RootGallaliaId,
                            RootRdoId
                        ) VALUES (
                            @adb_id,
                            @RootGallaliaId,
                            @RootRdoId
                        )
                    ";
                    cmd.Parameters.AddWithValue("@adb_id", adb.adbId);
                    cmd.Parameters.AddWithValue("@RootGallaliaId", adb.root.gallalia.id);
                    cmd.Parameters.AddWithValue("@RootRdoId", adb.root.rdo.id);
                    cmd.ExecuteNonQuery();
                }

                // 删除旧 Entry
                using (var cmd = StatusDatabase.conn.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // Clearing first lets the loop below insert every entry without clashing with
                    // or leaving behind old rows.
                    cmd.CommandText = "DELETE FROM Entry WHERE adb_id = @adb_id";
                    cmd.Parameters.AddWithValue("@adb_id", adb.adbId);
                    cmd.ExecuteNonQuery();
                }

                // 插入 Entry
                foreach (EntryStatus entry in adb.entryList)
                {
                    using (var cmd = StatusDatabase.conn.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = @"
                            INSERT INTO Entry (
                                adb_id,
                                gallalia_id,
                                rdo_id,
                                type,
                                gallalia_parent,
                                gallalia_etag,
                                rdo_parent,
                                rdo_etag
                            ) VALUES (
                                @adb_id,
                                @gallalia_id,
                                @rdo_id,
                                @type,
                                @gallalia_parent,
                                @gallalia_etag,
                                @rdo_parent,
                                @rdo_etag
                            )
                        ";
                        cmd.Parameters.AddWithValue("@adb_id", adb.adbId);
                        cmd.Parameters.AddWithValue("@gallalia_id", entry.gallalia.id);
                        cmd.Parameters.AddWithValue("@rdo_id", entry.rdo.id);
                        // Type is stored by name here, e.g. "directory".
                        cmd.Parameters.AddWithValue("@type", entry.type.ToString());
                        // Null parent and etag values are stored as empty strings.
                        cmd.Parameters.AddWithValue("@gallalia_parent", entry.gallalia.parent ?? "");
                        cmd.Parameters.AddWithValue("@gallalia_etag", entry.gallalia.etag ?? "");
                        cmd.Parameters.AddWithValue("@rdo_parent", entry.rdo.parent ?? "");
                        cmd.Parameters.AddWithValue("@rdo_etag", entry.rdo.etag ?? "");

                        cmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction?.Rollback();
                Log.Write(LogLevel.ERROR, "save contact status to database failed : {0}", e.ToString());
            }
        }

        /// <summary>
        /// Matches by gallalia id. A new id is appended and inserted; a known one is copied into
        /// the existing object and updated. Returns false only for an unknown book. Database errors
        /// are logged, not returned.
        /// </summary>
        public bool setEntryToDb(string adbId, EntryStatus entry)
        {
            AddressBookStatus adb = getAddressBook(adbId);
            if (adb == null)
            {
                Log.Write(LogLevel.ERROR, "Set entry status failed, adbId not found.");
                return false;
            }

            EntryStatus existing = adb.entryList.Find(x => x.gallalia.id == entry.gallalia.id);
            if (existing == null)
            {
                adb.entryList.Add(entry);

                insertEntryToDb(adbId, entry);
            }
            else
            {
                // copy moves the id, etag and parent of both sides into the existing object, so
                // any reference to it sees the new values; type is not copied.
                existing.copy(entry);

                // The row is keyed on the gallalia id, which equals the existing one because of
                // the Find above.
                updateEntryToDb(adbId, entry);
            }

            return true;
        }

        // 插入条目
        private void insertEntryToDb(string adbId, EntryStatus entry)
        {
            // Inserts one row outside any transaction. The type goes in as its integer value, and
            // parent and etag are passed as they are, without the empty-string coalescing in
            // saveContactStatusToDb. Failures are logged only.
            try
            {
                using (SQLiteCommand cmd = StatusDatabase.conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        INSERT INTO Entry (
                            adb_id,
                            gallalia_id,
                            rdo_id,
                            type,
                            gallalia_parent,
                            gallalia_etag,
                            rdo_parent,
                            rdo_etag
                        ) VALUES (
                            @adb_id,
                            @gallalia_id,
                            @rdo_id,
                            @type,
                            @gallalia_parent,
                            @gallalia_etag,
                            @rdo_parent,
                            @rdo_etag
                        );
                    ";
                    cmd.Parameters.AddWithValue("@adb_id", adbId);
                    cmd.Parameters.AddWithValue("@gallalia_id", entry.gallalia.id);
                    cmd.Parameters.AddWithValue("@rdo_id", entry.rdo.id);
                    cmd.Parameters.AddWithValue("@type", (int)entry.type);
                    cmd.Parameters.AddWithValue("@gallalia_parent", entry.gallalia.parent);
                    cmd.Parameters.AddWithValue("@gallalia_etag", entry.gallalia.etag);
                    cmd.Parameters.AddWithValue("@rdo_parent", entry.rdo.parent);
                    cmd.Parameters.AddWithValue("@rdo_etag", entry.rdo.etag);

                    cmd.ExecuteNonQuery();
                }
                Log.Write(LogLevel.INFO, "insert entry to database success , gallaliaID : {0}, rdoID: {1}", entry.gallalia.id, entry.rdo.id);
            }
            catch (SQLiteException e)
            {
                Log.Write(LogLevel.ERROR, "insert entry to database failed : {0}", e.ToString());
            }
        }

        // 更新条目
        private void updateEntryToDb(string adbId, EntryStatus entry)
        {
            // Matches the row by book and gallalia id; if none exists, zero rows change and
            // success is still logged.
            try
            {
                using (SQLiteCommand cmd = StatusDatabase.conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        UPDATE Entry SET
                            rdo_id = @rdo_id,
                            type = @type,
                            gallalia_parent = @gallalia_parent,
                            gallalia_etag = @gallalia_etag,
                            rdo_parent = @rdo_parent,
                            rdo_etag = @rdo_etag
                        WHERE adb_id = @adb_id AND gallalia_id = @gallalia_id;
                    ";
                    cmd.Parameters.AddWithValue("@adb_id", adbId);
                    cmd.Parameters.AddWithValue("@gallalia_id", entry.gallalia.id);
                    cmd.Parameters.AddWithValue("@rdo_id", entry.rdo.id);
                    cmd.Parameters.AddWithValue("@type", (int)entry.type);
                    cmd.Parameters.AddWithValue("@gallalia_parent", entry.gallalia.parent);
                    cmd.Parameters.AddWithValue("@gallalia_etag", entry.gallalia.etag);
                    cmd.Parameters.AddWithValue("@rdo_parent", entry.rdo.parent);
                    cmd.Parameters.AddWithValue("@rdo_etag", entry.rdo.etag);

                    cmd.ExecuteNonQuery();
                }

                Log.Write(LogLevel.INFO, "update entry success, rdo id : {0}", entry.rdo.id);
            }
            catch (SQLiteException e)
            {
                Log.Write(LogLevel.ERROR, "update entry failed : {0}", e.ToString());
            }
        }

        /// <summary>
        /// Returns the live id list from the last load, or the empty list set by the constructor.
        /// </summary>
        public List<string> getIdList()
        {
            return this.idList;
        }
    }
}
