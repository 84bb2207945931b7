/*
 * Holds the id, etag and parent of one item on each side of a sync pairing, gallalia and rdo, plus
 * the item's type. EntryStatus groups two StatusData objects, and both classes offer copy to
 * overwrite an existing object in place.
 */
using System.Diagnostics;

namespace QuaroNix
{
    [DebuggerDisplay("{rdo.id} | {type} | {gallalia != null ? gallalia.id : \"<no-gallalia>\"}")]

    public class StatusData
    {
        public string id;
        public string etag;
        public string parent;

        /// <summary>
        /// Returns false and changes nothing for a null source; otherwise overwrites all three
        /// fields.
        /// </summary>
        public bool copy(StatusData src)
        {
            if (src == null)
                return false;

            this.id = src.id;
            this.etag = src.etag;
            this.parent = src.parent;
            return true;
        }
    }

    public class EntryStatus
    {
        public StatusData gallalia;
        public StatusData rdo;

        public EntryType type;

        /// <summary>
        /// Both sides start non-null, so lookups like x.gallalia.id do not throw on fresh entries.
        /// </summary>
        public EntryStatus()
        {
            this.gallalia = new StatusData();
            this.rdo = new StatusData();
            this.type = EntryType.directory;
        }

        /// <summary>
        /// Type defaults to directory, as in the parameterless constructor.
        /// </summary>
        public EntryStatus(string gallaliaStatusId, string rdoStatusId)
        {
            this.gallalia = new StatusData() { id = gallaliaStatusId, };
            this.rdo = new StatusData() { id = rdoStatusId, };
            this.type = EntryType.directory;
        }

        public EntryStatus(string gallaliaStatusId, string rdoStatusId, EntryType type)
        {
            this.gallalia = new StatusData() { id = gallaliaStatusId, };
            this.rdo = new StatusData() { id = rdoStatusId, };
            this.type = type;
        }

        /// <summary>
        /// Copies each side the source has, creating the target side if needed. A null source side
        /// leaves this side unchanged, and type is never copied.
        /// </summary>
        public bool copy(EntryStatus src)
        {
            if (src == null)
                return false;

            if (src.gallalia != null)
            {
                if (this.gallalia == null)
                    this.gallalia = new StatusData();
                this.gallalia.copy(src.gallalia);
            }

            if (src.rdo != null)
            {
                if (this.rdo == null)
                    this.rdo = new StatusData();
                this.rdo.copy(src.rdo);
            }

            return true;
        }
    }
}
