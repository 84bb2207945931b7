/*
 * Keeps address books on a server reached through M2KAPI in step with contact folders in an
 * Outlook store reached through Redemption RDO objects. doSync loads the stored sync state and
 * fetches the server's address book list into addressBookList. For each selected book it checks or
 * creates the root folder, then calls syncAddressBook. Books that left the server or the selection
 * are removed, together with their root folder and stored state. syncAddressBook compares server
 * entries, RDO entries and the stored EntryStatus pairs from the last sync, sorts each entry into
 * add, modify, move or delete lists, and applies them while counting progress in totalChange and
 * doneCount.
 */
using System;
using Redemption;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Utility;

namespace QuaroNix
{
    /// <summary>
    /// Every method reads and writes the stored pairs in syncStatus, and writable and
    /// validateRdoRoot read addressBookList, so doSync must run first to fill it.
    /// </summary>
    public class ContactSynchronizer
    {
        /// <summary>
        /// Folder name used in validateRdoRoot for the address book whose adb_id is empty; every
        /// other book uses its server adb_name.
        /// </summary>
        public string defaultName = "My Contacts";
        private ContactSyncStatus syncStatus;
        private BackgroundWorker worker;

        /// <summary>
        /// Number of progress steps that syncAddressBook plans for one address book; updateProgress
        /// divides by it to get a percentage.
        /// </summary>
        private int totalChange;
        /// <summary>
        /// Steps finished so far; syncAddressBook resets it to 0 for each address book.
        /// </summary>
        private int doneCount;

        /// <summary>
        /// Server address books fetched at the start of doSync; lookups by adb_id in writable and
        /// validateRdoRoot depend on it.
        /// </summary>
        private List<GALLALIAAddressBook> addressBookList;

        /// <summary>
        /// With worker left null the sync still runs, but updateProgress reports nothing.
        /// </summary>
        public ContactSynchronizer(ContactSyncStatus syncStatus, BackgroundWorker worker = null)
        {
            this.syncStatus = syncStatus;
            this.worker = worker;
        }

        public void doSync()
        {
            // Stored state is loaded first because every later step looks up address books and
            // pairs in syncStatus.
            syncStatus.loadContactSyncFromDb();
            addressBookList = new List<GALLALIAAddressBook>(M2KAPI.getAddressBookList());

            // The loop walks a copy of adbList, so an address book that vanished from the server
            // can be removed from the selection inside it.
            Settings.syncData.adbList.ToList().ForEach(delegate (string adbId)
            {
                // Only books still listed on the server are synced.
                if (addressBookList.Exists(x => x.adb_id == adbId))
                {
                    // A book whose root folder cannot be found or created is skipped; return
                    // leaves only this delegate call, so ForEach goes on to the next id.
                    if (!validateRdoRoot(adbId))
                        return;
                    // Two-way needs both the global setting and adb_perm == 1; otherwise changes
                    // flow only from the server into RDO.
                    bool bTwoWay = (!Settings.conf.bContactOneWayMode && writable(adbId));
                    syncAddressBook(adbId, bTwoWay);
                }
                else
                {
                    // The book is gone from the server, so its local root folder, stored status
                    // and selection entry are all dropped.
                    removeRdoRoot(adbId);
                    syncStatus.unsetAddressBookFromDb(adbId);
                    Settings.syncData.adbList.RemoveAll(x => x == adbId);
                }
            });

            // Second pass over stored books: any book no longer in the selection, for example one
            // the user deselected, gets the same cleanup.
            syncStatus.AdbList.ForEach(delegate (AddressBookStatus adb)
            {
                if (!Settings.syncData.adbList.Exists(x => x == adb.adbId))
                {
                    removeRdoRoot(adb.adbId);
                    syncStatus.unsetAddressBookFromDb(adb.adbId);
                    Settings.syncData.adbList.RemoveAll(x => x == adb.adbId);
                }
            });
        }

        /// <summary>
        /// Unknown ids give false, so such a book falls back to one-way.
        /// </summary>
        private bool writable(string adbId)
        {
            GALLALIAAddressBook adb = addressBookList.Find(x => x.adb_id == adbId);
            if (adb == null)
                return false;
            return (adb.adb_perm == 1);
        }
        
