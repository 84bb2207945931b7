/*
 * Builds an isolated world for one test: it starts a local server from seed.json, points logging,
 * settings and the status database at a new temp folder, loads a newly named Outlook profile and
 * its default store, and logs in if asked. The constructor's order matters, since settings must
 * hold the profile and store ids before loadProfileAndStore reads them. Helpers then read or
 * create appointments in the store's default calendar and read events back from the server.
 * Dispose stops the server and closes the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GallaliaServer;
using Newtonsoft.Json.Linq;
using Redemption;
using Utility;
using Xunit;

/// <summary>
/// One test's world, joined as the calling program joins it: the server stand-in on a free
/// loopback port with the tests' seed, a fresh Outlook profile, settings in a temp folder, the
/// status database, a loaded profile and store, and a login.
/// </summary>
public sealed class TestEnv : IDisposable
{
    public const string Email = "amy@example.test";
    public const string Password = "amy-pass";
    public readonly Server Server;
    public readonly string Dir;
    public readonly string Host;

    public TestEnv(Action<JObject> editSeed = null, bool login = true)
    {
        // The seed is parsed again for each instance, so editSeed changes only this test's copy.
        JObject seed = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json")));
        editSeed?.Invoke(seed);
        Host = "http://127.0.0.1:" + FreePort();
        Server = new Server(seed.ToString());
        Server.Start(Host + "/");

        Dir = NewDir();
        // This sets the variable for the whole process, and it stays set after Dispose.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
        Log.setLogFile(Path.Combine(Dir, "log"));
        Log.Level = LogLevel.DEBUG;
        Settings.setStorePath(Dir);
        Settings.load(true);
        Settings.account.sEmail = Email;
        Settings.account.sPassword = Password;
        Settings.account.sHost = Host;
        // A GUID name keeps tests from sharing profile state. The store id on the next line is
        // derived from it.
        Settings.account.sProfile = "profile-" + Guid.NewGuid().ToString("N");
        Settings.account.sStore = RDOUtil.getDefaultStoreId(Settings.account.sProfile);
        Settings.conf.bDefaultMode = true;
        // The list is static, so clearing it drops entries left by an earlier test.
        GALLALIAUtil.forceConfList.Clear();
        StatusDatabase.CreateDatabase(Path.Combine(Dir, "status.db"));
        // A failed load fails the constructor, so no test runs without a store.
        Assert.True(RDOUtil.loadProfileAndStore(Settings.account.sProfile, Settings.account.sStore));
        // The status database must already exist, so this comes after CreateDatabase.
        CalendarSyncStatus.loadCalendarStatusList();
        if (login)
            Assert.Equal(GALLALIAErrorNum.SUCCESS, GALLALIAUtil.login());
    }

    public static string NewDir()
    {
        // The folder is not deleted by Dispose.
        string dir = Path.Combine(Path.GetTempPath(), "outlooksync-tests", Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port. It is read after Start and released by Stop so
        // the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public RDOFolder Calendar
    {
        get { return RDOUtil.Store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar); }
    }

    /// <summary>Imports personal calendar "1" in default-calendar mode and syncs it.</summary>
    public GALLALIACalendar SyncCalendar(string id = "1")
    {
        CalendarSyncStatus.loadCalendarStatusList();
        // First throws if no personal calendar has this id.
        GALLALIACalendar calendar = GALLALIAUtil.getCalendarsByType(GALLALIACalendarType.PERSONAL).First(c => c.sID == id);
        Assert.True(RDOUtil.importGALLALIACalendar(calendar, Settings.conf.bDefaultMode));
        new CalendarSynchronizer(calendar).syncEventsInCalendar();
        return calendar;
    }

    public JObject ServerEvent(string summary)
    {
        // This returns null when no event in calendar "1" has that summary.
        return Server.Events("default", "1").Cast<JObject>().FirstOrDefault(e => (string)e["summary"] == summary);
    }

    public RDOAppointmentItem Appointment(string subject)
    {
        return Appointments().FirstOrDefault(a => a.Subject == subject);
    }

    /// <summary>
    /// The calendar's items, walked with foreach: the compiler cannot convert the stand-in's
    /// collections to IEnumerable for LINQ, as their interfaces carry [TypeIdentifier].
    /// </summary>
    public List<RDOAppointmentItem> Appointments()
    {
        var list = new List<RDOAppointmentItem>();
        foreach (RDOAppointmentItem item in Calendar.Items)
            list.Add(item);
        return list;
    }

    public RDOAppointmentItem NewAppointment(string subject, DateTime start, int minutes = 60)
    {
        var item = (RDOAppointmentItem)Calendar.Items.Add();
        item.Subject = subject;
        item.Start = start;
        // Duration is in minutes, so the default gives a one-hour appointment.
        item.Duration = minutes;
        item.Save();
        return item;
    }

    public void Dispose()
    {
        Server.Stop();
        StatusDatabase.closeDbConnection();
    }
}
