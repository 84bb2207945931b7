/*
 * Checks Settings persistence, account creation, the Log files and SystemUtil.checkDup. Settings
 * is static: setStorePath chooses the folder, save writes the account, conf and sync-data parts,
 * and load(true) reads them back. For that reason each test sets a fresh directory before it
 * loads. The Log and checkDup tests work on the real file system and the process list.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Utility;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadAgain()
    {
        string dir = TestEnv.NewDir();
        Settings.setStorePath(dir);
        Settings.load(true);
        // A fresh directory has no account file until the first save.
        Assert.False(Settings.AccountFileExist());
        Settings.account.sEmail = "amy@example.test";
        Settings.account.sPassword = "secret";
        Settings.account.sProfile = "Outlook";
        Settings.account.sStore = "STORE";
        Settings.conf.bDefaultMode = true;
        Settings.syncData.adbList.Add("PA1");
        Settings.syncData.SyncCalendars.Add(Tuple.Create("1", GALLALIACalendarType.PERSONAL));
        // Called with no argument, save writes every part, as the account, conf and sync-data
        // values that come back after the reload show.
        Settings.save();

        Settings.load(true);

        Assert.True(Settings.AccountFileExist());
        Assert.Equal("amy@example.test", Settings.account.sEmail);
        Assert.Equal("STORE", Settings.account.sStore);
        Assert.True(Settings.conf.bDefaultMode);
        Assert.Equal(new[] { "PA1" }, Settings.syncData.adbList);
        Assert.Equal(GALLALIACalendarType.PERSONAL, Settings.syncData.SyncCalendars.Single().Item2);
    }

    [Fact]
    public void TheAccountFileIsEncryptedAndKeepsThePasswordOnlyWhenRemembered()
    {
        string dir = TestEnv.NewDir();
        Settings.setStorePath(dir);
        Settings.load(true);
        Settings.account.sEmail = "amy@example.test";
        Settings.account.sPassword = "secret";
        Settings.account.sStore = "STORE";
        Settings.save(Settings.type.account);
        byte[] raw = File.ReadAllBytes(Path.Combine(dir, "AccountSetting"));
        // Decoding the raw bytes as text must not reveal the address, yet Encryption.Decrypt
        // recovers it, so the file holds encrypted data.
        Assert.DoesNotContain("amy@example.test", Encoding.ASCII.GetString(raw));
        Assert.Contains("amy@example.test", Encryption.Decrypt(raw));
        // Saving does not clear the password in memory. Only the reload shows that it was left out
        // of the file, because bRememberPass was not set.
        Assert.Equal("secret", Settings.account.sPassword);
        Settings.load(true);
        Assert.Equal("", Settings.account.sPassword);

        Settings.account.sPassword = "secret";
        Settings.account.bRememberPass = true;
        Settings.save(Settings.type.account);
        Settings.load(true);
        // With bRememberPass set, the password survives the save and reload.
        Assert.Equal("secret", Settings.account.sPassword);
    }

    [Fact]
    public void CreateSetsTheAccountUpAgainstTheServer()
    {
        using (var env = new TestEnv(login: false))
        {
            string profile = "created-" + Guid.NewGuid().ToString("N");
            string pstFolder = Path.Combine(env.Dir, "pst");
            // This rooted path has no drive, so it resolves on the current drive. It must exist
            // for create to make a startup shortcut to it.
            string installed = "\\Lanverio\\OutlookSync\\OutlookSync.exe";
            Directory.CreateDirectory(Path.GetDirectoryName(installed));
            File.WriteAllText(installed, "");
            try
            {
                // create logs in with the given credentials, then sets up the profile and a PST
                // store in pstFolder. It saves settings under env.Dir in config/OutlookSync, which
                // the next lines load.
                Assert.True(Settings.create(TestEnv.Email, TestEnv.Password, env.Host, profile, pstFolder));

                string storePath = Path.Combine(env.Dir, "config", "OutlookSync");
                Settings.setStorePath(storePath);
                Settings.load(true);
                Assert.Equal(profile, Settings.account.sProfile);
                Assert.True(RDOUtil.loadProfileAndStore(profile, Settings.account.sStore));
                Assert.Equal(pstFolder + "\\amy@example.test_outlooksync.pst", RDOUtil.GetPstPath());
                // The sync data starts with one address book whose ID is the empty string, and
                // with the first personal calendar.
                Assert.Equal(new[] { "" }, Settings.syncData.adbList);
                Assert.Equal(Tuple.Create("1", GALLALIACalendarType.PERSONAL), Settings.syncData.SyncCalendars.Single());
                Assert.True(Settings.conf.bRunStartup);
                // The startup shortcut is read as text lines and must pass a startup argument.
                Assert.Contains("Arguments=startup", File.ReadAllLines("\\OutlookSync.lnk"));
            }
            finally
            {
                // These paths lie outside env.Dir, so they are removed here even when an assertion
                // fails.
                File.Delete("\\OutlookSync.lnk");
                Directory.Delete("\\Lanverio", true);
            }
        }
    }

    [Fact]
    public void CreateSavesNothingWhenLoginFails()
    {
        using (var env = new TestEnv(login: false))
        {
            // A failed login makes create return false before any account file is written.
            Assert.False(Settings.create(TestEnv.Email, "wrong", env.Host, "created-" + Guid.NewGuid().ToString("N"), env.Dir));
            Assert.False(File.Exists(Path.Combine(env.Dir, "config", "OutlookSync", "AccountSetting")));
        }
    }

    [Fact]
    public void LogWritesDatedFilesAndDropsLevelsAboveTheSetOne()
    {
        string dir = TestEnv.NewDir();
        Log.setLogFile(Path.Combine(dir, "log"));
        // With the level at WARN, ERROR is written and INFO is dropped, so only levels at or more
        // severe than the set one are kept.
        Log.Level = LogLevel.WARN;
        Log.Write(LogLevel.ERROR, "kept {0}", 1);
        Log.Write(LogLevel.INFO, "dropped {0}", 2);
        // The level is set back so that logging in later tests is not cut short.
        Log.Level = LogLevel.DEBUG;

        // Each log file name is the base path plus today's date in the form .yyyyMMdd.
        string text = File.ReadAllText(Path.Combine(dir, "log" + DateTime.Now.ToString(".yyyyMMdd")));
        Assert.Contains("ERROR", text);
        Assert.Contains("kept 1", text);
        Assert.DoesNotContain("dropped", text);
    }

    [Fact]
    public void LogsOlderThan30DaysAreDeleted()
    {
        string dir = TestEnv.NewDir();
        Log.setLogFile(Path.Combine(dir, "log"));
        string old = Path.Combine(dir, "log" + DateTime.Today.AddDays(-31).ToString(".yyyyMMdd"));
        string recent = Path.Combine(dir, "log" + DateTime.Today.AddDays(-30).ToString(".yyyyMMdd"));
        string undated = Path.Combine(dir, "log.old");
        string other = Path.Combine(dir, "status.db");
        // Every file gets a write time 40 days back, so any survivor must be kept because of its
        // name and not its file time.
        foreach (string f in new[] { old, recent, undated, other })
        {
            File.WriteAllText(f, "");
            File.SetLastWriteTime(f, DateTime.Today.AddDays(-40));
        }

        // 31 days old is past the limit and 30 is not. A base-named file with no date is also
        // removed, while a file with a different name is left alone.
        Log.deleteExpiredLog();

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.False(File.Exists(undated));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void CheckDupFindsAnotherProcessOfTheSameProgramAndUser()
    {
        // No other process of the same program runs yet, so this is false.
        Assert.False(SystemUtil.checkDup());
        // A second process under this process's image name: the server stand-in, copied.
        string name = "";
        // The WMI query gives the image name of this process, and the copy is given that name so
        // that it counts as the same program.
        foreach (System.Management.ManagementObject p in new System.Management.ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + System.Diagnostics.Process.GetCurrentProcess().Id).Get())
            name = (string)p["Name"];
        string dir = TestEnv.NewDir();
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        File.Copy(Path.Combine(bin, "GallaliaServer.exe"), Path.Combine(dir, name));
        File.Copy(Path.Combine(bin, "Newtonsoft.Json.dll"), Path.Combine(dir, "Newtonsoft.Json.dll"));
        File.WriteAllText(Path.Combine(dir, "seed.json"), "{}");
        // The copied server gets a free port and an empty seed file so that it starts and stays
        // running. Being started from here, it runs as the same user.
        var second = System.Diagnostics.Process.Start("mono", "\"" + Path.Combine(dir, name) + "\" http://127.0.0.1:" + TestEnv.FreePort() + "/ \"" + Path.Combine(dir, "seed.json") + "\"");
        try
        {
            // The wait gives the new process time to appear in the process list.
            System.Threading.Thread.Sleep(500);
            Assert.True(SystemUtil.checkDup());
        }
        finally
        {
            // Waiting for exit makes sure the final check no longer sees the killed process.
            second.Kill();
            second.WaitForExit();
        }
        Assert.False(SystemUtil.checkDup());
    }
}
