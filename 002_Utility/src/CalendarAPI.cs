/*
 * Sends calendar requests to the GALLALIA server and turns its result envelope into a typed value.
 * The four public verbs differ only in the HTTP method and whether a body is sent (Get sends
 * none). Each goes through invoke, which sends to the calsrv endpoint with the shared GALLALIAUtil
 * cookies, then parseResponse, which checks the result code and picks the payload by type.
 * Failures are logged and return default(T), so callers see null, zero or false instead of an
 * exception.
 */
using System;

namespace Utility
{
    public static class CalendarAPI
    {
        public static T Get<T>(string path)
        {
            return invoke<T>("GET", path, null);
        }
        public static T Post<T>(string path, string content)
        {
            return invoke<T>("POST", path, content);
        }
        public static T Put<T>(string path, string content)
        {
            return invoke<T>("PUT", path, content);
        }
        public static T Delete<T>(string path, string content)
        {
            return invoke<T>("DELETE", path, content);
        }

        private static T invoke<T>(string method, string path, string content)
        {
            try
            {
                Log.Write(LogLevel.DEBUG, "invoke calendar api, request path: {0}, request content: {1}", path, content);
                // Because the appended path starts with '/', the Uri constructor replaces any path
                // on GALLALIAUtil.uri and keeps only its scheme, host and port.
                string response = Util.transmitForm(
                    new Uri(GALLALIAUtil.uri, "/cgi-bin/cal/calsrv" + path).ToString(),
                    content,
                    method,
                    GALLALIAUtil.cookies
                    );
                Log.Write(LogLevel.DEBUG, "invoke calendar api, response: {0}", response);

                // A bool result is parsed as bool? so a failure can be told apart. Null from a bad
                // parse or error code becomes false; a success becomes true.
                if (typeof(T) == typeof(bool))
                {
                    bool? result = parseResponse<bool?>(response);
                    return (T)Convert.ChangeType(result.HasValue && result.Value, typeof(T));
                }
                return parseResponse<T>(response);

            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "invoke calendar api failed, exception: {0}", e.ToString());
                return default(T);
            }
        }

        private static T parseResponse<T>(string response)
        {
            GALLALIACalResult result = null;
            try
            {
                // A deserialization exception is treated the same as a null result.
                result = Util.Deserialize<GALLALIACalResult>(response);
            }
            catch
            {
                result = null;
            }

            if (result == null)
            {
                Log.Write(LogLevel.ERROR, "deserialize response failed, response: {0}", response);
                return default(T);
            }

            if (result.RspCode != GALLALIAResultNo.SUCCESS)
            {
                Log.Write(LogLevel.ERROR, "invoke api error, code: {0}, message: {1}", result.RspCode, result.sRspMsg);
                return default(T);
            }

            // For bool? a success code alone means true, whatever payload came back.
            if (typeof(T) == typeof(bool?)) return (T)(object)true; //some of API don't have valid response

            // The value is taken from the first GALLALIACalResult property whose type equals T; sRspMsg
            // is skipped so that a string T does not pick up the message. If two properties share
            // a type, the first one found wins.
            foreach (System.Reflection.PropertyInfo p in typeof(GALLALIACalResult).GetProperties())
            {
                if (p.Name == "sRspMsg") continue;
                if (p.PropertyType == typeof(T))
                {
                    return (T)p.GetValue(result);
                }
            }
            return default(T);
        }
    }
}
