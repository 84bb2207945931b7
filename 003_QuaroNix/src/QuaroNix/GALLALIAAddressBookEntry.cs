/*
 * Holds one address-book entry, a contact or a directory, as deserialized from the server's entry
 * list, and derives the keys that sync code compares with local folders and contacts. The id and
 * display values are computed on first read and cached in private fields, and statusId and etag
 * are built on each read. The statusId form "path#id" and the etag form match those that
 * GALLALIAContact and RDOEntry build.
 */
using System;
using System.Runtime.Serialization;
using Utility;

namespace QuaroNix
{
    [DataContract]
    public class GALLALIAAddressBookEntry
    {
        [DataMember]
        public string entry_id;
        [DataMember]
        public int mtime;
        [DataMember]
        public string type;
        [DataMember]
        public string adb_id;
        [DataMember]
        public string nickname;
        [DataMember]
        public string parent_id;

        /// <summary>
        /// Both caches fill on first read and are never reset, so later changes to entry_id or
        /// nickname are not reflected.
        /// </summary>
        private string _id;
        private string _display;

        // 根据字段的格式转换得到对象型的类型
        public EntryType etype
        {
            get { return type == "contact" ? EntryType.contact : EntryType.directory; }
        }

        // 条目ID
        public string id
        {
            get
            {
                if (_id == null)
                {
                    // Keeps what follows the first ')'; "x)C12" gives "C12", and with no ')'
                    // IndexOf returns -1 so the whole entry_id is kept.
                    _id = entry_id.Substring(entry_id.IndexOf(')') + 1);
                }

                return _id;
            }
        }

        // 联系人的状态ID (status#id)
        public string statusId
        {
            get
            {
                // A contact must have a non-empty parent_id here; parent "/a/b@x" with id "C1"
                // gives "/a/b#C1", and without '@' the whole parent is kept.
                if (type == "contact" && parent_id[0] == '/')
                {
                    int pos = parent_id.IndexOf('@');
                    string status = parent_id;

                    if (pos >= 0)
                    {
                        status = parent_id.Substring(0, pos);
                    }

                    return string.Format("{0}#{1}", status, id);
                }
                else
                {
                    return id;
                }
            }
        }

        // 联系人或目录的ETag
        public string etag
        {
            // Contacts change etag when mtime changes, directories only when their nickname
            // changes.
            get { return etype == EntryType.contact ? mtime.ToString() : nickname; }
        }

        // 显示名称
        // 如果nickname是状态名，再截断status路径
        public string display
        {
            get
            {
                if (_display == null)
                {
                    _display = nickname;

                    // For a directory under a '/' path, nickname "/a/b@x" becomes "b"; the check
                    // is pos > 0, so a name starting with '@' keeps it.
                    if (etype == EntryType.directory && parent_id[0] == '/')
                    {
                        int pos;
                        pos = nickname.LastIndexOf('/');
                        if (pos >= 0)
                        {
                            _display = nickname.Substring(pos + 1);
                        }
                        pos = _display.LastIndexOf('@');
                        if (pos > 0)
                        {
                            _display = _display.Substring(0, pos);
                        }
                    }
                }

                return _display;
            }
        }
    }
}
