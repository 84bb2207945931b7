/*
 * Kinds of contact values, grouped by hundreds: 0 to 3 are general labels, the 100s phone kinds
 * and the 200s instant-messaging services. NONE is zero, the default value of the enum.
 */
namespace QuaroNix
{
    public enum M2KPType
    {
        /// <summary>
        ///     default
        /// </summary>
        NONE = 0,
        HOME = 1,
        WORK = 2,
        CUSTOM = 3,

        //M2KPType for Phone  
        PHONE = 100,
        TEL = 101,
        HOME_TEL = 102,
        WORK_TEL = 103,
        CELL = 104,
        HOME_CELL = 105,
        WORK_CELL = 106,
        FAX = 107,
        HOME_FAX = 108,
        WORK_FAX = 109,

        // sub for IM        
        IM = 200,
        ICQ = 201,
        AIM = 202,
        MSN = 203,
        SKYPE = 204,
        YAHOO = 205,
        QQ = 206,
        JABBER = 207
    }
}
