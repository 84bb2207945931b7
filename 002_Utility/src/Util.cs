/*
 * Shared helpers: JSON conversion with DataContractJsonSerializer, Unix-time conversion, string
 * checks, file reading, writing and deleting, and form-encoded HTTP requests. Failures are logged
 * and shown by a null or false return, with the reason left in the static errorNo, which no method
 * resets on success. Requests go through transmitForm. It registers a certificate check once and
 * adds the session cookie when given a container. For non-GET calls it builds the body from an
 * object's public properties with objToParam.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;
using System.Net.Security;

namespace Utility
{
    public class Util
    {
        /// <summary>
        /// Read it only after a false or null return; until the first failure it holds SUCCESS.
        /// </summary>
        public static ErrorNum errorNo = ErrorNum.SUCCESS;
        public static String userAgent = "Lanverio Utility Library";
        private static bool _init = false;

        /// <summary>
        /// Runs once per process, from transmitForm; the added callback accepts a server
        /// certificate only when no SSL policy errors are reported.
        /// </summary>
        private static void init()
        {
            if (_init == true)	// already init
                return;

            ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            _init = true;
        }

        /// <summary>
        /// Returns default(T), which is null for classes, when json is null or cannot be read; the
        /// exception is logged, not thrown.
        /// </summary>
        public static T Deserialize<T>(String json)
        {
            if (json == null)
                return default(T);
            T obj = default(T);
            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
                {
                    obj = (T)ser.ReadObject(ms);
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Deserialize failed, exception: {0}", e.ToString());
            }
            return obj;
        }

        /// <summary>
        /// Returns the UTF-8 JSON text of t, or null if serialization throws.
        /// </summary>
        public static String Serialize<T>(T t)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream())
                {
                    ser.WriteObject(ms, t);
                    sb.Append(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Serialize failed, exception: {0}", e.ToString());
                return null;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds the Unix seconds and then the offset seconds to 1970-01-01 00:00. For example,
        /// timestamp 3600 with offset 28800 gives 1970-01-01 09:00. The result has Kind
        /// Unspecified.
        /// </summary>
        public static DateTime timestamp2Datetime(long timestamp, int offset)
        {
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            dt = dt.AddSeconds(timestamp);
            return dt.AddSeconds(offset);
        }

        /// <summary>
        /// dt is first converted to UTC, where a value of Unspecified kind is treated as local. The
        /// seconds are then rounded to an int, and a time outside the Int32 range of seconds throws
        /// OverflowException.
        /// </summary>
        public static int datetime2Timestamp(DateTime dt)
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0);
            return Convert.ToInt32((dt.ToUniversalTime() - origin).TotalSeconds);
        }

        /// <summary>
        /// Null or empty gives false; otherwise the result is true only when every character is
        /// '\0', as in "\0\0".
        /// </summary>
        public static bool isStringAllNull(string str)
        {
            if (String.IsNullOrEmpty(str))
                return false;
            return str.All(c => c == '\0');
        }

        /// <summary>
        /// Null and empty count as equal to each other; any other pair uses ordinal string
        /// equality.
        /// </summary>
        public static bool isStringEqual(string str1, string str2)
        {
            if (String.IsNullOrEmpty(str1) && String.IsNullOrEmpty(str2))
                return true;
            if (str1 != str2)
                return false;
            return true;
        }

        /// <summary>
        /// A blank path or blank text fails with ERR_PARAM and nothing is written. With bEncrypt
        /// the text is encrypted to bytes first; otherwise it is written as UTF-8 text. Either way,
        /// any existing file is replaced.
        /// </summary>
        public static bool writeToFile(String str, String path, bool bEncrypt = false)
        {
            if (String.IsNullOrWhiteSpace(path))
            {
                errorNo = ErrorNum.ERR_PARAM;
                return false;
            }
            if (String.IsNullOrWhiteSpace(str))
            {
                Log.Write(LogLevel.ERROR, "Write file {0} failed with empty str", path);
                errorNo = ErrorNum.ERR_PARAM;
                return false;
            }

            try
            {
                if (bEncrypt)
                {
                    byte[] buf = Encryption.Encrypt(str);
                    System.IO.File.WriteAllBytes(path, buf);
                }
                else
                    System.IO.File.WriteAllText(path, str, System.Text.Encoding.UTF8);
            }
            catch (Exception e)
            {
                errorNo = ErrorNum.ERR_FILE;
                Log.Write(LogLevel.ERROR, "Write file {0} failed ({1})", path, e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so this also returns true in that case.
        /// </summary>
        public static bool deleteFile(String path)
        {
            if (String.IsNullOrWhiteSpace(path))
                return false;
            try
            {
                System.IO.File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                errorNo = ErrorNum.ERR_FILE;
                Log.Write(LogLevel.ERROR, "Delete file {0} failed. ({1})", path, e.ToString());
                return false;
            }
        }

        public static bool CheckFileExist(String path)
        {
            if (String.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                 return System.IO.File.Exists(path);
            }
            catch (Exception e)
            {
                errorNo = ErrorNum.ERR_FILE;
                Log.Write(LogLevel.ERROR, "Check file {0} existence failed. ({1})", path, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// A missing file returns null with ERR_FILE and is not logged; a read error is logged.
        /// With bEncrypt the bytes go through Encryption.Decrypt.
        /// </summary>
        public static String readFromFile(String path, bool bEncrypt = false)
        {
            if (String.IsNullOrWhiteSpace(path))
            {
                errorNo = ErrorNum.ERR_PARAM;
                return null;
            }
            if (System.IO.File.Exists(path))
            {
                try
                {
                    if (bEncrypt)
                        return Encryption.Decrypt(System.IO.File.ReadAllBytes(path));
                    return System.IO.File.ReadAllText(path);
                }
                catch (Exception e)
                {
                    errorNo = ErrorNum.ERR_FILE;
                    Log.Write(LogLevel.ERROR, "Read file {0} failed. ({1})", path, e.ToString());
                    return null;
                }
            }
            errorNo = ErrorNum.ERR_FILE;
            return null;
        }

        public static String GET(String URL, CookieContainer cookie = null)
        {
            return transmitForm(URL, null, "GET", cookie);
        }

        public static String POST(Uri uri, String relative, object obj, CookieContainer cookie = null)
        {
            return transmitForm(new Uri(uri, relative).ToString(), obj, "POST", cookie);
        }

        public static String transmitForm(String URL, object obj, String method, CookieContainer cookie = null)
        {
            init();
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(URL);
                request.Method = method;
                request.UserAgent = Util.userAgent;
                request.ContentType = "application/x-www-form-urlencoded";
                // 180000 ms is three minutes.
                request.Timeout = 180000;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                if (cookie != null)
                {
                    // Only the first cookie stored for the host of GALLALIAUtil.uri is sent, and
                    // always under the name "key", whatever its own name is.
                    CookieCollection cookies = cookie.GetCookies(new Uri("http://" + GALLALIAUtil.uri.Host));
                    if (cookies != null && cookies.Count > 0)
                    {
                        request.Headers[System.Net.HttpRequestHeader.Cookie] = "key=" + cookies[0].Value;
                    }
                }

                // Every method other than GET sends a body, so obj must not be null here;
                // otherwise objToParam throws and the call ends in the generic catch with
                // ERR_EXCEPTION.
                if (method != "GET")
                {
                    // The body is sent as UTF-8; ContentLength counts its bytes.
                    byte[] requestBody = Encoding.UTF8.GetBytes(objToParam(obj));
                    request.ContentLength = requestBody.Length;
                    using (Stream output = request.GetRequestStream())
                    {
                        output.Write(requestBody, 0, requestBody.Length);
                    }
                }

                StringBuilder strBuilder = new StringBuilder();
                using (StreamReader input = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    strBuilder.Append(input.ReadToEnd());
                }
                return strBuilder.ToString();
            }
            catch (WebException e)
            {
                // Any error response is closed before returning; network and HTTP status failures
                // give ERR_CONNECTION, other exceptions give ERR_EXCEPTION.
                e.Response?.Close();
                Log.Write(LogLevel.ERROR, String.Format("Exception in {0}: {1}", method, e.ToString()));
                errorNo = ErrorNum.ERR_CONNECTION;
                return null;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, String.Format("Exception in {0}: {1}", method, e.ToString()));
                errorNo = ErrorNum.ERR_EXCEPTION;
                return null;
            }
        }

        /// <summary>
        /// Builds name=value&amp; pairs from public readable int and string properties, with string
        /// values URL-encoded; zero ints and blank strings are left out, and the trailing &amp; is kept.
        /// </summary>
        private static String objToParam(object obj)
        {
            StringBuilder requestBody = new StringBuilder();
            Type type = obj.GetType();
            // A string argument is returned unchanged as the whole body.
            if (type == typeof(string))
                return Convert.ToString(obj);

            // With properties id = 5, name = "a b" and count = 0, the result is
            // "id=5&name=a%20b&". The order follows GetProperties, which does not promise
            // declaration order.
            PropertyInfo[] pInfos = type.GetProperties();
            foreach (PropertyInfo pInfo in pInfos)
            {
                // GetGetMethod returns only a public getter, so write-only properties and those
                // with a non-public getter are skipped.
                if (pInfo.GetGetMethod() == null)
                    continue;
                if (pInfo.PropertyType == typeof(int))
                {
                    if (Convert.ToInt32(pInfo.GetValue(obj, null)) != 0)
                        requestBody.Append(String.Format("{0}={1}&", pInfo.Name, pInfo.GetValue(obj, null).ToString()));
                }
                else if (pInfo.PropertyType == typeof(String))
                {
                    if (!String.IsNullOrWhiteSpace(Convert.ToString(pInfo.GetValue(obj, null))))
                        requestBody.Append(String.Format("{0}={1}&", pInfo.Name, Uri.EscapeDataString(pInfo.GetValue(obj, null).ToString())));
                }
            }
            return requestBody.ToString();
        }
    }

}