        /// <summary>
        /// Without stored status there is no root id to remove; lookup or removal failures are
        /// swallowed so the caller's cleanup continues.
        /// </summary>
        public void removeRdoRoot(string adbId)
        {
            AddressBookStatus adb = syncStatus.getAddressBook(adbId);
            if (adb == null)
                return;

            try
            {
                RDOEntryHendler.removeFolder(RDOUtil.Store.GetFolderFromID(adb.root.rdo.id));
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the book has a root folder under the default Contacts folder after the
        /// call; any uncaught exception is logged and gives false.
        /// </summary>
        public bool validateRdoRoot(string adbId)
        {
            try
            {
                RDOFolder abRootFolder = null;
                AddressBookStatus adb = syncStatus.getAddressBook(adbId);
                if (adb != null)
                {
                    try
                    {
                        // A stored id that no longer resolves throws here and leaves abRootFolder
                        // null, which sends the method down the creation branch.
                        abRootFolder = RDOUtil.Store.GetFolderFromID(adb.root.rdo.id);
                    }
                    catch { }
                }

                RDOFolder contactsFolder = RDOUtil.Store.GetDefaultFolder(rdoDefaultFolders.olFolderContacts);
                GALLALIAAddressBook gallaliaAddressBook = addressBookList.Find(x => x.adb_id == adbId);
                string abName = (gallaliaAddressBook.adb_id == "") ? defaultName : gallaliaAddressBook.adb_name;
                // No stored root, or the stored id no longer resolves: a new root folder is
                // created and its pairing with the server root entry is stored. Without a server
                // root entry nothing is created.
                if (abRootFolder == null)
                {
                    GALLALIAAddressBookEntry rootEntry = M2KAPI.getRootDirectoryEntry(adbId);
                    if (rootEntry == null)
                        return false;
                    try
                    {
                        // The name is made unique among the Contacts subfolders; if creation
                        // fails, abRootFolder stays null, and the method ends up returning false.
                        abRootFolder = contactsFolder.Folders.Add(RDOEntryHendler.getUniqueFolderName(contactsFolder, abName));
                        syncStatus.setAddressBookToDb(adbId, abName, rootEntry.id, abRootFolder.EntryID);
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogLevel.ERROR, "create rdo root folder {0} failed, err: {1}", abName, e.ToString());
                    }
                }
                else
                {
                    try
                    {
                        // A root folder renamed locally gets the server name back, made unique
                        // among its siblings.
                        if (!RDOEntryHendler.matchFolderName(abRootFolder, abName))
                            abRootFolder.Name = RDOEntryHendler.getUniqueFolderName(contactsFolder, abName);
                        // A root that was moved out of Contacts is moved back. It first takes its
                        // own EntryID as a name so the move does not meet a same-named folder,
                        // then gets a unique name among its new siblings.
                        if (abRootFolder.Parent.EntryID != contactsFolder.EntryID)
                        {
                            abRootFolder.Name = abRootFolder.EntryID;
                            abRootFolder.MoveTo(contactsFolder);
                            abRootFolder.Name = RDOEntryHendler.getUniqueFolderName(contactsFolder, abName);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogLevel.ERROR, "move rdo root folder failed, err: {0}", e.ToString());
                    }
                }
                try
                {
                    // Shows the folder in the Outlook address book; a failure here is logged and
                    // does not change the result.
                    abRootFolder.ShowAsOutlookAB = true;
                }
                catch (Exception e)
                { Log.Write(LogLevel.ERROR, "add rdo root folder {0} to outlookAB failed, err: {1}", abName, e.ToString()); }
                return  abRootFolder != null;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "validate rdo root failed, err: {0}", e.ToString());
            }
            return  false;
        }

