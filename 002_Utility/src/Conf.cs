/*
 * Holds the application's settings as a data contract that is saved to a file as serialized text
 * and read back from it. The constructor sets the defaults. loadFromFile deserializes a file and
 * then copies the result onto the existing instance through cloneConf, and saveToFile serializes
 * the current values. Because loading writes into an already constructed object, cloneConf can
 * fall back to the defaults when the notification flag is missing or the retry count is not
 * positive.
 */
using System;
using System.Runtime.Serialization;

namespace Utility
{
    [DataContract]
    public class Conf
    {
        [DataMember] public int nLastSyncStartTime; //上一次開始同步時間
        [DataMember] public LogLevel nLogLevel; //log等級
        [DataMember] public Boolean bShowMinimizeAlert; //最小化是否顯示警告訊息
        /// <summary>
        /// Stored under the name nSyncIntervalIndex, so a file must use that key for this field to
        /// be read back.
        /// </summary>
        [DataMember(Name = "nSyncIntervalIndex")] public int nCalendarSyncIntervalIndex; //calendar同步間隔
        [DataMember] public Boolean bRunStartup; //自動同步
        [DataMember] public Boolean bDefaultMode; //掛載Default calendar
        [DataMember] public Boolean bCalendarOneWayMode;
        [DataMember] public Boolean bContactOneWayMode;
        [DataMember] public Boolean bCompatibilityMode; //相容模式
        /// <summary>
        /// Nullable so that a value missing from the file can be told apart from false; cloneConf
        /// turns null into true.
        /// </summary>
        [DataMember] public Boolean? bNotificationMode;
        [DataMember] public Boolean bEncryptedConnectionMode;
        [DataMember] public Boolean bDelayContactSync;
        [DataMember] public int nRetryCount;
        [DataMember] public int nContactSyncIntervalIndex;

        public Conf() //default conf
        {
            nLastSyncStartTime = -1;
            nLogLevel = LogLevel.INFO;
            bShowMinimizeAlert = true;
            nCalendarSyncIntervalIndex = 1;
            bRunStartup = true;
            bDefaultMode = false;
            bCalendarOneWayMode = false;
            bContactOneWayMode = false;
            bCompatibilityMode = false;
            bNotificationMode = true;
            bEncryptedConnectionMode = false;
            bDelayContactSync = false;
            nRetryCount = 3;
            nContactSyncIntervalIndex = 1;
        }

        public Boolean loadFromFile(String path)
        {
            //讀檔
            var readText = Util.readFromFile(path, false);
            if (String.IsNullOrWhiteSpace(readText)) return false;//讀取失敗

            //轉換成conf
            var conf = Util.Deserialize<Conf>(readText);
            cloneConf(conf);

            return true; //讀取成功
        }

        public Boolean saveToFile(String path)
        {
            return Util.writeToFile(Util.Serialize(this), path, false);
        }

        public void cloneConf(Conf conf)
        {
            nLastSyncStartTime = conf.nLastSyncStartTime;
            nLogLevel = conf.nLogLevel;
            bShowMinimizeAlert = conf.bShowMinimizeAlert;
            nCalendarSyncIntervalIndex = conf.nCalendarSyncIntervalIndex;
            bRunStartup = conf.bRunStartup;
            bDefaultMode = conf.bDefaultMode;
            bCalendarOneWayMode = conf.bCalendarOneWayMode;
            bContactOneWayMode = conf.bContactOneWayMode;
            bCompatibilityMode = conf.bCompatibilityMode;
            bNotificationMode = conf.bNotificationMode ?? true;
            bEncryptedConnectionMode = conf.bEncryptedConnectionMode;
            bDelayContactSync = conf.bDelayContactSync;
            // A retry count of zero or less keeps the current value. For example, a file holding 0
            // leaves a freshly constructed Conf at 3.
            nRetryCount = conf.nRetryCount > 0 ? conf.nRetryCount : nRetryCount ;
            nContactSyncIntervalIndex = conf.nContactSyncIntervalIndex;
        }
    }
}
