/*
 * Holds the stored sync state. StatusData records one side's id, parent and etag as of the last
 * sync. EntryStatus pairs the server side with the RDO side and the entry type, and
 * AddressBookStatus groups a root pair with its entries. The DataContract attributes let these
 * types be serialized.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Redemption;

namespace QuaroNix
{
    [DataContract]
    public class StatusData
    {
        [DataMember]
        public string id;
        [DataMember]
        public string parent;
        [DataMember]
        public string etag;

        /// <summary>
        /// Gives the last '#'-separated part of an id that starts with '/', so "/#a#42" gives "42";
        /// any other id is returned whole.
        /// </summary>
        public string gallaliaId {
            get
            {
                if (id[0] == '/'  //GALLALIA
                    && id.LastIndexOf('#') > 0) //=> /#adbId#entryId
                    return id.Substring(id.LastIndexOf('#') + 1);
                return id;
            }
        }

        public void copy<T>(T src)
        {
            // Copies every public field by reflection using this type's field list, so src must
            // have those same fields.
            GetType().GetFields().ToList().ForEach(x => x.SetValue(this, x.GetValue(src)));
        }
    }
    
    public enum EntryType
    {
        directory = 0,
        contact = 1
    }

    [DataContract]
    public class EntryStatus
    {
        [DataMember]
        public StatusData gallalia;
        [DataMember]
        public StatusData rdo;
        [DataMember]
        public EntryType type;

        public EntryStatus()
        {
            gallalia = new StatusData();
            rdo = new StatusData();
        }

        /// <summary>
        /// type keeps its default, directory.
        /// </summary>
        public EntryStatus(string gallaliaId, string rdoId)
        {
            gallalia = new StatusData { id = gallaliaId };
            rdo = new StatusData { id = rdoId };
        }
        
        public void copy(EntryStatus src)
        {
            gallalia.copy(src.gallalia);
            rdo.copy(src.rdo);
            type = src.type;
        }
    }
    
    [DataContract]
    public class AddressBookStatus
    {
        [DataMember]
        public string adbId;
        [DataMember]
        public string adbName;
        [DataMember]
        public EntryStatus root;
        [DataMember]
        public List<EntryStatus> entryList;
        public AddressBookStatus()
        {
            entryList = new List<EntryStatus>();
        }
    }
}