        /// <summary>
        /// Three-way compare for one address book, followed by applying the changes. It needs a
        /// stored root for adbId, which validateRdoRoot provides.
        /// </summary>
        public void syncAddressBook(string adbId, bool twoWay)
        {
            List<RDOEntry> changedRdoEntries = new List<RDOEntry>();
            List<RDOEntry> modifyGallaliaEntries = new List<RDOEntry>();
            List<RDOEntry> moveGallaliaEntries = new List<RDOEntry>();
            List<EntryStatus> deleteGallaliaStatus = new List<EntryStatus>();
            List<GALLALIAAddressBookEntry> changedGallaliaEntries = new List<GALLALIAAddressBookEntry>();
            List<GALLALIAAddressBookEntry> modifyRdoEntries = new List<GALLALIAAddressBookEntry>();
            List<GALLALIAAddressBookEntry> moveRdoEntries = new List<GALLALIAAddressBookEntry>();
            List<EntryStatus> deleteRdoStatus = new List<EntryStatus>();
            List<EntryStatus> deleteAllStatus = new List<EntryStatus>();
            List<RDOEntry> addressBooks = new List<RDOEntry>();

            List<GALLALIAAddressBookEntry> gallaliaAllEntries = M2KAPI.getEntryList(adbId);
            // Server entries are keyed by statusId, the form used for stored gallalia ids;
            // ToLookup plus First keeps the first of any duplicates.
            Dictionary<string, GALLALIAAddressBookEntry> gallaliaIdEntries = gallaliaAllEntries.ToLookup(x => x.statusId)
                .ToDictionary(x => x.Key, x => x.First());
            List<RDOEntry> rdoAllEntries = RDOEntryHendler.getEntryList(syncStatus.getAddressBook(adbId).root.rdo.id);
            // These ToDictionary calls throw on a duplicate id, which ends this book's sync.
            Dictionary<string, RDOEntry> rdoIdEntries = rdoAllEntries.ToDictionary(x => x.id);
            List<EntryStatus> allEntries = syncStatus.getEntryList(adbId);
            Dictionary<string, EntryStatus> gallaliaIdStatus = allEntries.ToDictionary(x => x.gallalia.id);
            Dictionary<string, EntryStatus> rdoIdStatus = allEntries.ToDictionary(x => x.rdo.id);

            // Server entries with no stored pair are new on the server and are added to RDO in
            // both modes.
            foreach (GALLALIAAddressBookEntry gallaliaEntry in gallaliaAllEntries)
            {
                if (!gallaliaIdStatus.ContainsKey(gallaliaEntry.statusId))
                {
                    changedGallaliaEntries.Add(gallaliaEntry);
                }
            }
            // An RDO entry with no stored pair is new locally. Two-way pushes it to the server;
            // one-way queues it for deletion from RDO under a status built from the RDO side with
            // an empty server side.
            foreach (RDOEntry rdoEntry in rdoAllEntries)
            {
                if (!rdoIdStatus.ContainsKey(rdoEntry.id))
                {
                    if (twoWay)
                    {
                        changedRdoEntries.Add(rdoEntry);
                        // addressBooks collects every RDO entry that is not being deleted, so
                        // fixRdoAB can run over them at the end.
                        addressBooks.Add(rdoEntry);
                    }
                    else
                    {
                        deleteRdoStatus.Add(new EntryStatus { 
                            rdo = ContactConverter.genStatus(rdoEntry), gallalia = new StatusData(), type = rdoEntry.type });
                    }
                }
                else
                    addressBooks.Add(rdoEntry);
            }

            foreach (EntryStatus status in allEntries)//候选列表中的记录
            {
                bool inGallalia = gallaliaIdEntries.ContainsKey(status.gallalia.id);
                bool inRdo = rdoIdEntries.ContainsKey(status.rdo.id);
                // Present on the server but missing locally: two-way treats it as a local deletion
                // to push to the server, while one-way adds the server copy back into RDO.
                if (inGallalia && !inRdo)
                {
                    if (twoWay)
                    {
                        deleteGallaliaStatus.Add(status);
                    }
                    else
                    {
                        changedGallaliaEntries.Add(gallaliaIdEntries[status.gallalia.id]);
                    }
                }
                else if (!inGallalia && inRdo)
                {
                    // Gone from the server, so it is deleted from RDO in both modes.
                    deleteRdoStatus.Add(status);
                }
                else if (!inGallalia && !inRdo)
                {
                    // Gone from both sides, so only the stored pair is dropped.
                    deleteAllStatus.Add(status);
                }
                else
                {
                    // A side counts as changed when its current etag differs from the etag stored
                    // at the last sync.
                    bool isGallaliaModified = status.gallalia.etag != gallaliaIdEntries[status.gallalia.id].etag;
                    bool isRdoModified = status.rdo.etag != rdoIdEntries[status.rdo.id].etag;
                    if (twoWay)
                    {
                        if (isGallaliaModified && !isRdoModified)
                        {
                            modifyRdoEntries.Add(gallaliaIdEntries[status.gallalia.id]);
                        }
                        else if (!isGallaliaModified && isRdoModified)
                        {
                            modifyGallaliaEntries.Add(rdoIdEntries[status.rdo.id]);
                        }
                        else if (isGallaliaModified && isRdoModified)
                        {
                            // When both sides changed, the server copy wins only for a contact
                            // with a newer server mtime. For example, server 200 against RDO 150
                            // writes the server copy into RDO. Directories and ties go to the RDO
                            // copy.
                            if (gallaliaIdEntries[status.gallalia.id].type == "contact" && gallaliaIdEntries[status.gallalia.id].mtime > rdoIdEntries[status.rdo.id].mtime)
                            {
                                modifyRdoEntries.Add(gallaliaIdEntries[status.gallalia.id]);
                            }
                            else
                            {
                                modifyGallaliaEntries.Add(rdoIdEntries[status.rdo.id]);
                            }
                        }
                    }
                    else if (isGallaliaModified || isRdoModified)
                    {
                        // In one-way mode any change on either side is settled by overwriting RDO
                        // with the server copy.
                        modifyRdoEntries.Add(gallaliaIdEntries[status.gallalia.id]);
                    }

                    // Moves are found by comparing the current parent with the stored parent,
                    // separately from content changes, so one entry can be in both a modify list
                    // and a move list.
                    bool isGallaliaMoved = status.gallalia.parent != gallaliaIdEntries[status.gallalia.id].parent_id;
                    bool isRdoMoved = status.rdo.parent != rdoIdEntries[status.rdo.id].parent;
                    if (twoWay)
                    {
                        if (isGallaliaMoved && !isRdoMoved)
                        {
                            moveRdoEntries.Add(gallaliaIdEntries[status.gallalia.id]);
                        }
                        else if (!isGallaliaMoved && isRdoMoved)
                        {
                            moveGallaliaEntries.Add(rdoIdEntries[status.rdo.id]);
                        }
                        else if (isGallaliaMoved && isRdoMoved)
                        {
                            moveGallaliaEntries.Add(rdoIdEntries[status.rdo.id]);
                            //單方向的好像都只能用RDO上的位置為目標位置，因此雙向也都先uses RDO on the position
                        }
                    }
                    else if (isGallaliaMoved || isRdoMoved)
                    {
                        // In one-way mode the server position wins.
                        moveRdoEntries.Add(gallaliaIdEntries[status.gallalia.id]);
                    }
                }
            }
            // Server contacts whose full data will be fetched (new ones and those overwriting RDO)
            // are gathered so setCache can load them in batches.
            List<string> gallaliaContactIds = new List<string>();
            gallaliaContactIds.AddRange(changedGallaliaEntries.FindAll(x => x.etype == EntryType.contact).Select(x => x.id));
            gallaliaContactIds.AddRange(modifyRdoEntries.FindAll(x => x.etype == EntryType.contact).Select(x => x.id));
            // The whole-book cache is loaded only when more than one batch is needed.
            if (gallaliaContactIds.Count > M2KAPI.batchCount)
            {
                M2KAPI.loadCache(adbId);
            }
            // Ceiling division: with a batch size of 50 and 120 ids, 120 / 50 = 2, and the
            // remainder 20 adds 1, giving 3 batches.
            int batchCount = gallaliaContactIds.Count / M2KAPI.batchCount;
            batchCount += ((gallaliaContactIds.Count % M2KAPI.batchCount) > 0) ? 1 : 0;
            // One step per queued item, one per batch for the callback handed to setCache, and 1
            // for the final updateProgress call.
            totalChange = 1 + batchCount + deleteGallaliaStatus.Count + modifyGallaliaEntries.Count + moveGallaliaEntries.Count +
                deleteRdoStatus.Count + changedRdoEntries.Count + modifyRdoEntries.Count + moveRdoEntries.Count +
                deleteAllStatus.Count + addressBooks.Count + changedGallaliaEntries.Count;
            doneCount = 0;

            M2KAPI.CallBack callback = new M2KAPI.CallBack(updateProgress);
            M2KAPI.setCache(adbId, gallaliaContactIds, batchCount, callback);

            // RDO-side work runs first (add, modify, move, delete, then status-only removals),
            // then server-side work in the same order. Each item advances progress once, even when
            // its step returns early.
            changedGallaliaEntries.ForEach(delegate (GALLALIAAddressBookEntry gallaliaEntry)
            {
                addRdoEntry(adbId, gallaliaEntry);
                updateProgress(adbId);
            });
            modifyRdoEntries.ForEach(delegate (GALLALIAAddressBookEntry gallaliaEntry)
            {
                modRdoEntry(adbId, gallaliaEntry);
                updateProgress(adbId);
            });
            moveRdoEntries.ForEach(delegate (GALLALIAAddressBookEntry gallaliaEntry)
            {
                moveRdoEntry(adbId, gallaliaEntry);
                updateProgress(adbId);
            });
            deleteRdoStatus.ForEach(delegate (EntryStatus status)
            {
                delRdoEntry(adbId, status);
                updateProgress(adbId);
            });
            deleteAllStatus.ForEach(delegate (EntryStatus status)
            {
                delStatus(adbId, status);
                updateProgress(adbId);
            });

            changedRdoEntries.ForEach(delegate (RDOEntry rdoEntry)
            {
                addGallaliaEntry(adbId, rdoEntry);
                updateProgress(adbId);
            });
            modifyGallaliaEntries.ForEach(delegate (RDOEntry rdoEntry)
            {
                modGallaliaEntry(adbId, rdoEntry);
                updateProgress(adbId);
            });
            moveGallaliaEntries.ForEach(delegate (RDOEntry rdoEntry)
            {
                moveGallaliaEntry(adbId, rdoEntry);
                updateProgress(adbId);
            });
            deleteGallaliaStatus.ForEach(delegate (EntryStatus status)
            {
                delGallaliaEntry(adbId, status);
                updateProgress(adbId);
            });
            // Runs after all changes so every kept RDO folder ends up shown in the address book.
            addressBooks.ForEach(delegate (RDOEntry rdoEntry)
            {
                fixRdoAB(adbId, rdoEntry);
                updateProgress(adbId);
            });

            // The extra step planned in totalChange.
            updateProgress(adbId);
            M2KAPI.clearCache();
        }

