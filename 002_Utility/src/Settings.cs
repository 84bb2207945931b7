/*
 * Keeps the program's three settings objects in static fields and moves them between memory and
 * three files in one store folder. setStorePath or create sets the folder. load then fills each
 * field still null, or all of them on reload, and save writes the chosen ones back, so save needs
 * an earlier load. The lang property reads the account file on first use if nothing has loaded it
 * yet. create sets up a new account end to end: folders, store, login, a default sync selection,
 * saved files and a startup shortcut.
 */
using System;
using System.IO;

namespace Utility
{
    public static class Settings
    {
        public static Conf conf = null;
        public static AccountSetting account = null;
        public static SyncDataSetting syncData = null;
        private static string storePath = null;
        /// <summary>
        /// Each file name starts with a backslash and is appended straight to storePath, so the
        /// folder is kept without a trailing separator.
        /// </summary>
        private static string accountFile = "\\AccountSetting";
        private static string syncFile = "\\SyncSetting";
        private static string confFile = "\\conf";

        public static string lang
        {
            get
            {
                if (account == null)
                {
                    account = new AccountSetting();
                    account.loadFromFile(storePath + accountFile);
                }
                return account.sLanguage;
            }
        }

        public static void setStorePath(String path)
        {
            storePath = path;
        }

        /// <summary>
        /// With Reload false, objects already in memory are kept; with Reload true, all three are
        /// replaced by fresh instances and read from disk again.
        /// </summary>
        public static void load(bool Reload = false)
        {
            if (Reload || conf == null)
            {
                conf = new Conf();
                conf.loadFromFile(storePath + confFile);
            }
            if (Reload || account == null)
            {
                account = new AccountSetting();
                account.loadFromFile(storePath + accountFile);
            }
            if (Reload || syncData == null)
            {
                syncData = new SyncDataSetting();
                syncData.loadFromFile(storePath + syncFile);
            }
        }

        public enum type
        {
            all,
            conf,
            account,
            syncData
        }

        /// <summary>
        /// Each selected object writes itself through saveToFile; a field still null here, for
        /// example when load was never called, throws NullReferenceException.
        /// </summary>
        public static void save(type t = type.all)
        {
            if (t == type.all || t == type.conf)
                conf.saveToFile(storePath + confFile);
            if (t == type.all || t == type.account)
                account.saveToFile(storePath + accountFile);
            if (t == type.all || t == type.syncData)
                syncData.saveToFile(storePath + syncFile);
        }

        public static bool AccountFileExist()
        {
            return File.Exists(storePath + accountFile);
        }

        public static bool create(string email, string password, string host, string profile, string path)
        {
            try
            {
                // The store folder is always set to a subfolder of the roaming application data
                // folder, replacing any path given earlier to setStorePath.
                storePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\OutlookSync";
                if (!Directory.Exists(storePath))
                    Directory.CreateDirectory(storePath);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                // Loading without reload keeps any objects already in memory, so the account
                // values below are written onto those existing objects.
                Settings.load(false);
                account.sEmail = email;
                account.sPassword = password;
                account.sHost = host;
                account.sProfile = profile;
                account.bRememberPass = true;
                // The account fields are set before the store and login checks, so a failure here
                // or at login leaves them changed in memory but not saved.
                account.sStore = RDOUtil.createPSTStore(profile, path);
                if (account.sStore == null)
                {
                    Log.Write(LogLevel.ERROR, "set store fail.");
                    return false;
                }
                if (GALLALIAUtil.login() != GALLALIAErrorNum.SUCCESS)
                {
                    Log.Write(LogLevel.ERROR, "login fail.");
                    return false;
                }
                // The previous sync selection is replaced by one address-book entry with an empty
                // id and one personal calendar with id "1".
                syncData.adbList.Clear();
                syncData.adbList.Add("");
                syncData.SyncCalendars.Clear();
                syncData.SyncCalendars.Add(new Tuple<String, GALLALIACalendarType>("1", GALLALIACalendarType.PERSONAL));
                Settings.conf.bRunStartup = true;
                Settings.save();
                // create startup link
                String runPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "\\Lanverio\\OutlookSync\\OutlookSync.exe";

                // The executable is looked for under Program Files and then under Program Files
                // (x86); if neither holds it, no shortcut is made and create still returns true.
                if (File.Exists(runPath) == false)
                    runPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86) + "\\Lanverio\\OutlookSync\\OutlookSync.exe";

                if (File.Exists(runPath) == true)
                {
                    IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
                    IWshRuntimeLibrary.IWshShortcut shortcut = shell.CreateShortcut(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup) + "\\OutlookSync.lnk");

                    shortcut.TargetPath = runPath;
                    shortcut.WorkingDirectory = Path.GetDirectoryName(runPath);
                    shortcut.Arguments = "startup";
                    shortcut.Save();
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including from the shortcut step after the settings were saved,
                // is logged and reported as false.
                Log.Write(LogLevel.ERROR, "create fail. {0}", e.ToString());
                return false;
            }
        }
    }
}
