/*
 * Tests the login layer against the local HTTP server that TestEnv starts. With login: false each
 * test calls GALLALIAUtil.login itself, after setting fields on the static Settings.account and
 * Settings.conf. Results are read back from GALLALIAUtil's static session, cookies, uri and
 * forceConfList, and from settings files saved in env.Dir. Failures are told apart by the returned
 * GALLALIAErrorNum: ERR_PASSWORD for bad credentials, ERR_OTHER for a reply that is not JSON, and
 * ERR_CONNECTION when nothing answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

public class LoginTests
{
    [Fact]
    public void LoginKeepsTheSessionAndSavesTheClientToken()
    {
        using (var env = new TestEnv(login: false))
        {
            Assert.Equal(GALLALIAErrorNum.SUCCESS, GALLALIAUtil.login());

            Assert.False(string.IsNullOrEmpty(GALLALIAUtil.session));
            // The session string must also be stored as the cookie named "key" for
            // GALLALIAUtil.uri, so later requests to that server carry it.
            Assert.Equal(GALLALIAUtil.session, GALLALIAUtil.cookies.GetCookies(GALLALIAUtil.uri)["key"].Value);
            string token = Settings.account.sToken;
            Assert.False(string.IsNullOrEmpty(token));
            // Reading the token back from the AccountSetting file in env.Dir proves that login
            // saved it to disk and did not only set it in memory.
            var saved = new AccountSetting();
            saved.loadFromFile(Path.Combine(env.Dir, "AccountSetting"));
            Assert.Equal(token, saved.sToken);
            // checkAccountSetting succeeds after a login and leaves the saved token as it was.
            Assert.True(GALLALIAUtil.checkAccountSetting());
            Assert.Equal(token, Settings.account.sToken);
        }
    }

    [Fact]
    public void LoginFailsOnAWrongPasswordAnInvalidAccountOrNoServer()
    {
        using (var env = new TestEnv(login: false))
        {
            Settings.account.sPassword = "wrong";
            Assert.Equal(GALLALIAErrorNum.ERR_PASSWORD, GALLALIAUtil.login());
            // checkLogin takes its credentials and host as arguments instead of reading
            // Settings.account, and reports only true or false.
            Assert.False(GALLALIAUtil.checkLogin(TestEnv.Email, "wrong", env.Host));

            // An address with no domain part fails even with the right password.
            Assert.False(GALLALIAUtil.checkLogin("no-domain", TestEnv.Password, env.Host));
            Assert.True(GALLALIAUtil.checkLogin(TestEnv.Email, TestEnv.Password, env.Host));

            // A server that answers with a page instead of JSON fails the login without a crash.
            string pageHost = "http://127.0.0.1:" + TestEnv.FreePort();
            // A bare listener on a free port gives the same HTML body to every request. Stop makes
            // GetContext throw, and the empty catch lets the pool thread end quietly.
            var page = new HttpListener();
            page.Prefixes.Add(pageHost + "/");
            page.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                byte[] html = Encoding.UTF8.GetBytes("<html>Service unavailable</html>");
                try { while (true) { HttpListenerContext c = page.GetContext(); c.Response.OutputStream.Write(html, 0, html.Length); c.Response.Close(); } }
                catch (Exception) { }
            });
            Settings.account.sHost = pageHost;
            // The reply parses as neither JSON nor a login status, so it maps to ERR_OTHER and not
            // to ERR_PASSWORD.
            Assert.Equal(GALLALIAErrorNum.ERR_OTHER, GALLALIAUtil.login());
            page.Stop();

            // A newly picked free port with no listener refuses the connection, which login
            // reports as ERR_CONNECTION.
            Settings.account.sHost = "http://127.0.0.1:" + TestEnv.FreePort();
            Assert.Equal(GALLALIAErrorNum.ERR_CONNECTION, GALLALIAUtil.login());
        }
    }

    [Fact]
    public void FormValuesReachTheServerWhateverTheirCharacters()
    {
        // The seeded user has '+' and '@' in the address, and a non-ASCII letter and '&' in the
        // password. A form body breaks on these unless they are encoded.
        using (var env = new TestEnv(seed => ((JArray)seed["users"]).Add(new JObject { ["email"] = "carl+x@example.test", ["password"] = "p\u00e4ss&1" }), login: false))
        {
            // An object's values are encoded; a string body is sent as it stands, in UTF-8.
            string byObject = Util.transmitForm(env.Host + "/cgi-bin/cgi_api", new { API_NAME = "Core.Login", user_id = "carl+x@example.test", password = "p\u00e4ss&1" }, "POST");
            // Status code 0 means the server accepted the login.
            Assert.Equal(0, (int)JObject.Parse(byObject)["status"]["code"]);
            // This body encodes '+', '@' and '&' by hand but leaves the non-ASCII letter as it is,
            // so success also shows it is sent as UTF-8.
            string byString = Util.POST(new Uri(env.Host), "/cgi-bin/cgi_api", "API_NAME=Core.Login&user_id=carl%2Bx%40example.test&password=p\u00e4ss%261");
            Assert.Equal(0, (int)JObject.Parse(byString)["status"]["code"]);
        }
    }

    [Fact]
    public void TheEmployeeIdLogsInInsteadOfTheEmail()
    {
        using (var env = new TestEnv(login: false))
        {
            // The server does not know this address, so a successful login can come only from the
            // employee ID.
            Settings.account.sEmail = "someone-else@example.test";
            Settings.account.sEmployeeID = "E1001";
            Assert.Equal(GALLALIAErrorNum.SUCCESS, GALLALIAUtil.login());
            // An unknown employee ID gives ERR_PASSWORD. The login does not fall back to the
            // address.
            Settings.account.sEmployeeID = "E9999";
            Assert.Equal(GALLALIAErrorNum.ERR_PASSWORD, GALLALIAUtil.login());
        }
    }

    [Fact]
    public void EncryptedConnectionModeMovesTheServerToHttps()
    {
        using (var env = new TestEnv(login: false))
        {
            GALLALIAUtil.uri = new System.Uri(env.Host);
            // Besides the scheme, the test server's port is dropped, which leaves the default
            // https port on the same host.
            GALLALIAUtil.enforceUriToHttps();
            Assert.Equal("https://127.0.0.1/", GALLALIAUtil.uri.ToString());

            // Nothing listens for https here.
            Settings.conf.bEncryptedConnectionMode = true;
            // In encrypted mode, login switches uri to https before it connects, and the scheme
            // stays https after the connection fails.
            Assert.Equal(GALLALIAErrorNum.ERR_CONNECTION, GALLALIAUtil.login());
            Assert.Equal("https", GALLALIAUtil.uri.Scheme);
        }
    }

    [Fact]
    public void TheServerForcesItsConfFields()
    {
        using (var env = new TestEnv())
        {
            // This test uses a logged-in TestEnv, so the conf fields come from the server's
            // answer.
            GALLALIAUtil.setConfByServer();

            Assert.True(Settings.conf.bCompatibilityMode);
            Assert.Equal(4, Settings.conf.nCalendarSyncIntervalIndex);
            Assert.True(Settings.conf.bDefaultMode);
            // Ordering the keys makes the check independent of the order in which the server lists
            // them.
            Assert.Equal(new[] { "bCompatibilityMode", "nSyncIntervalIndex" }, GALLALIAUtil.forceConfList.OrderBy(k => k));
            // Reloading the conf file from env.Dir shows that the forced values were saved and not
            // only set in memory.
            var saved = new Conf();
            saved.loadFromFile(Path.Combine(env.Dir, "conf"));
            Assert.True(saved.bCompatibilityMode);
        }
    }
}