        //callback, id := adbId
        private void updateProgress(string adbId)
        {
            // Integer percentage: with totalChange 8 and doneCount 3, the report is 300 / 8 = 37.
            doneCount++;
            if (worker != null)
            {
                worker.ReportProgress((100 * doneCount) / totalChange, new SyncItem(adbId));
            }
        }

        /// <summary>
        /// Pushes a new RDO entry to the server under the server parent paired with its RDO parent.
        /// The created entry is read back so the stored pair holds the server's own etag and
        /// parent. If the add or read-back returns null, no pair is saved and the next run finds
        /// the RDO entry unpaired again.
        /// </summary>
        private void addGallaliaEntry(string adbId, RDOEntry rEntry)
        {
            string parentGALLALIAId = syncStatus.getGALLALIAId(adbId, rEntry.parent);
            if (rEntry.type == EntryType.contact)
            {
                GALLALIAContact contact = new GALLALIAContact();
                ContactConverter.RDOtoGALLALIA(rEntry.contact, contact);
                string id = M2KAPI.addContact(adbId, parentGALLALIAId, ContactConverter.GALLALIAToRequestParam(contact));
                if (id == null)
                    return;
                GALLALIAContact _contact = M2KAPI.getContact(adbId, id, false);
                if (_contact == null)
                    return;
                syncStatus.setEntryToDb(adbId, new EntryStatus
                {
                    gallalia = ContactConverter.genStatus(_contact),
                    rdo = ContactConverter.genStatus(rEntry.contact),
                    type = rEntry.type
                });
            }
            else
            {
                string id = M2KAPI.addDirectory(adbId, parentGALLALIAId, rEntry.directory.Name);
                if (id == null)
                    return;
                GALLALIADirectory _dir = M2KAPI.getDirectory(adbId, id);
                if (_dir == null)
                    return;
                syncStatus.setEntryToDb(adbId, new EntryStatus
                {
                    gallalia = ContactConverter.genStatus(_dir),
                    rdo = ContactConverter.genStatus(rEntry.directory),
                    type = rEntry.type
                });
            }
        }

