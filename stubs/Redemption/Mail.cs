// Stand-in for Redemption: messages (the base of appointments and contacts) and recipients.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Redemption
{
    public enum rdoMailRecipientType
    {
        olTo = 1,
        olCC = 2
    }

    public class RDOMail : IRDOMail
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal RDOMail(RDOFolder parent, string messageClass)
        {
            Parent = parent;
            MessageClass = messageClass;
            LastModificationTime = DateTime.Now;
        }

        public string EntryID { get; private set; }
        public string Subject { get; set; }
        public string MessageClass { get; set; }
        public string Body { get; set; }
        public int BodyFormat { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderName { get; set; }
        public DateTime LastModificationTime { get; private set; }
        public RDOFolder Parent { get; private set; }

        /// <summary>A MAPI property by its DASL name.</summary>
        public object this[string Name]
        {
            get { object value; return properties.TryGetValue(Name, out value) ? value : null; }
            set { properties[Name] = value; }
        }

        /// <summary>
        /// Gives the item its EntryID and a place in its folder on the first call; every call moves
        /// LastModificationTime on, by at least the second the callers compare.
        /// </summary>
        public virtual void Save()
        {
            DateTime now = DateTime.Now;
            if (EntryID != null && Math.Floor((now - LastModificationTime).TotalSeconds) < 1)
                now = LastModificationTime.AddSeconds(1);
            LastModificationTime = now;
            if (EntryID == null)
                EntryID = Mapi.NewEntryID();
            Parent.Items.Join(this);
        }

        public virtual void Delete(object DeleteFlags = null)
        {
            Parent.Items.Remove(this);
        }

        public RDOMail Move(RDOFolder DestinationFolder)
        {
            Parent.Items.Remove(this);
            Parent = DestinationFolder;
            if (EntryID != null)
                DestinationFolder.Items.Join(this);
            return this;
        }
    }

    public class RDORecipient
    {
        private readonly RDORecipients owner;

        internal RDORecipient(RDORecipients owner, string name, string address, int type)
        {
            this.owner = owner;
            Name = name;
            Address = address;
            Type = type;
        }

        public string Name { get; set; }
        public string Address { get; set; }
        public int Type { get; set; }

        public void Delete()
        {
            owner.Remove(this);
        }
    }

    public class RDORecipients : IEnumerable
    {
        private readonly List<RDORecipient> list = new List<RDORecipient>();

        public int Count
        {
            get { return list.Count; }
        }

        public RDORecipient AddEx(string Name, string Address, string AddressType, rdoMailRecipientType Type)
        {
            // AddressType is dropped in this stub. Redemption's AddEx keeps it as the recipient's
            // address type, for example SMTP or EX.
            var recipient = new RDORecipient(this, Name, Address, (int)Type);
            list.Add(recipient);
            return recipient;
        }

        public void Clear()
        {
            list.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            return list.ToList().GetEnumerator();
        }

        internal void Remove(RDORecipient recipient)
        {
            list.Remove(recipient);
        }
    }
}
