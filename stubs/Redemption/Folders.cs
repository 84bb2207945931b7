// Stand-in for Redemption: folders and item collections of the in-memory store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Redemption
{
    public class RDOFolder
    {
        private string name;

        internal RDOFolder(RDOStore store, RDOFolder parent, string name, string itemClass)
        {
            Store = store;
            Parent = parent;
            this.name = name;
            ItemClass = itemClass;
            EntryID = Mapi.NewEntryID();
            Folders = new RDOFolders(this);
            Items = new RDOItems(this);
        }

        internal RDOStore Store { get; private set; }
        internal string ItemClass { get; private set; }
        public string EntryID { get; private set; }
        public string Description { get; set; }
        public bool ShowAsOutlookAB { get; set; }
        public RDOFolder Parent { get; private set; }
        public RDOFolders Folders { get; private set; }
        public RDOItems Items { get; private set; }

        /// <summary>A sibling with the same name is refused with MAPI_E_COLLISION.</summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (Parent != null && Parent.Folders.Find(value, this) != null)
                    throw new COMException("A folder with the name " + value + " already exists", Mapi.MAPI_E_COLLISION);
                name = value;
            }
        }

        public void Save()
        {
        }

        public void Delete()
        {
            if (Parent != null)
                Parent.Folders.Remove(this);
        }

        public void MoveTo(RDOFolder DestinationFolder)
        {
            if (DestinationFolder.Folders.Find(name, this) != null)
                throw new COMException("A folder with the name " + name + " already exists", Mapi.MAPI_E_COLLISION);
            Parent.Folders.Remove(this);
            Parent = DestinationFolder;
            DestinationFolder.Folders.Insert(this);
        }

        internal IEnumerable<RDOFolder> AllFolders()
        {
            yield return this;
            foreach (RDOFolder sub in Folders.Snapshot())
                foreach (RDOFolder f in sub.AllFolders())
                    yield return f;
        }
    }

    public class RDOFolders : IRDOFolders
    {
        private readonly RDOFolder owner;
        private readonly List<RDOFolder> folders = new List<RDOFolder>();

        internal RDOFolders(RDOFolder owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { lock (folders) return folders.Count; }
        }

        /// <summary>A subfolder holds the same item type as its parent unless Type names one.</summary>
        public RDOFolder Add(string Name, object Type = null)
        {
            lock (folders)
            {
                if (Find(Name, null) != null)
                    throw new COMException("A folder with the name " + Name + " already exists", Mapi.MAPI_E_COLLISION);
                var folder = new RDOFolder(owner.Store, owner, Name, Type as string ?? owner.ItemClass);
                folders.Add(folder);
                return folder;
            }
        }

        /// <summary>1-based position.</summary>
        public RDOFolder Item(object Index)
        {
            lock (folders) return Mapi.At(folders, Index);
        }

        [IndexerName("_Item")]
        public RDOFolder this[object Index]
        {
            get { return Item(Index); }
        }

        /// <summary>Walks a copy, so folders can be deleted or moved while it runs.</summary>
        public IEnumerator GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        internal List<RDOFolder> Snapshot()
        {
            lock (folders) return folders.ToList();
        }

        internal RDOFolder Find(string name, RDOFolder except)
        {
            lock (folders) return folders.Find(x => x != except && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Remove(RDOFolder folder)
        {
            lock (folders) folders.Remove(folder);
        }

        internal void Insert(RDOFolder folder)
        {
            lock (folders) folders.Add(folder);
        }
    }

    public class RDOItems : IRDOItems
    {
        private readonly RDOFolder owner;
        private readonly List<RDOMail> items = new List<RDOMail>();

        internal RDOItems(RDOFolder owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { lock (items) return items.Count; }
        }

        /// <summary>An appointment or a contact, by the folder; it joins the folder on Save.</summary>
        public RDOMail Add(object Type = null)
        {
            // The Type argument is ignored in this stub, which picks a contact or an appointment
            // by the folder. Redemption's Add creates an item of the message class or item type
            // that Type names.
            if (owner.ItemClass == "IPM.Contact")
                return new RDOContactItem(owner);
            return new RDOAppointmentItem(owner);
        }

        /// <summary>1-based position.</summary>
        public RDOMail Item(object Index)
        {
            lock (items) return Mapi.At(items, Index);
        }

        [IndexerName("_Item")]
        public RDOMail this[object Index]
        {
            get { return Item(Index); }
        }

        /// <summary>
        /// Only the filter "SELECT * from Folder WHERE EntryID = '...'" is understood; null when no
        /// item has that id.
        /// </summary>
        public RDOMail Find(string Filter)
        {
            // Redemption's Find accepts any SQL-style WHERE clause over item properties, but here
            // every other filter throws.
            Match m = Regex.Match(Filter, @"^\s*SELECT \* from Folder WHERE EntryID = '((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new COMException("Unsupported filter: " + Filter, unchecked((int)0x80040102));
            string id = m.Groups[1].Value.Replace("''", "'");
            lock (items) return items.Find(x => x.EntryID == id);
        }

        /// <summary>Walks a copy, so items can be deleted or moved while it runs.</summary>
        public IEnumerator GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        internal List<RDOMail> Snapshot()
        {
            lock (items) return items.ToList();
        }

        internal void Join(RDOMail mail)
        {
            lock (items)
                if (!items.Contains(mail))
                    items.Add(mail);
        }

        internal void Remove(RDOMail mail)
        {
            lock (items) items.Remove(mail);
        }
    }
}