        private void addRdoEntry(string adbId, GALLALIAAddressBookEntry mEntry)
        {
            // The server parent is mapped to its RDO folder through the stored pairs; if that
            // folder cannot be opened, the entry is skipped without a pair.
            string parentRDOId = syncStatus.getRDOId(adbId, mEntry.parent_id);
            RDOFolder parentFolder = null;
            try
            {
                parentFolder = RDOUtil.Store.GetFolderFromID(parentRDOId);
            }
            catch (Exception e)
            { Log.Write(LogLevel.ERROR, "get rdo folder failed, err: {0}", e.ToString()); return; }
            if (mEntry.etype == EntryType.contact)
            {
                GALLALIAContact newContact = M2KAPI.getContact(adbId, mEntry.id, true);
                if (newContact == null)
                    return;
                RDOContactItem rdoContact = null;
                try
                {
                    // The pair is saved only after Save succeeds, so the stored RDO etag is the
                    // one the new item ends with.
                    rdoContact = parentFolder.Items.Add() as RDOContactItem;
                    ContactConverter.GALLALIAToRDO(newContact, rdoContact);
                    rdoContact.Save();
                }
                catch (Exception e)
                { Log.Write(LogLevel.ERROR, "add rdo contact failed, err: {0}", e.ToString()); return; }
                syncStatus.setEntryToDb(adbId, new EntryStatus
                {
                    gallalia = ContactConverter.genStatus(mEntry),
                    rdo = ContactConverter.genStatus(rdoContact),
                    type = mEntry.etype
                });
            }
            else
            {
                RDOFolder newFolder = null;
                try
                {
                    // The name is made unique among the parent's subfolders.
                    newFolder = parentFolder.Folders.Add(RDOEntryHendler.getUniqueFolderName(parentFolder, mEntry.display));
                }
                catch (Exception e)
                { Log.Write(LogLevel.ERROR, "add rdo folder {0} failed, err: {1}", mEntry.display, e.ToString()); return; }
                // The pair is stored before ShowAsOutlookAB, so a failure to show the folder does
                // not lose the pairing.
                syncStatus.setEntryToDb(adbId, new EntryStatus
                {
                    gallalia = ContactConverter.genStatus(mEntry),
                    rdo = ContactConverter.genStatus(newFolder),
                    type = mEntry.etype
                });
                try
                {
                    newFolder.ShowAsOutlookAB = true;
                }
                catch (Exception e)
                { Log.Write(LogLevel.ERROR, "add rdo folder {0} to outlookAB failed, err: {1}", mEntry.display, e.ToString()); }
            }
        }

