/*
 * Persists sync state per address book: the base file holds a list of address book ids, and each
 * id's AddressBookStatus is stored in its own file named from the base path and the id. load
 * rebuilds the in-memory lists from those files. setAddressBook, unsetAddressBook, setEntry and
 * unsetEntry change memory and then rewrite the affected files straight away. Each entry pairs a
 * gallalia id with an rdo id, and the lookup methods translate between the two.
 */
using System;
using System.Collections.Generic;

using Utility;

namespace QuaroNix
{
	public class SyncStatus
	{
		private string file;
		private List<AddressBookStatus> adbList;
		private List<string> idList;
		public List<AddressBookStatus> AdbList { get { return adbList; } }

		public SyncStatus(string file)
		{
			this.file = file;
			adbList = new List<AddressBookStatus>();
			idList = new List<string>();
		}

		public string getPath(string adbId)
		{
			// An empty id falls back to the account email, so file "sync" with adbId "" gives
			// "sync_" followed by the email.
			string id = (adbId == "" ? Settings.account.sEmail : adbId);

			return string.Format("{0}_{1}", file, id);
		}

		public bool load()
		{
			bool result = true;

			// Reset before reading so that a failed or empty load does not keep address books from
			// an earlier load.
			adbList = new List<AddressBookStatus>();

			String json = Util.readFromFile(file, false);

			try { idList = Util.Deserialize<List<String>>(json); }
			catch (Exception e)
			{
				Log.Write(LogLevel.ERROR, "Load sync status list failed: {0}", e.ToString());
				return false;
			}
			// A null result from deserializing the index counts as success with no address books.
			if (idList == null)
			{
				idList = new List<string>();

				return true;
			}

			foreach (string adbId in idList)
			{
				// Duplicate ids in the index leave at most one status per id, and an id whose
				// status file is missing is skipped.
				adbList.RemoveAll(x => x.adbId == adbId);

				String adbStatus = Util.readFromFile(getPath(adbId), false);

				if (adbStatus != null)
				{
					try { adbList.Add(Util.Deserialize<AddressBookStatus>(adbStatus)); }
					catch (Exception e)
					{
						Log.Write(LogLevel.ERROR, "Load sync status failed: {0}", e.ToString());
						// One unreadable status file marks the load as failed, but the remaining
						// ids are still read.
						result = false;
					}
				}
			}

			return result;
		}

		public void setAddressBook(string adbId, string gallaliaId, string rdoId)
		{
			AddressBookStatus adb = adbList.Find(x => x.adbId == adbId);

			if (adb == null)
			{
				adb = new AddressBookStatus { adbId = adbId, root = new EntryStatus(gallaliaId, rdoId) };

				adbList.Add(adb);
			}
			else
			{
				// A changed root pair makes the old entry mappings meaningless, so they are
				// cleared.
				if ((adb.root.gallalia.id != gallaliaId) || (adb.root.rdo.id != rdoId))
				{
					adb.root.gallalia.id = gallaliaId;
					adb.root.rdo.id = rdoId;
					adb.entryList.Clear();
				}
			}

			if (!idList.Exists(x => x == adbId))
			{
				idList.Add(adbId);
			}

			// The status file is written before the index on every call, even when nothing
			// changed.
			Util.writeToFile(Util.Serialize<AddressBookStatus>(adb), getPath(adbId), false);

			Util.writeToFile(Util.Serialize<List<String>>(idList), file, false);
		}

		public void unsetAddressBook(string adbId)
		{
			// The index is rewritten last so that it no longer lists the removed id.
			Util.deleteFile(getPath(adbId));

			idList.Remove(adbId);
			adbList.RemoveAll(x => x.adbId == adbId);

			Util.writeToFile(Util.Serialize<List<String>>(idList), file, false);
		}

		public AddressBookStatus getAddressBook(string adbId)
		{
			return adbList.Find(x => x.adbId == adbId);
		}

		public bool setEntry(string adbId, EntryStatus entry)
		{
			AddressBookStatus adb = getAddressBook(adbId);

			if (adb == null)
			{
				Log.Write(LogLevel.ERROR, "Set entry status failed, adbId not found.");

				return false;
			}
			// Entries are keyed by gallalia id, and an existing entry is updated in place through
			// copy rather than replaced.
			EntryStatus es = adb.entryList.Find(x => x.gallalia.id == entry.gallalia.id);

			if (es == null)
			{
				adb.entryList.Add(entry);
			}
			else
			{
				es.copy(entry);
			}

			Util.writeToFile(Util.Serialize<AddressBookStatus>(adb), getPath(adbId), false);

			return true;
		}

		public void unsetEntry(string adbId, string gallaliaId)
		{
			AddressBookStatus adb = getAddressBook(adbId);

			if (adb == null)
			{
				Log.Write(LogLevel.ERROR, "Unset entry status failed, adbId not found.");
			   
				return;
			}

			adb.entryList.RemoveAll(x => x.gallalia.id == gallaliaId);

			Util.writeToFile(Util.Serialize<AddressBookStatus>(adb), getPath(adbId), false);
		}

		public List<EntryStatus> getEntryList(string adbId)
		{
			AddressBookStatus adb = getAddressBook(adbId);

			// This returns the live list, so changes made by the caller are only saved by a later
			// write.
			if (adb == null) return null;

			return adb.entryList;
		}

		public EntryStatus getEntryByGALLALIAStatusId(string adbId, string gallaliaId)
		{
			// The adbId must already be set, because unlike getEntryList this method and the
			// lookups below do not check for null.
			AddressBookStatus adb = getAddressBook(adbId);

			return adb.entryList.Find(x => x.gallalia.id == gallaliaId);
		}

		public EntryStatus getEntryByRDOId(string adbId, string rdoId)
		{
			AddressBookStatus adb = getAddressBook(adbId);

			return adb.entryList.Find(x => x.rdo.id == rdoId);
		}

		public string getGALLALIAId(string adbId, string rdoId)
		{
			AddressBookStatus adb = getAddressBook(adbId);

			// The root pair is checked before the entries, and an rdo id with no match returns
			// null.
			if (rdoId == adb.root.rdo.id)
			{
				return adb.root.gallalia.id;
			}

			EntryStatus es = adb.entryList.Find(x => x.rdo.id == rdoId);

			if (es == null)
			{
				return null;
			}
			return es.gallalia.id;
		}

		public string getRDOId(string adbId, string gallaliaId)
		{
			AddressBookStatus adb = getAddressBook(adbId);
			
			// This mirrors getGALLALIAId in the other direction, checking the root pair first and
			// returning null when nothing matches.
			if (gallaliaId == adb.root.gallalia.id)
			{
				return adb.root.rdo.id;
			}
			
			EntryStatus es = adb.entryList.Find(x => x.gallalia.id == gallaliaId);

			if (es == null)
			{
				return null;
			}

			return es.rdo.id;
		}
	}
}
