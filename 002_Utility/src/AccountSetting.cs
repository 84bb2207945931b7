/*
 * Holds one user's mail account settings (email, password, server host, mail profile, store ID, UI
 * language, remember-password flag, token and employee ID) and round-trips them through a
 * serialized file. The constructor starts from defaults. loadFromFile copies a deserialized
 * instance into this one field by field and fills a missing store ID from the profile's default
 * store. saveToFile writes the object with the password blanked unless it is to be remembered.
 * Account and domain are derived from the email rather than stored, and bValidate checks that
 * enough fields are set to sign in.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
namespace Utility
{
    /// <summary>
    /// 帳號資訊類別
    /// </summary>
    [DataContract]
    public class AccountSetting
    {
        [DataMember]
        private string _sPasswd;

        [DataMember]
        private string _sHost;

        [DataMember]
        private string _sProfile;

        [DataMember]
        private string _sStore;

        [DataMember]
        private string _sLang;

        [DataMember]
        private string _sEmail;

        [DataMember]
        private bool _bRememberPass;

        [DataMember]
        private string _sToken;

        [DataMember]
        private string _sEmployeeID;
        /// <summary>
        /// 帳號
        /// </summary>
        public string sAccount
        {
            get
            {
                // Returns the text before the first '@'; an email without '@' yields the whole
                // string.
                return _sEmail == null ? null : _sEmail.Split("@".ToCharArray())[0];
            }
        }

        /// <summary>
        /// 網域
        /// </summary>
        public string sDomain
        {
            get
            {
                if (_sEmail == null) return null;
                string[] parts = _sEmail.Split("@".ToCharArray());
                // Returns the text between the first and second '@'. With no '@' there is no
                // second part, so null is returned and bValidate fails.
                return parts.Length > 1 ? parts[1] : null;
            }
        }

        /// <summary>
        /// 郵件伺服器
        /// </summary>
        public string sMailServer
        {
            get
            {
                // Read-only alias of sHost; both read the same field.
                return _sHost;
            }
        }

        /// <summary>
        /// Email
        /// </summary>
        public string sEmail
        {
            get { return _sEmail; }
            set { _sEmail = value; }
        }

        /// <summary>
        /// 帳號密碼
        /// </summary>
        public string sPassword
        {
            get { return _sPasswd; }
            set { _sPasswd = value; }
        }

        /// <summary>
        /// 郵件伺服器主機位置
        /// </summary>
        public string sHost
        {
            get { return _sHost; }
            set { _sHost = value; }
        }

        /// <summary>
        /// Outlook profile
        /// </summary>
        public string sProfile
        {
            get { return _sProfile; }
            set { _sProfile = value; }
        }

        /// <summary>
        /// Outlook store ID (PST only)
        /// </summary>
        public string sStore
        {
            get { return _sStore; }
            set { _sStore = value; }
        }

        /// <summary>
        /// UI語系
        /// </summary>
        public string sLanguage
        {
            get { return _sLang; }
            set { _sLang = value; }
        }

        /// <summary>
        /// 是否記住密碼
        /// </summary>
        public bool bRememberPass
        {
            get { return _bRememberPass; }
            set { _bRememberPass = value; }
        }

        /// <summary>
        /// token
        /// </summary>
        public string sToken
        {
            get { return _sToken; }
            set { _sToken = value; }
        }

        /// <summary>
        /// Employee ID
        /// </summary>
        public string sEmployeeID
        {
            get
            {
                return this._sEmployeeID;
            }
            set
            {
                this._sEmployeeID = value;
            }
        }

        /// <summary>
        /// 驗證目前物件是否合法
        /// </summary>
        public bool bValidate
        {
            get
            {
                // Valid only when the account name or employee ID is non-blank, the password is
                // non-empty, and host, profile and domain are all non-blank. A whitespace-only
                // password passes because only IsNullOrEmpty is applied to it.
                return !((String.IsNullOrWhiteSpace(sAccount) && String.IsNullOrWhiteSpace(sEmployeeID)) || String.IsNullOrEmpty(sPassword) || String.IsNullOrWhiteSpace(sHost) || String.IsNullOrWhiteSpace(sProfile) || String.IsNullOrWhiteSpace(sDomain));
            }
        }

        /// <summary>
        /// 預設建構式
        /// </summary>
        public AccountSetting()
        {
            // After construction the language is zh-TW, bRememberPass is false and bValidate is
            // false until fields are set.
            setDefault();
        }

        /// <summary>
        /// 從檔案來初始化此物件
        /// </summary>
        /// <param name="path">檔案位置</param>
        /// <returns>是否成功從檔案載入</returns>
        public bool loadFromFile(string path)
        {
            // Returns false without touching this object when the file is missing or reading it
            // yields null.
            if (!File.Exists(path)) return false;
            string sResult = Util.readFromFile(path, true);
            if (sResult == null) return false;
            try
            {
                // Values are copied into this instance rather than replacing it, so existing
                // references see the loaded settings. Any exception here is logged and reported as
                // false.
                AccountSetting accountSetting = Util.Deserialize<AccountSetting>(sResult);
                this.sEmployeeID = accountSetting.sEmployeeID;
                this.sEmail = accountSetting.sEmail;
                this.sPassword = accountSetting.sPassword;
                this.sHost = accountSetting.sHost;
                this.sProfile = accountSetting.sProfile;
                this.sLanguage = accountSetting._sLang;
                this.bRememberPass = accountSetting.bRememberPass;
                this.sToken = accountSetting._sToken;
                // sProfile was assigned above, so the default store ID is looked up for the loaded
                // profile; a store ID present in the file is kept as is.
                this._sStore = accountSetting.sStore == null ? RDOUtil.getDefaultStoreId(_sProfile) : accountSetting.sStore;
                return true;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.ERROR, "load account content failed, Exception: {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// 更新Outlook目前Profile使用的store，若發現pst檔不存在，則使用該路徑新建一個
        /// </summary>
        /// <param name="appPath">application path</param>
        /// <returns>是否取得儲存區</returns>
        public bool updateStore(string appPath)
        {
            // If the profile already has a PST store, its default store ID is used. Otherwise a
            // new store is created for the profile, with appPath passed to createPSTStore.
            if (RDOUtil.checkPSTStore(_sProfile))
            {
                _sStore = RDOUtil.getDefaultStoreId(_sProfile);
            }
            else
            {
                _sStore = RDOUtil.createPSTStore(_sProfile, appPath);
            }
            // True only when a store ID was obtained.
            return _sStore != null;
        }

        /// <summary>
        /// 儲存帳號設定檔到檔案
        /// </summary>
        /// <param name="filePath">檔案路徑</param>
        /// <returns></returns>
        public bool saveToFile(string filePath)
        {
            // The password is blanked only while serializing and restored right after. The
            // in-memory object keeps it, while the file holds an empty password when bRememberPass
            // is false.
            string oriPass = _sPasswd;
            if (!bRememberPass)
            {
                _sPasswd = "";
            }
            string sJson = Util.Serialize<AccountSetting>(this);
            _sPasswd = oriPass;
            return Util.writeToFile(sJson, filePath, true);
        }

        /// <summary>
        /// 設定為預設值
        /// </summary>
        private void setDefault()
        {
            // Language defaults to zh-TW and every other string to null.
            _sEmployeeID = null;
            _sEmail = null;
            _sPasswd = null;
            _sHost = null;
            _sProfile = null;
            _sStore = null;
            _sLang = "zh-TW";
            _bRememberPass = false;
            _sToken = null;
        }
    }
}
