/*
 * Pairs a GALLALIA zone name with an RDO time zone id, which is filled in later when null, and an
 * offset in seconds.
 */
namespace Utility
{
    class GALLALIATimeZoneInfo
    {
        public string sGALLALIAName; //M2K的名稱
        public string sRDOId; //RDO的名稱
        public int nOffset; //時間差

        public GALLALIATimeZoneInfo(string name, string id, int offset)
        {
            sGALLALIAName = name;
            sRDOId = id;
            nOffset = offset;
        }
    }
}
