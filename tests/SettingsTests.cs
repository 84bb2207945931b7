using System.IO;
using Utility;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadAgain()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        Settings.setStorePath(dir);
        Settings.load(true);
        Settings.account.sEmail = "amy@example.test";
        Settings.account.sPassword = "secret";
        Settings.account.bRememberPass = false;
        Settings.conf.bDefaultMode = true;
        Settings.syncData.adbList.Add("PA1");
        Settings.save();

        Settings.load(true);

        Assert.Equal("amy@example.test", Settings.account.sEmail);
        Assert.Equal("", Settings.account.sPassword);
        Assert.True(Settings.conf.bDefaultMode);
        Assert.Equal(new[] { "PA1" }, Settings.syncData.adbList);
    }
}
