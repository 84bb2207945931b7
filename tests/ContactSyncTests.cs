/*
 * These tests run whole sync passes between the fake server and the Outlook store.
 * ContactSynchronizer takes its list of books from the static Settings.syncData.adbList and
 * records its state through a ContactSyncStatus stored under env.Dir. Sync builds a fresh status
 * object on the same path each time, so every pass sees only what the previous pass stored. The
 * helpers find folders and contacts by name, read server entries as JObjects the test can edit in
 * place, and ServerEdit makes a change the way another client would.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuaroNix;
using Redemption;
using Utility;
using Xunit;

public class ContactSyncTests
{
    /// <summary>
    /// Each call replaces the book selection and reads the stored state again from disk.
    /// </summary>
    private static ContactSyncStatus Sync(TestEnv env, params string[] books)
    {
        Settings.syncData.adbList = books.ToList();
        var status = new ContactSyncStatus(Path.Combine(env.Dir, "contacts"));
        new ContactSynchronizer(status).doSync();
        return status;
    }

    private static RDOFolder Root(ContactSyncStatus status, string adbId)
    {
        // The root folder is found through the id recorded for the book, not by its name.
        return RDOUtil.Store.GetFolderFromID(status.getAddressBook(adbId).root.rdo.id);
    }

    private static RDOFolder Sub(RDOFolder parent, string name)
    {
        foreach (RDOFolder f in parent.Folders)
            if (f.Name == name)
                return f;
        return null;
    }

    private static RDOContactItem Contact(RDOFolder folder, string firstName)
    {
        foreach (RDOContactItem c in folder.Items)
            if (c.FirstName == firstName)
                return c;
        return null;
    }

    private static JObject Entry(TestEnv env, string adbId, string id)
    {
        // Edits made to these JObjects are what the next pass sees as server-side changes.
        return env.Server.BookEntries(adbId).Cast<JObject>().FirstOrDefault(e => (string)e["id"] == id);
    }

    private static JObject ServerContact(TestEnv env, string adbId, string name)
    {
        return env.Server.BookEntries(adbId).Cast<JObject>().FirstOrDefault(e => e["contact"] != null && (string)e["contact"]["name"] == name);
    }

    /// <summary>Changes a server contact as another client would: its mtime moves on.</summary>
    private static void ServerEdit(JObject entry, string field, string value, int? mtime = null)
    {
        entry["contact"][field] = value;
        // The entry and its contact both get the new mtime, 5 seconds on by default, so the change
        // counts as newer; conflict tests pass an explicit mtime instead.
        entry["mtime"] = entry["contact"]["mtime"] = mtime ?? (int)entry["mtime"] + 5;
    }

    [Fact]
    public void FirstSyncBringsTheBookToOutlookAndLaterAddsGoBothWays()
    {
        using (var env = new TestEnv())
        {
            var progress = new List<int>();
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            // Progress events can arrive on another thread, so the list is locked, and the Sleep
            // further down gives late events time to come in.
            worker.ProgressChanged += (s, e) => { lock (progress) progress.Add(e.ProgressPercentage); };
            Settings.syncData.adbList = new List<string> { "" };
            var status = new ContactSyncStatus(Path.Combine(env.Dir, "contacts"));
            new ContactSynchronizer(status, worker).doSync();

            RDOFolder root = Root(status, "");
            // The root is named after the book, placed under the default contacts folder and shown
            // as an address book.
            Assert.Equal("My Contacts", root.Name);
            Assert.Equal(RDOUtil.Store.GetDefaultFolder(rdoDefaultFolders.olFolderContacts).EntryID, root.Parent.EntryID);
            Assert.True(root.ShowAsOutlookAB);
            RDOContactItem carol = Contact(root, "Carol");
            Assert.Equal("carol@example.test", carol.Email1Address);
            Assert.Equal(rdoGender.rdoFemale, carol.Gender);
            RDOFolder friends = Sub(root, "Friends");
            Assert.True(friends.ShowAsOutlookAB);
            Assert.Equal("Wu", Contact(friends, "Dan").LastName);

            var erin = (RDOContactItem)friends.Items.Add();
            erin.FirstName = "Erin";
            erin.Email1Address = "erin@example.test";
            erin.Save();
            RDOFolder work = root.Folders.Add("Work");
            // A server-side add of Fay in D1, made between the two passes.
            env.Server.BookEntries("").Add(JObject.Parse("{'type':'contact','id':'C50','parent_id':'D1','mtime':1796083300,'contact':{'contact_id':'C50','parent_id':'D1','name':'Fay','mtime':1796083300}}"));
            new ContactSynchronizer(status).doSync();

            JObject serverErin = ServerContact(env, "", "Erin");
            // Erin was added in Friends, so she reaches the server under D2, and her only email is
            // marked preferred.
            Assert.Equal("D2", (string)serverErin["parent_id"]);
            Assert.Equal("erin@example.test", (string)serverErin["contact"]["email"][0]["value"]);
            Assert.Equal(1, (int)serverErin["contact"]["email"][0]["is_pref"]);
            Assert.Contains(env.Server.BookEntries(""), e => (string)e["nickname"] == "Work" && (string)e["parent_id"] == "D1");
            Assert.NotNull(Contact(root, "Fay"));
            Thread.Sleep(200);
            lock (progress)
                Assert.Equal(100, progress.Max());

            // A pass with nothing changed on either side must make no server calls.
            int calls = env.Server.Calls.Count;
            new ContactSynchronizer(status).doSync();
            Assert.Equal(calls, env.Server.Calls.Count);
        }
    }

    [Fact]
    public void ChangesAndMovesGoBothWays()
    {
        using (var env = new TestEnv())
        {
            ContactSyncStatus status = Sync(env, "");
            RDOFolder root = Root(status, "");
            RDOContactItem carol = Contact(root, "Carol");
            carol.CompanyName = "Acme";
            carol.Save();
            // A local edit and a local move happen on one contact, while the server edits another
            // contact and renames D2.
            carol.Move(Sub(root, "Friends"));
            ServerEdit(Entry(env, "", "C4"), "lname", "Wu-Lee");
            Entry(env, "", "D2")["nickname"] = "Pals";

            Sync(env, "");

            JObject c3 = Entry(env, "", "C3");
            Assert.Equal("Acme", (string)c3["contact"]["orgname"]);
            Assert.Equal("D2", (string)c3["parent_id"]);
            RDOFolder pals = Sub(root, "Pals");
            Assert.Equal("Wu-Lee", Contact(pals, "Dan").LastName);
            Assert.NotNull(Contact(pals, "Carol"));
            // The renamed folder changes in place; no Pals folder appears beside the old one.
            Assert.Null(Sub(root, "Friends"));
        }
    }

    [Fact]
    public void DeletesGoBothWays()
    {
        using (var env = new TestEnv())
        {
            ContactSyncStatus status = Sync(env, "");
            RDOFolder root = Root(status, "");
            // Carol is deleted locally, while the server deletes Dan and his folder.
            Contact(root, "Carol").Delete();
            RDOFolder friends = Sub(root, "Friends");
            Entry(env, "", "C4").Remove();
            Entry(env, "", "D2").Remove();

            status = Sync(env, "");

            Assert.Null(Entry(env, "", "C3"));
            Assert.Null(Sub(root, "Friends"));
            // Dan went with his folder, so his row is dropped on the next pass.
            Assert.Equal(new[] { "C4" }, status.getEntryList("").Select(e => e.gallalia.id));
            // Once the leftover row is gone, the root holds no items.
            status = Sync(env, "");
            Assert.Empty(status.getEntryList(""));
            Assert.Equal(0, root.Items.Count);
        }
    }

    [Fact]
    public void WhenBothSidesChangedAContactTheNewerWins()
    {
        using (var env = new TestEnv())
        {
            ContactSyncStatus status = Sync(env, "");
            RDOFolder root = Root(status, "");
            RDOContactItem carol = Contact(root, "Carol");
            carol.JobTitle = "Outlook title";
            carol.Save();
            // A server mtime 1000 seconds after now beats the local save, so the server's title
            // wins.
            ServerEdit(Entry(env, "", "C3"), "title", "Server title", Util.datetime2Timestamp(DateTime.Now) + 1000);
            Sync(env, "");
            Assert.Equal("Server title", Contact(root, "Carol").JobTitle);

            carol = Contact(root, "Carol");
            carol.JobTitle = "Newer Outlook title";
            carol.Save();
            // Now the server stamp is older than the local save, so the Outlook title is uploaded
            // instead.
            ServerEdit(Entry(env, "", "C3"), "title", "Older server title", Util.datetime2Timestamp(DateTime.Now) - 1000);
            Sync(env, "");
            Assert.Equal("Newer Outlook title", (string)Entry(env, "", "C3")["contact"]["title"]);
        }
    }

    [Fact]
    public void AReadOnlyBookIsSyncedOneWay()
    {
        using (var env = new TestEnv())
        {
            // PA9 is read-only, so local edits are overwritten, local additions are removed and no
            // server call is made.
            ContactSyncStatus status = Sync(env, "PA9");
            RDOFolder root = Root(status, "PA9");
            Assert.Equal("Company", root.Name);
            RDOContactItem help = Contact(root, "Help");
            help.LastName = "Changed";
            help.Save();
            var local = (RDOContactItem)root.Items.Add();
            local.FirstName = "Local";
            local.Save();
            root.Folders.Add("Local folder");

            Sync(env, "PA9");

            Assert.Empty(env.Server.Calls);
            Assert.Equal("Desk", Contact(root, "Help").LastName);
            Assert.Null(Contact(root, "Local"));
            Assert.Null(Sub(root, "Local folder"));

            Contact(root, "Help").Delete();
            Sync(env, "PA9");
            // A local delete in a read-only book is undone by downloading the contact again.
            Assert.NotNull(Contact(root, "Help"));
        }
    }

    [Fact]
    public void CompatibilityModeReplacesAChangedContact()
    {
        using (var env = new TestEnv())
        {
            ContactSyncStatus status = Sync(env, "");
            RDOFolder root = Root(status, "");
            string before = Contact(root, "Carol").EntryID;
            // The mode is a static setting; while it is on, a server change replaces the Outlook
            // item instead of editing it.
            Settings.conf.bCompatibilityMode = true;
            ServerEdit(Entry(env, "", "C3"), "lname", "Chen-Lin");

            status = Sync(env, "");

            RDOContactItem carol = Contact(root, "Carol");
            Assert.Equal("Chen-Lin", carol.LastName);
            Assert.NotEqual(before, carol.EntryID);
            // The status row follows the replacement item, so the next pass does not treat it as a
            // local change and makes no calls.
            Assert.Equal(carol.EntryID, status.getEntryByGALLALIAStatusId("", "C3").rdo.id);
            int calls = env.Server.Calls.Count;
            Sync(env, "");
            Assert.Equal(calls, env.Server.Calls.Count);
        }
    }

    [Fact]
    public void VanishedAndDeselectedBooksAreRemoved()
    {
        using (var env = new TestEnv())
        {
            ContactSyncStatus status = Sync(env, "", "PA9");
            RDOFolder company = Root(status, "PA9");
            RDOFolder contacts = RDOUtil.Store.GetDefaultFolder(rdoDefaultFolders.olFolderContacts);
            RDOFolder gone = contacts.Folders.Add("Gone");
            // A book the server does not have is registered, with a folder to match.
            status.setAddressBookToDb("GONE", "Gone", "D900", gone.EntryID);

            // The vanished book comes first, so the pass must go on past its removal.
            status = Sync(env, "GONE", "PA9");

            // The vanished book is removed from the selection, the deselected default book loses
            // its folder, and PA9 stays.
            Assert.Equal(new[] { "PA9" }, Settings.syncData.adbList);
            Assert.Null(Sub(contacts, "Gone"));
            Assert.Null(Sub(contacts, "My Contacts"));
            Assert.NotNull(Sub(contacts, "Company"));
            // Reloading from the stored state shows the removals were persisted.
            status.loadContactSyncFromDb();
            Assert.Equal(new[] { "PA9" }, status.AdbList.Select(a => a.adbId));
        }
    }

    [Fact]
    public void TheRootFolderIsRenamedMovedBackAndShownAsAddressBook()
    {
        // The seed adds a book named Empty with no entries.
        using (var env = new TestEnv(seed => ((JArray)seed["address_books"]).Add(JObject.Parse("{'adb_id':'PA8','adb_name':'Empty','adb_type':1,'adb_perm':1,'entries':[]}"))))
        {
            ContactSyncStatus status = Sync(env, "");
            RDOFolder root = Root(status, "");
            RDOFolder contacts = RDOUtil.Store.GetDefaultFolder(rdoDefaultFolders.olFolderContacts);
            RDOFolder other = contacts.Folders.Add("Other");
            root.Name = "Renamed";
            root.MoveTo(other);
            root.ShowAsOutlookAB = false;

            Sync(env, "");

            // The pass restores the name, the parent and the address book flag.
            Assert.Equal("My Contacts", root.Name);
            Assert.Equal(contacts.EntryID, root.Parent.EntryID);
            Assert.True(root.ShowAsOutlookAB);

            root.Delete();
            status = Sync(env, "");
            RDOFolder fresh = Root(status, "");
            // A deleted root is recreated as a new folder and its contents are downloaded again.
            Assert.NotEqual(root.EntryID, fresh.EntryID);
            Assert.NotNull(Contact(fresh, "Carol"));

            // A book whose server root entry cannot be had gets no root folder.
            status = Sync(env, "PA8");
            Assert.Null(status.getAddressBook("PA8"));
            Assert.Null(Sub(contacts, "Empty"));
        }
    }
}
