/*
 * Base for upload objects that serialize themselves into form-encoded bodies. Subclasses override
 * getParamString and build the body from the protected helpers. Each helper returns one
 * "&name=value" fragment, or "name=value" when addAnd is false.
 */
using System;
using System.Linq;
using System.Text;

namespace Utility
{
    public class GALLALIAUploadObject
    {
        virtual public string getParamString()
        {
            return "";
        }

        /// <summary>
        /// Returns null for null, empty or whitespace content, so a caller can Append the result
        /// and the field vanishes. Non-blank values are percent-encoded with Uri.EscapeDataString.
        /// </summary>
        protected string appendStrString(string property_name, string content, bool addAnd=true)
        {
            if (String.IsNullOrWhiteSpace(content))
            {
                return null;
            }
            return String.Format("{0}{1}={2}", addAnd ? "&" : "", property_name, Uri.EscapeDataString(content));
        }
        protected string appendBoolString(string property_name, bool content, bool addAnd = true)
        {
            // Always emits lowercase true or false.
            return String.Format("{0}{1}={2}", addAnd ? "&" : "", property_name, content ? "true" : "false");
        }
        protected string appendIntString(string property_name, int content, bool addAnd = true)
        {
            return String.Format("{0}{1}={2}", addAnd ? "&" : "", property_name, content);
        }

        /// <summary>
        /// Emits four keys suffixed with n; the duration is fixed, and its + is encoded as %2B.
        /// </summary>
        protected string appendAlarmString(GALLALIAAlarm alarm, int n=1)
        {
            if (alarm == null)
            {
                return null;
            }
           
            StringBuilder sb = new StringBuilder();
            sb.Append(appendStrString("alarm_trigger" + n.ToString(), alarm.sTrigger));
            sb.Append(appendStrString("alarm_action" + n.ToString(), alarm.sAction));
            sb.Append(appendIntString("alarm_repeat" + n.ToString(), alarm.nRepeat));
            sb.Append(appendStrString("alarm_duration" + n.ToString(), "+PT0S"));

            return sb.ToString();
        }

        protected string appendAttendeeString(GALLALIAAttendee attendee, int n=1)
        {
            if (attendee == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            // Role 1 becomes REQ-PARTICIPANT and any other value becomes OPT-PARTICIPANT.
            sb.Append(appendStrString("attendee_role" + n.ToString(), attendee.nAttendee_role == 1 ? "REQ-PARTICIPANT" : "OPT-PARTICIPANT"));
            sb.Append(appendStrString("attendee_cn" + n.ToString(), attendee.sAttendee_cn));
            sb.Append(appendStrString("attendee" + n.ToString(), attendee.sAttendee));
            return sb.ToString();
        }
    }
}