        /// <summary>
        /// Writes the RDO content over the server entry, then re-reads the server entry so the
        /// stored etag matches what the server now holds. A null read leaves the old pair, so the
        /// same change is found again next run.
        /// </summary>
        private void modGallaliaEntry(string adbId, RDOEntry rEntry)
        {
            EntryStatus status = syncStatus.getEntryByRDOId(adbId, rEntry.id);
            if (status.type == EntryType.contact)
            {
                GALLALIAContact exist = M2KAPI.getContact(adbId, status.gallalia.id, false);
                if (exist == null)
                    return;

                // RDO fields are converted onto the existing server contact before the update
                // request is built.
                ContactConverter.RDOtoGALLALIA(rEntry.contact, exist);
                M2KAPI.updateContact(adbId, status.gallalia.id, ContactConverter.GALLALIAToRequestParam(exist));

                GALLALIAContact newContact = M2KAPI.getContact(adbId, status.gallalia.id, false);
                if (newContact == null)
                    return;
                status.gallalia = ContactConverter.genStatus(newContact);
                status.rdo = ContactConverter.genStatus(rEntry.contact);
            }
            else
            {
                M2KAPI.updateDirectory(adbId, status.gallalia.id, rEntry.directory.Name);
                GALLALIADirectory gallaliaDir = M2KAPI.getDirectory(adbId, status.gallalia.id);
                if (gallaliaDir == null)
                    return;
                status.gallalia = ContactConverter.genStatus(gallaliaDir);
                status.rdo = ContactConverter.genStatus(rEntry.directory);
            }
            syncStatus.setEntryToDb(adbId, status);
        }

