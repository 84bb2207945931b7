/*
 * Wraps one local Redemption item, a contact or a folder, behind the same id, parent and etag
 * members the server entries offer, so the two sides can be compared. The type field decides which
 * of the two item fields is read.
 */
using Redemption;
using Utility;

namespace QuaroNix
{
    public class RDOEntry
    {
        /// <summary>
        /// Chooses which item field the properties read; the other one is not read.
        /// </summary>
        public EntryType type;

        public RDOContactItem contact;
        public RDOFolder directory;

        public string id
        {
            get { return type == EntryType.contact ? contact.EntryID : directory.EntryID; }
        }

        public string parent
        {
            get { return type == EntryType.contact ? contact.Parent.EntryID : directory.Parent.EntryID; }
        }

        /// <summary>
        /// Folders have no modification time here and report -1.
        /// </summary>
        public int mtime
        {
            get { return type == EntryType.contact ? Util.datetime2Timestamp(contact.LastModificationTime) : -1; }
        }

        // 联系人或目录的ETag
        public string etag
        {
            // Must match the etag format of GALLALIAAddressBookEntry so local and server entries
            // compare.
            get { return type == EntryType.contact ? Util.datetime2Timestamp(contact.LastModificationTime).ToString() : directory.Name; }
        }
    }
}
