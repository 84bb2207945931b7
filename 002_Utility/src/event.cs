/*
 * Declares data-contract types that the DataContract serializer maps to and from named members,
 * plus one plain holder class. GALLALIACalResult gathers a response code and message with optional
 * calendar, event, token, preference and config payloads, each under a lowercase member name. The
 * M2KAPI result types pair an M2KAPIStatus code with a data payload whose type differs per result
 * class. RDOEvent carries no contract attributes and only bundles an id, a modification time and
 * an appointment item.
 */
using System.Runtime.Serialization;
using Redemption;

namespace Utility
{
    [DataContract]
    public class GALLALIACalResult
    {
        [DataMember(Name = "rspCode")]
        public GALLALIAResultNo RspCode { get; set; }

        [DataMember(Name = "rspMsg")]
        public string sRspMsg { get; set; }

        [DataMember(Name = "calendars")]
        public GALLALIACalendar[] Calendars { get; set; }

        [DataMember(Name = "events")]
        public GALLALIAEvent[] Events { get; set; }

        [DataMember(Name = "event")]
        public GALLALIAEventBase Event { get; set; }

        [DataMember(Name = "token")]
        public string sToken { get; set; }

        [DataMember(Name = "preference")]
        public GALLALIAPreference Preference { get; set; }

        [DataMember(Name = "calendar")]
        public GALLALIACalendar Calendar { get; set; }

        [DataMember(Name = "config")]
        public CalSystemConfig Config { get; set; }
    }

    [DataContract]
    public class M2KAPILoginResult
    {
        /// <summary>
        /// With no Name given, the serialized member name is the field name itself, here status and
        /// data.
        /// </summary>
        [DataMember]
        public M2KAPIStatus status;

        [DataMember]
        public string data;
    }

    [DataContract]
    public class M2KAPILoginVer2Result
    {
        [DataMember]
        public M2KAPIStatus status;

        /// <summary>
        /// Unlike M2KAPILoginResult, data here is an object holding key and client_token rather
        /// than a single string.
        /// </summary>
        [DataMember]
        public M2KAPILoginData data;
    }

    [DataContract]
    public class M2KAPILoginData
    {
        [DataMember]
        public string key;
        [DataMember]
        public string client_token;
    }

    [DataContract]
    public class M2KAPIStatus
    {
        [DataMember]
        public int code;
    }

    [DataContract]
    public class M2KAPIConfResult
    {
        [DataMember]
        public M2KAPIStatus status;

        [DataMember]
        public Conf data;
    }

    [DataContract]
    public class CalSystemConfig
    {
        /// <summary>
        /// Serialized as EnableCreator, so the b prefix on the field does not appear in the member
        /// name.
        /// </summary>
        [DataMember(Name = "EnableCreator")]
        public bool bEnableCreator;
    }

    public class RDOEvent
    {
        public string id;

        public int modifyTime;

        public RDOAppointmentItem rdoItem;

        public RDOEvent(string id, int time, RDOAppointmentItem rdoItem)
        {
            this.id = id;
            modifyTime = time;
            this.rdoItem = rdoItem;
        }
    }
}