        /// <summary>
        /// Writes the server copy over the paired RDO entry and stores the new etags of both sides.
        /// </summary>
        private void modRdoEntry(string adbId, GALLALIAAddressBookEntry mEntry)
        {
            EntryStatus status = syncStatus.getEntryByGALLALIAStatusId(adbId, mEntry.statusId);
            if (status.type == EntryType.contact)
            {
                if (Settings.conf != null && Settings.conf.bCompatibilityMode)
                {//駭進的作法(刪除重新同步)，cc於遷移時，遷移聯絡人會造成圖片遺失(顯示空白)
                    delRdoEntry(adbId, status);
                    // A failed delete keeps the status, and the contact is replaced next pass.
                    if (syncStatus.getEntryByGALLALIAStatusId(adbId, mEntry.statusId) == null)
                        addRdoEntry(adbId, mEntry);
                    return;
                }
                else
                {
                    // The server id is taken via gallaliaId, which drops the path prefix of a stored
                    // id.
                    GALLALIAContact newContact = M2KAPI.getContact(adbId, status.gallalia.gallaliaId, true);
                    if (newContact == null)
                        return;
                    RDOContactItem rdoContact = null;
                    try
                    {
                        rdoContact = RDOUtil.Store.GetMessageFromID(status.rdo.id) as RDOContactItem;
                        ContactConverter.GALLALIAToRDO(newContact, rdoContact);
                        rdoContact.Save();
                    }
                    catch (Exception e)
                    { Log.Write(LogLevel.ERROR, "modify rdo contact failed, err: {0}", e.ToString()); return; }
                    // The server side of the pair is taken from the listed entry, and the RDO side
                    // from the item after Save.
                    status.gallalia = ContactConverter.genStatus(mEntry);
                    status.rdo = ContactConverter.genStatus(rdoContact);
                }
            }
            else
            {
                RDOFolder rFolder = null;
                try
                {
                    rFolder = RDOUtil.Store.GetFolderFromID(status.rdo.id);
                    // The folder takes the server display name, made unique among its current
                    // siblings.
                    rFolder.Name = RDOEntryHendler.getUniqueFolderName(rFolder.Parent, mEntry.display);
                    rFolder.Save();
                }
                catch (Exception e)
                { Log.Write(LogLevel.ERROR, "modify rdo folder failed, err: {0}", e.ToString()); return; }
                status.gallalia = ContactConverter.genStatus(mEntry);
                status.rdo = ContactConverter.genStatus(rFolder);
            }
            syncStatus.setEntryToDb(adbId, status);
        }

        /// <summary>
        /// Moves the server entry under the server folder paired with the new RDO parent. Both
        /// stored parents are then updated so the next compare sees no move.
        /// </summary>
        private void moveGallaliaEntry(string adbId, RDOEntry rEntry)
        {
            EntryStatus status = syncStatus.getEntryByRDOId(adbId, rEntry.id);
            string newParentGALLALIAId = syncStatus.getGALLALIAId(adbId, rEntry.parent);
            M2KAPI.moveEntry(adbId, newParentGALLALIAId, status.gallalia.id);
            if (status.type == EntryType.contact)
            {
                // A contact is re-read for its new server status; for a directory only the stored
                // parent is set.
                GALLALIAContact _contact = M2KAPI.getContact(adbId, status.gallalia.id, false);
                if (_contact == null)
                    return;
                status.gallalia = ContactConverter.genStatus(_contact);
            }
            else
            {
                status.gallalia.parent = newParentGALLALIAId;
            }
            status.rdo.parent = rEntry.parent;
            syncStatus.setEntryToDb(adbId, status);
        }

