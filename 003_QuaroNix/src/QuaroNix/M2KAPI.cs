/*
 * Wraps the server's contact API: every call is a form POST to cgi_api whose JSON reply has a
 * status and a data part, and status code 0 means success. invoke sends one request with the
 * session cookie added and unwraps the reply through parseResponse, while batchInvoke sends many
 * requests in a single POST. A static cache keyed by contact_id, filled by loadCache or setCache
 * and emptied by clearCache, lets getContact skip the network when asked. Failures are logged and
 * come back as null or false, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Net;
using System.Runtime.Serialization.Json;
using Utility;
using System.Linq;
using System.Web;

namespace QuaroNix
{
    public static class M2KAPI
    {
        public delegate void CallBack(string adbId);
        /// <summary>
        /// Number of ContactGet requests setCache packs into each batched POST.
        /// </summary>
        public static int batchCount = 100;
        /// <summary>
        /// Shared by all callers and kept across calls until clearCache; keys are contact_id
        /// values.
        /// </summary>
        private static Dictionary<string, GALLALIAContact> cacheDict = new Dictionary<string, GALLALIAContact>();

        public static void clearCache()
        {
            cacheDict.Clear();
        }

        public static void loadCache(string adbId)
        {
            // A null body means the GET failed, and the cache is left as it was.
            var body = Util.GET(GALLALIAUtil.uri?.ToString() + "cgi-bin/entry_cache?abid=" + adbId, GALLALIAUtil.cookies);
            if (body == null)
                return;

            List<M2KAPIResult<GALLALIAContact>> ret = null;
            try
            {
                ret = Util.Deserialize<List<M2KAPIResult<GALLALIAContact>>>(body);
            }
            catch
            {
                ret = null;
            }

            if(ret == null)
                return;
            foreach(var res in ret)
            {
                // Only successful items are cached; Add throws if that contact_id is already
                // present.
                if (res.status.code == 0)
                    cacheDict.Add(res.data.contact_id, res.data);
            }

        }

        /// <summary>
        /// Ids already cached are skipped, the rest go out in batches, and updateProgress runs once
        /// per batch. With 250 new ids and batchCount 100 that is 3 batches; with
        /// cacheProgressCount 5 the last loop adds 2 more calls so the caller's count always
        /// reaches 5.
        /// </summary>
        public static void setCache(string adbId, List<string> list, int cacheProgressCount = 0, CallBack updateProgress = null)
        {
            List<NameValueCollection> paramsList = new List<NameValueCollection>();
            // The first cookie for the host is sent as the session; without any cookie nothing is
            // requested.
            CookieCollection ckc = GALLALIAUtil.cookies.GetCookies(new Uri("http://" + GALLALIAUtil.uri.Host));
            if (ckc.Count <= 0)
            {
                Log.Write(LogLevel.ERROR, "Get cookie failed.");
                return;
            }
            int progress = 0;
            foreach(var id in list)
            {
                if (cacheDict.ContainsKey(id)) continue;
                // Each request carries its own API_SESSION because batchInvoke does not add one,
                // unlike invoke.
                paramsList.Add(new NameValueCollection
                {
                    { "API_NAME",    "Contact.ContactGet" },
                    { "API_SESSION", ckc[0].Value },
                    { "adb_id",      adbId },
                    { "contact_id",  id }
                });
                if (paramsList.Count >= batchCount)
                {
                    invokeToCache(paramsList);
                    if (updateProgress != null)
                        updateProgress(adbId);
                    ++progress;
                    paramsList.Clear();
                }
            }
            // Sends the ids left over after the last full batch.
            if (paramsList.Count > 0)
            {
                invokeToCache(paramsList);
                if (updateProgress != null)
                    updateProgress(adbId);
                ++progress;
            }
            while(progress < cacheProgressCount)
            {
                if (updateProgress != null)
                    updateProgress(adbId);
                ++progress;
            }
        }

        private static void invokeToCache(List<NameValueCollection> paramsList)
        {
            // With ignoreFail set, failed items are dropped without logging; a null result means
            // the whole batch failed.
            var ret = batchInvoke<GALLALIAContact>(paramsList, true);
            if (ret == null)
                return;
            foreach (var res in ret)
            {
                // The key check keeps a repeated contact_id in one reply from making Add throw.
                if (cacheDict.ContainsKey(res.contact_id)) continue;                    
                cacheDict.Add(res.contact_id, res);            
            }
        }

        // 获取所有自己可见的通讯录列表
        public static GALLALIAAddressBook[] getAddressBookList()
        {
            var ret = invoke<GALLALIAAddressBook[]>(new NameValueCollection {
                { "API_NAME", "Contact.AddressBookListGet" }
            });

            // The null is still returned, so callers must check it.
            if (ret == null) Log.Write(LogLevel.ERROR, "get gallalia address book list failed");

            return ret;
        }

        // 获取联系人列表
        public static List<GALLALIAAddressBookEntry> getEntryList(string adbId)
        {
            List<GALLALIAAddressBookEntry> entryList = null;
            // Ids starting with "PA" first try the entry cache listing, and the reply is parsed
            // only when, after leading whitespace, it begins like JSON; a skipped or failed parse
            // falls back to the API call below.
            if (adbId.StartsWith("PA"))
            {
                var ret = Util.GET(GALLALIAUtil.uri?.ToString() + "cgi-bin/entry_cache?list=1&abid=" + adbId, GALLALIAUtil.cookies);
                if(ret != null)
                {
                    string tmp = ret.TrimStart();
                    if (tmp.StartsWith("{") || tmp.StartsWith("["))
                    {
                        entryList = parseResponse<List<GALLALIAAddressBookEntry>>(ret);
                    }
                    else
                    {
                        Log.Write(LogLevel.DEBUG, "Skip to parse entry cache for {0}", adbId);
                    }
                }
            }

            // An empty adbId is replaced by the account's email address.
            if(entryList == null)
                entryList = invoke<List<GALLALIAAddressBookEntry>>(new NameValueCollection {
                    { "API_NAME",  "Contact.AddressBookEntryListGet" },
                    { "id_type",   "id" },
                    { "adb_id",    adbId != "" ? adbId : Settings.account.sEmail }
            });

            // 去掉根目录和群组条目
            if (entryList != null)
            {
                // Entries with an empty parent_id are roots; groups are dropped too, so only
                // contacts and directories remain.
                entryList.RemoveAll((x) => x.parent_id == "" || //root directory
                                          x.type == "group");
            }
            else Log.Write(LogLevel.ERROR, "get entry list failed, adb: {0}", adbId);

            return entryList;
        }

        // Get the root directory entry of specified addressbook.
        public static GALLALIAAddressBookEntry getRootDirectoryEntry(string adbId)
        {
            // The recursive directory listing is taken to start with the root, and only element 0
            // is used.
            GALLALIAAddressBookEntry[] directoryList = invoke<GALLALIAAddressBookEntry[]>(new NameValueCollection {
                { "API_NAME",  "Contact.AddressBookEntryListGet" },
                { "entry_type",  "directory" },
                { "recursive", "1" },
                { "adb_id",    adbId != "" ? adbId : Settings.account.sEmail }
            });

            if (directoryList == null || directoryList.Length < 1)
            {
                Log.Write(LogLevel.ERROR, "get root directory failed, adb: {0}", adbId);
                return null;
            }

            return directoryList[0];
        }

        // 获取目录信息
        public static GALLALIADirectory getDirectory(string adbId, string folderId)
        {
            GALLALIADirectory directory = invoke<GALLALIADirectory>(new NameValueCollection {
                { "API_NAME",  "Contact.ContactFolderGet" },
                { "adb_id",    adbId },
                { "folder_id", folderId }
            });

            if (directory == null) Log.Write(LogLevel.ERROR, "get gallalia directory failed, adb: {0}, directory: {1}", adbId, folderId);

            return directory;
        }

        // 添加目录
        public static string addDirectory(string adbId, string parentId, string name)
        {
            string folderId = invoke<string>(new NameValueCollection {
                { "API_NAME",  "Contact.ContactFolderAdd" },
                { "adb_id",    adbId },
                { "parent_id", parentId },
                { "nick",      name }
            });

            // A folder id must start with 'D'; any other reply counts as a failure and gives null.
            if (folderId == null || folderId[0] != 'D')
            {
                Log.Write(LogLevel.ERROR, "add gallalia directory failed, adb: {0}, parent: {1}", adbId, parentId);
                return null;
            }

            return folderId;
        }

        // 修改目录
        public static bool updateDirectory(string adbId, string folderId, string name)
        {
            // True only when the server's status code is 0; see invoke.
            bool ret = invoke<bool>(new NameValueCollection {
                { "API_NAME",  "Contact.ContactFolderModify" },
                { "adb_id",    adbId },
                { "folder_id", folderId },
                { "nick",      name },
            });

            if (!ret) Log.Write(LogLevel.ERROR, "update gallalia directory failed, adb: {0}, directory: {1}", adbId, folderId);

            return ret;
        }

        // 删除目录
        public static bool deleteDirectory(string adbId, string folderId)
        {
            bool ret = invoke<bool>(new NameValueCollection {
                { "API_NAME",  "Contact.ContactFolderDelete" },
                { "adb_id",    adbId },
                { "folder_id", folderId },
            });

            if (!ret) Log.Write(LogLevel.ERROR, "delete gallalia directory failed, adb: {0}, directory: {1}", adbId, folderId);

            return ret;
        }

        // 获取联系人
        public static GALLALIAContact getContact(string adbId, string contactId, bool useCache = false)
        {
            GALLALIAContact contact = null;
            // A cache miss falls through to the API, and the fetched contact is not stored in the
            // cache.
            if(useCache && cacheDict.TryGetValue(contactId, out contact))
            {
                return contact;
            }
            else             
            {
                contact = invoke<GALLALIAContact>(new NameValueCollection {
                    { "API_NAME",  "Contact.ContactGet" },
                    { "adb_id",    adbId },
                    { "contact_id", contactId },
                });

                if (contact == null)
                {
                    Log.Write(LogLevel.ERROR, "get gallalia contact failed, adb: {0}, contact: {1}", adbId, contactId);
                    return null;
                }

                return contact;
            }
        }

        // 添加新联系人
        public static string addContact(string adbId, string parentId, NameValueCollection contactParams)
        {
            // The copy keeps the caller's collection free of the added keys, including the
            // API_SESSION that invoke adds.
            string ret = invoke<string>(new NameValueCollection(contactParams) {
                { "API_NAME",  "Contact.ContactAdd" },
                { "adb_id",    adbId },
                { "parent_id", parentId }
            });

            // New contact ids must start with 'C'; any other reply counts as a failure.
            if (ret == null || ret[0] != 'C')
            {
                Log.Write(LogLevel.ERROR, "add gallalia contact failed, adb: {0}, parent: {1}", adbId, parentId);
                return null;
            }

            return ret;
        }

        // 修改联系人
        public static bool updateContact(string adbId, string contactId, NameValueCollection contactParams)
        {
            // Add would append a second value to a key already present, so contact_id is set
            // through the indexer and replaces any value in contactParams.
            var form = new NameValueCollection(contactParams);
            form.Add("API_NAME", "Contact.ContactModify");
            form.Add("adb_id", adbId);
            form["contact_id"] = contactId;

            bool ret = invoke<bool>(form);

            if (!ret) Log.Write(LogLevel.ERROR, "update gallalia contact failed, adb: {0}, contact: {1}", adbId, contactId);

            return ret;
        }

        // 删除联系人
        public static bool deleteContact(string adbId, string contactId)
        {
            bool ret = invoke<bool>(new NameValueCollection {
                { "API_NAME",  "Contact.ContactDelete" },
                { "adb_id",    adbId },
                { "contact_id", contactId },
            });

            if (!ret) Log.Write(LogLevel.ERROR, "delete gallalia contact failed, adb: {0}, contact: {1}", adbId, contactId);

            return ret;
        }

        // 移动条目
        public static bool moveEntry(string adbId, string parentId, string entryId)
        {
            bool ret = invoke<bool>(new NameValueCollection {
                { "API_NAME",  "Contact.EntryMove" },
                { "adb_id",    adbId },
                { "parent_id", parentId },
                { "entry_id",  entryId }
            });

            if (!ret) Log.Write(LogLevel.ERROR, "move gallalia entry failed, adb: {0}, dest: {1}, entry:{2}", adbId, parentId, entryId);

            return ret;
        }

        // 批量操作并获得结果集
        // 如果ignoreFail是true代表着即使返回值对应一个错误也继续
        private static List<T> batchInvoke<T>(List<NameValueCollection> paramsList, bool ignoreFail = false)
        {
            // Requests are joined into one body with their keys repeated, e.g.
            // "API_BATCH=1&API_NAME=a&...&API_NAME=b&...".
            string requestBody = "API_BATCH=1";
            foreach (var requestParams in paramsList)
            {
                requestBody += "&" + ConstructQueryString(requestParams);
            }

            Log.Write(LogLevel.DEBUG, "batch invoke gallalia api, request: {0}", maskSession(requestBody));

            string responseBody = Util.POST(GALLALIAUtil.uri, "/cgi-bin/cgi_api", requestBody, GALLALIAUtil.cookies);

            Log.Write(LogLevel.DEBUG, "batch invoke gallalia api, response: {0}", responseBody);

            List<M2KAPIResult<T>> ret = null;

            try
            {
                ret = Util.Deserialize<List<M2KAPIResult<T>>>(responseBody);
            }
            catch
            {
                ret = null;
            }

            // A reply that cannot be deserialized gives null for the whole batch; it is logged
            // only when ignoreFail is false.
            if (ret == null)
            {
                if (!ignoreFail) Log.Write(LogLevel.ERROR, "deserialize response failed, response: {0}", responseBody);
                return null;
            }

            var dataList = new List<T>();
            foreach (var res in ret)
            {
                // Failed items are left out even when ignoreFail is false, so the list can be
                // shorter than paramsList.
                if (res.status.code != 0)
                {
                    if (!ignoreFail) Log.Write(LogLevel.ERROR, "invoke api error, code: {0}, message: {1}", res.status.code, res.status.message);
                }
                else
                {
                    dataList.Add(res.data);
                }
            }

            return dataList;
        }

        // 请求API并解析结果
        private static T invoke<T>(NameValueCollection requestParams)
        {
            // The session value is the first cookie the container holds for the host over http.
            CookieCollection ckc = GALLALIAUtil.cookies.GetCookies(new Uri("http://" + GALLALIAUtil.uri.Host));
            if (ckc.Count <= 0)
            {
                Log.Write(LogLevel.ERROR, "Get cookie failed.");
                return default(T);
            }
            // Add changes the passed collection; every caller here builds a new one or passes a
            // copy.
            requestParams.Add("API_SESSION", ckc[0].Value);

            string requestBody = ConstructQueryString(requestParams);

            Log.Write(LogLevel.DEBUG, "invoke gallalia api, request: {0}", maskSession(requestBody));

            string responseBody = Util.POST(GALLALIAUtil.uri, "/cgi-bin/cgi_api", requestBody, GALLALIAUtil.cookies);

            Log.Write(LogLevel.DEBUG, "invoke gallalia api, response: {0}", responseBody);

            // all API responses look like {"status": ..., "data": <actual result>}
            // bool results only report success through the status
            if (typeof(T) == typeof(bool))
            {
                // Parsing as bool? returns true on status 0 and null otherwise, so any failure
                // becomes false and the data part is ignored.
                var res = parseResponse<bool?>(responseBody);
                return (T)Convert.ChangeType(res.HasValue && res.Value, typeof(T));
            }
            else
            {
                return parseResponse<T>(responseBody);
            }
        }

        private static T parseResponse<T>(string response)
        {
            M2KAPIResult<T> ret = null;

            try
            {
                ret = Util.Deserialize<M2KAPIResult<T>>(response);
            }
            catch
            {
                ret = null;
            }

            if (ret == null)
            {
                Log.Write(LogLevel.ERROR, "deserialize response failed, response: {0}", response);
                return default(T);
            }

            // Any non-zero code turns into default(T): null for reference types, false or 0 for
            // value types.
            if (ret.status.code != 0)
            {
                Log.Write(LogLevel.ERROR, "invoke api error, code: {0}, message: {1}", ret.status.code, ret.status.message);
                return default(T);
            }
            // For bool? the data part is not read; status code 0 alone means true.
            if (typeof(T) == typeof(bool?))
            {
                return (T)(object)true;
            }
            else
            {
                return ret.data;
            }
        }

        // 构造 URL 的 query string
        private static string ConstructQueryString(NameValueCollection parameters)
        {
            List<string> items = new List<string>();

            // Only values are URL-encoded, so "nick"="a b" becomes "nick=a+b"; a key holding
            // several values is sent once, with them joined by commas.
            foreach (String name in parameters)
                items.Add(name + "=" + HttpUtility.UrlEncode(parameters[name]));
            return String.Join("&", items.ToArray());
        }

        // 日志中隐藏会话ID
        private static string maskSession(string requestBody)
        {
            // Masks up to the next '&', so each session in a batch body is hidden and the other
            // pairs stay readable.
            return Regex.Replace(requestBody, "API_SESSION=[^&]*", "API_SESSION=***");
        }
    }
}
