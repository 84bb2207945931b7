// Stand-in for Redemption (Interop.Redemption), the Outlook/MAPI store library, which needs
// Windows and Outlook: an in-memory Outlook whose profiles, stores, folders and items live for the
// life of the process. Every RDOSession logged on to the same profile sees the same stores.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Redemption
{
    public enum TxStoreKind
    {
        skUnknown = 0,
        skPstAnsi = 1,
        skPstUnicode = 2,
        skPrimaryExchange = 3
    }

    public enum rdoDefaultFolders
    {
        olFolderCalendar = 9,
        olFolderContacts = 10
    }

    public interface _MAPIProp
    {
    }

    internal static class Mapi
    {
        public const int MAPI_E_NOT_FOUND = unchecked((int)0x8004010F);
        public const int MAPI_E_COLLISION = unchecked((int)0x80040604);

        public static string NewEntryID()
        {
            return "00000000" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        public static COMException NotFound(string what)
        {
            return new COMException(what + " not found", MAPI_E_NOT_FOUND);
        }

        /// <summary>The 1-based position of a collection.</summary>
        public static T At<T>(List<T> list, object index)
        {
            int i = Convert.ToInt32(index);
            if (i < 1 || i > list.Count)
                throw new IndexOutOfRangeException("Index " + i);
            return list[i - 1];
        }
    }

    public class RDOSession
    {
        private static readonly Dictionary<string, RDOStores> profiles = new Dictionary<string, RDOStores>();
        private static readonly List<string> profileOrder = new List<string>();
        private RDOStores stores;

        /// <summary>
        /// The stand-in's own call: makes a profile whose default store is of the given kind.
        /// </summary>
        public static void AddProfile(string name, TxStoreKind defaultStoreKind)
        {
            lock (profiles)
            {
                profiles[name] = new RDOStores(name, defaultStoreKind);
                if (!profileOrder.Contains(name))
                    profileOrder.Add(name);
            }
        }

        /// <summary>
        /// Password, ShowDialog, NewSession, ParentWindowHandle and NoMailbox are ignored here, and
        /// a profile name that is not yet known is made on the spot with a Unicode PST as its
        /// default store. Redemption instead logs on to an existing MAPI profile and fails for one
        /// that does not exist.
        /// </summary>
        public void Logon(object ProfileName, object Password, object ShowDialog, object NewSession, object ParentWindowHandle, object NoMailbox)
        {
            string name = ProfileName as string;
            if (string.IsNullOrEmpty(name))
                throw new COMException("No profile name", Mapi.MAPI_E_NOT_FOUND);
            lock (profiles)
            {
                if (!profiles.ContainsKey(name))
                    AddProfile(name, TxStoreKind.skPstUnicode);
                stores = profiles[name];
            }
        }

        public RDOStores Stores
        {
            get { return LoggedOn(); }
        }

        public RDOProfiles Profiles
        {
            get { lock (profiles) return new RDOProfiles(profileOrder.ToList()); }
        }

        public RDOTimeZones TimeZones
        {
            get { return RDOTimeZones.All; }
        }

        public RDOStore GetStoreFromID(string EntryID, object Flags = null)
        {
            RDOStore store = LoggedOn().Find(EntryID);
            if (store == null)
                throw Mapi.NotFound("Store " + EntryID);
            return store;
        }

        public RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType)
        {
            return LoggedOn().DefaultStore.GetDefaultFolder(FolderType);
        }

        private RDOStores LoggedOn()
        {
            if (stores == null)
                throw new COMException("Not logged on", unchecked((int)0x80040111));
            return stores;
        }
    }

    public class RDOProfiles
    {
        private readonly List<string> names;

        internal RDOProfiles(List<string> names)
        {
            this.names = names;
        }

        public int Count
        {
            get { return names.Count; }
        }

        /// <summary>1-based, as in Redemption.</summary>
        public string this[int index]
        {
            get { return names[index - 1]; }
        }
    }

    public class RDOStores
    {
        private readonly List<RDOStore> stores = new List<RDOStore>();

        internal RDOStores(string profile, TxStoreKind defaultStoreKind)
        {
            bool pst = defaultStoreKind == TxStoreKind.skPstAnsi || defaultStoreKind == TxStoreKind.skPstUnicode;
            DefaultStore = pst ? new RDOPstStore(profile + ".pst", profile, defaultStoreKind) : new RDOStore(profile, defaultStoreKind);
            stores.Add(DefaultStore);
        }

        public RDOStore DefaultStore { get; private set; }

        /// <summary>
        /// No file is created or opened at Path, unlike Redemption, which adds a PST file to the
        /// profile. Format is ignored, so the store is always of kind skPstUnicode.
        /// </summary>
        public RDOPstStore AddPSTStore(string Path, object Format = null, object DisplayName = null)
        {
            var store = new RDOPstStore(Path, DisplayName as string ?? System.IO.Path.GetFileNameWithoutExtension(Path), TxStoreKind.skPstUnicode);
            lock (stores) stores.Add(store);
            return store;
        }

        internal RDOStore Find(string entryID)
        {
            lock (stores) return stores.Find(x => x.EntryID == entryID);
        }
    }

    public class RDOStore : IRDOStore
    {
        private readonly RDOFolder calendar;
        private readonly RDOFolder contacts;

        internal RDOStore(string name, TxStoreKind kind)
        {
            EntryID = Mapi.NewEntryID();
            StoreKind = kind;
            IPMRootFolder = new RDOFolder(this, null, "Top of Information Store", null);
            calendar = IPMRootFolder.Folders.Add("Calendar", "IPM.Appointment");
            contacts = IPMRootFolder.Folders.Add("Contacts", "IPM.Contact");
        }

        public string EntryID { get; private set; }
        public TxStoreKind StoreKind { get; private set; }
        public RDOFolder IPMRootFolder { get; private set; }

        /// <summary>
        /// Only the calendar and contacts folders exist in this stub. Any other default folder
        /// type, which Redemption would return, throws MAPI_E_NOT_FOUND here.
        /// </summary>
        public RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType)
        {
            switch (FolderType)
            {
                case rdoDefaultFolders.olFolderCalendar:
                    return calendar;
                case rdoDefaultFolders.olFolderContacts:
                    return contacts;
            }
            throw Mapi.NotFound("Default folder " + FolderType);
        }

        public RDOMail GetMessageFromID(string EntryID, object Flags = null)
        {
            RDOMail mail = IPMRootFolder.AllFolders().SelectMany(f => f.Items.Snapshot()).FirstOrDefault(m => m.EntryID == EntryID);
            if (mail == null)
                throw Mapi.NotFound("Message " + EntryID);
            return mail;
        }

        public RDOFolder GetFolderFromID(string EntryID, object Flags = null)
        {
            RDOFolder folder = IPMRootFolder.AllFolders().FirstOrDefault(f => f.EntryID == EntryID);
            if (folder == null)
                throw Mapi.NotFound("Folder " + EntryID);
            return folder;
        }
    }

    public class RDOPstStore : RDOStore
    {
        internal RDOPstStore(string path, string name, TxStoreKind kind) : base(name, kind)
        {
            PstPath = path;
        }

        public string PstPath { get; private set; }

        /// <summary>The default folders are made with the store, so the tree is already valid.</summary>
        public void ValidateIPMTree()
        {
        }
    }
}
