/*
 * Data contracts for the JSON that M2KAPI sends and receives: the status and data wrapper of every
 * reply, a contact with its list-valued properties, and the address value used inside them.
 * GALLALIAContact also builds the same "path#id" key that GALLALIAAddressBookEntry builds, so a
 * full contact and its list entry map to one local item.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Utility;
using System.Web;

namespace QuaroNix
{
    // 联系人属性(值/类型/自定义类型/是否首选)
    [DataContract]
    [KnownType(typeof(GALLALIAAddress))]
    public class GALLALIAProperty<T>
    {
        /// <summary>
        /// Held as an int, not a bool, to match the JSON the server sends.
        /// </summary>
        [DataMember]
        public int is_pref;                 // 是否是联通录联系人中的"首选联系方式"
        [DataMember]
        public string property_type;        // 联系人属性类型
        [DataMember]
        public string custom_type;          // 联系人属性自定义类型
        [DataMember]
        public T value;                     // 联系人属性
    }


    /// <summary>
    /// Value type used for GALLALIAProperty in GALLALIAContact.address, named as a known type on
    /// GALLALIAProperty for the serializer.
    /// </summary>
    [DataContract]
    public class GALLALIAAddress
    {
        [DataMember]
        public string country;
        [DataMember]
        public string zip;
        [DataMember]
        public string prefecture;
        [DataMember]
        public string city;
        [DataMember]
        public string address;
    }


    // API调用返回封装
    [DataContract]
    public class M2KAPIStatus
    {
        [DataMember]
        public int code;
        [DataMember]
        public string message;
    }


    /// <summary>
    /// Every reply has this shape; M2KAPI treats status.code 0 as success and only then reads data.
    /// </summary>
    [DataContract]
    public class M2KAPIResult<T>
    {
        [DataMember]
        public M2KAPIStatus status;
        /// <summary>
        /// Its type depends on the call: an id string, an entry list, a contact, or unused for
        /// calls that return only success.
        /// </summary>
        [DataMember]
        public T data;
    }

    // 联系人
    [DataContract]
    public class GALLALIAContact
    {
        [DataMember]
        public int mtime;    // Timestamp of last modification.
        [DataMember]
        public string contact_id;
        [DataMember]
        public string nick;
        [DataMember]
        public string parent_id;
        [DataMember]
        public string name;
        [DataMember]
        public string lname;
        [DataMember]
        public string gender;
        [DataMember]
        public string birth;
        [DataMember]
        public string memo;
        [DataMember]
        public string occupation;
        [DataMember]
        public string orgname;
        [DataMember]
        public string dept;
        [DataMember]
        public string title;
        [DataMember]
        public List<GALLALIAProperty<string>> email;
        [DataMember]
        public List<GALLALIAProperty<string>> tel;
        [DataMember]
        public List<GALLALIAProperty<GALLALIAAddress>> address;
        [DataMember]
        public List<GALLALIAProperty<string>> url;
        [DataMember]
        public List<GALLALIAProperty<string>> im;
        [DataMember]
        public List<GALLALIAProperty<string>> custom;

        /// <summary>
        /// Unlike GALLALIAAddressBookEntry.statusId, this has no type check and returns contact_id
        /// for a null or empty parent_id. Parent "/a/b@x" with contact_id "C1" gives "/a/b#C1".
        /// </summary>
        public string statusId
        {
            get
            {
                // A parent_id starting with '/' names a local folder path.
                if (!string.IsNullOrEmpty(parent_id) &&
                    parent_id[0] == '/')
                {
                    int pos = parent_id.IndexOf('@');
                    string rdoid = pos >= 0 ? parent_id.Substring(0, pos) : parent_id;
                    return rdoid + "#" + contact_id;
                }
                else
                {
                    return contact_id;
                }
            }
        }
    }
}