        /// <summary>
        /// Moves the RDO item or folder under the RDO folder paired with the server's new parent,
        /// then stores both sides.
        /// </summary>
        private void moveRdoEntry(string adbId, GALLALIAAddressBookEntry mEntry)
        {
            EntryStatus status = syncStatus.getEntryByGALLALIAStatusId(adbId, mEntry.statusId);
            string newParentRDOId = syncStatus.getRDOId(adbId, mEntry.parent_id);
            RDOFolder newParentFolder = null;
            try
            {
                newParentFolder = RDOUtil.Store.GetFolderFromID(newParentRDOId);
            }
            catch (Exception e)
            { Log.Write(LogLevel.ERROR, "get rdo folder failed, err: {0}", e.ToString()); return; }
            if (status.type == EntryType.contact)
            {
                RDOContactItem rdoEntry = null;
                try
                {
                    rdoEntry = RDOUtil.Store.GetMessageFromID(status.rdo.id) as RDOContactItem;
                    rdoEntry.Move(newParentFolder);
                }
                catch (Exception e)
                { Log.Write(LogLevel.ERROR, "move rdo contact failed, err: {0}", e.ToString()); return; }
                status.rdo = ContactConverter.genStatus(rdoEntry);
            }
            else
            {
                RDOFolder rdoEntry = null;
                try
                {
                    rdoEntry = RDOUtil.Store.GetFolderFromID(status.rdo.id);
                    string uniqueName = RDOEntryHendler.getUniqueFolderName(newParentFolder, rdoEntry.Name);
                    // On a name clash the folder moves under its EntryID as a temporary name and
                    // is renamed afterwards, the same way validateRdoRoot moves a root.
                    if (uniqueName != rdoEntry.Name)
                    {
                        rdoEntry.Name = rdoEntry.EntryID;
                        rdoEntry.MoveTo(newParentFolder);
                        rdoEntry.Name = uniqueName;
                    }
                    else
                        rdoEntry.MoveTo(newParentFolder);
                }
                catch (Exception e)
                { Log.Write(LogLevel.ERROR, "move rdo folder failed, err: {0}", e.ToString()); return; }
                status.rdo = ContactConverter.genStatus(rdoEntry);
            }
            status.gallalia = ContactConverter.genStatus(mEntry);
            syncStatus.setEntryToDb(adbId, status);
        }

        /// <summary>
        /// Deletes the server entry by its stored id, then removes the stored pair.
        /// </summary>
        private void delGallaliaEntry(string adbId, EntryStatus status)
        {
            if (status.type == EntryType.contact)
            {
                M2KAPI.deleteContact(adbId, status.gallalia.id);
            }
            else
            {
                M2KAPI.deleteDirectory(adbId, status.gallalia.id);
            }
            delStatus(adbId, status);
        }

        /// <summary>
        /// The pair is removed only when the RDO deletion succeeded; a failure keeps it, so the
        /// next run classifies the entry again.
        /// </summary>
        private void delRdoEntry(string adbId, EntryStatus status)
        {
            try
            {
                if (status.type == EntryType.contact)
                {
                    RDOUtil.Store.GetMessageFromID(status.rdo.id).Delete();
                }
                else
                {
                    RDOEntryHendler.removeFolder(RDOUtil.Store.GetFolderFromID(status.rdo.id));
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "del rdo entry failed, err: {0}", e.ToString());
                return;
            }
            delStatus(adbId, status);
        }

        private void delStatus(string adbId, EntryStatus status)
        {
            // Pairs are removed by their server id.
            syncStatus.unsetEntry(adbId, status.gallalia.id);
        }

        /// <summary>
        /// Only folders can be shown in the address book, so contacts return at once.
        /// </summary>
        private void fixRdoAB(string adbId, RDOEntry rEntry)
        {
            if (rEntry.type != EntryType.directory)
                return;

            try
            {
                if (!rEntry.directory.ShowAsOutlookAB)
                {
                    rEntry.directory.ShowAsOutlookAB = true;
                }
            }
            catch (Exception e)
            { Log.Write(LogLevel.ERROR, "add folder {0} to outlookAB failed, err: {1}", rEntry.directory.Name, e.ToString()); }
        }
    }
}
