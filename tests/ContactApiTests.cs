/*
 * These tests drive M2KAPI against the fake server that TestEnv sets up, and drive RDOEntryHendler
 * against the local Redemption store. The first test makes list, add, update, move and delete
 * calls in an order where each step uses ids returned by the step before it. The second test
 * fetches contacts in batches into M2KAPI's static cache and shows that cached reads no longer
 * need the server. The third test builds an Outlook folder tree and checks its listing order,
 * unique naming and removal.
 */
using System.Collections.Generic;
using System.Linq;
using QuaroNix;
using Redemption;
using Utility;
using Xunit;

public class ContactApiTests
{
    [Fact]
    public void TheContactApiReadsAndChangesTheServer()
    {
        using (var env = new TestEnv())
        {
            // The book with the empty id is listed before PA9, and the later calls name a book by
            // these ids.
            Assert.Equal(new[] { "", "PA9" }, M2KAPI.getAddressBookList().Select(b => b.adb_id));
            Assert.Equal("D1", M2KAPI.getRootDirectoryEntry("").id);
            // The listing covers the whole book, nested entries included: C4 sits inside D2, which
            // is why deleting D2 later also removes C4.
            Assert.Equal(new[] { "D2", "C4", "C3" }, M2KAPI.getEntryList("").Select(e => e.id));
            Assert.Equal(new[] { "C91" }, M2KAPI.getEntryList("PA9").Select(e => e.id));

            // The arguments are book, parent folder and name, and the call returns the new folder
            // id.
            string folder = M2KAPI.addDirectory("", "D2", "Close friends");
            Assert.StartsWith("D", folder);
            Assert.True(M2KAPI.updateDirectory("", folder, "Best friends"));
            Assert.Equal("Best friends", M2KAPI.getDirectory("", folder).folder_name);
            // is_pref = 1 marks the preferred email, and the request form built from the contact
            // is what the server stores.
            string id = M2KAPI.addContact("", folder, ContactConverter.GALLALIAToRequestParam(new GALLALIAContact { name = "Gus", email = new List<GALLALIAProperty<string>> { new GALLALIAProperty<string> { value = "gus@example.test", is_pref = 1 } } }));
            Assert.StartsWith("C", id);
            GALLALIAContact gus = M2KAPI.getContact("", id);
            Assert.Equal("gus@example.test", gus.email.Single().value);
            gus.lname = "Gray";
            Assert.True(M2KAPI.updateContact("", id, ContactConverter.GALLALIAToRequestParam(gus)));
            GALLALIAContact updated = M2KAPI.getContact("", id);
            Assert.Equal("Gray", updated.lname);
            // The update must move mtime forward; later sync code compares these stamps to choose
            // the newer side.
            Assert.True(updated.mtime > gus.mtime);
            // The arguments are book, target folder and entry, so the contact leaves the new
            // folder and goes to D1.
            Assert.True(M2KAPI.moveEntry("", "D1", id));
            Assert.Equal("D1", M2KAPI.getContact("", id).parent_id);
            Assert.True(M2KAPI.deleteDirectory("", "D2"));
            // Deleting D2 takes the folder made under it and C4 with it, leaving only C3 and the
            // contact moved out to D1.
            Assert.Equal(new[] { "C3", id }, M2KAPI.getEntryList("").Select(e => e.id));
            Assert.True(M2KAPI.deleteContact("", id));
            // Deleting an id that is already gone returns false and does not throw.
            Assert.False(M2KAPI.deleteContact("", id));
            // The server refuses additions to PA9, and addContact reports the refusal as null.
            Assert.Null(M2KAPI.addContact("PA9", "D90", ContactConverter.GALLALIAToRequestParam(new GALLALIAContact { name = "Nope" })));
        }
    }

    [Fact]
    public void ContactsAreFetchedInBatchesIntoTheCache()
    {
        using (var env = new TestEnv())
        {
            // batchCount is static, so it is saved here and restored in the finally block to keep
            // other tests unaffected.
            int batch = M2KAPI.batchCount;
            M2KAPI.batchCount = 1;
            try
            {
                var reported = new List<string>();
                // The callback receives the book id on each report, and the test counts three
                // reports.
                M2KAPI.setCache("", new List<string> { "C3", "C4" }, 3, adb => reported.Add(adb));
                Assert.Equal(3, reported.Count);
                // Every contact is stripped from the server, so any read that still succeeds must
                // come from the cache.
                env.Server.BookEntries("").Where(e => (string)e["type"] == "contact").ToList().ForEach(e => e.Remove());
                // A true third argument reads from the cache; false goes to the server, which no
                // longer has C3.
                Assert.Equal("Carol", M2KAPI.getContact("", "C3", true).name);
                Assert.Null(M2KAPI.getContact("", "C3", false));
                M2KAPI.clearCache();
                // After clearCache a cached read returns null and does not fall back to the
                // server.
                Assert.Null(M2KAPI.getContact("", "C4", true));

                // loadCache fills the cache for a whole book without an id list.
                M2KAPI.loadCache("PA9");
                Assert.Equal("Help", M2KAPI.getContact("PA9", "C91", true).name);
            }
            finally
            {
                M2KAPI.batchCount = batch;
                // The cache is static, so it is cleared even when an assertion fails.
                M2KAPI.clearCache();
            }
        }
    }

    [Fact]
    public void OutlookFolderTreesAreListedNamedAndRemoved()
    {
        // login: false skips the server session because only the local store is used.
        using (var env = new TestEnv(login: false))
        {
            RDOFolder contacts = RDOUtil.Store.GetDefaultFolder(rdoDefaultFolders.olFolderContacts);
            RDOFolder root = contacts.Folders.Add("Book");
            RDOFolder work = root.Folders.Add("Work");
            work.Folders.Add("Work1");
            ((RDOContactItem)root.Items.Add()).Save();
            ((RDOContactItem)work.Items.Add()).Save();

            // The listing walks the whole tree, with folders in tree order first and then
            // contacts; the contact in Work comes before the root's own contact.
            Assert.Equal(new[] { "Work", "Work1", "contact", "contact" }, RDOEntryHendler.getEntryList(root.EntryID).Select(e => e.type == EntryType.contact ? "contact" : e.directory.Name));
            Assert.Equal(new[] { work.EntryID, root.EntryID }, RDOEntryHendler.getEntryList(root.EntryID).Skip(2).Select(e => e.parent));
            root.Folders.Add("Work3");
            root.Folders.Add("Work1");
            // Work, Work1 and Work3 already exist under root, so the lowest free suffix, 2, is
            // used, while a name not yet taken comes back unchanged.
            Assert.Equal("Work2", RDOEntryHendler.getUniqueFolderName(root, "Work"));
            Assert.Equal("Home", RDOEntryHendler.getUniqueFolderName(root, "Home"));
            Assert.True(RDOEntryHendler.matchFolderName(work, "Work"));
            // A prefix of the folder name does not count as a match.
            Assert.False(RDOEntryHendler.matchFolderName(work, "Wor"));

            // Removal takes the whole subtree: looking up a child id then throws, and the parent
            // is left with no folders.
            RDOEntryHendler.removeFolder(root);
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => RDOUtil.Store.GetFolderFromID(work.EntryID));
            Assert.Equal(0, contacts.Folders.Count);
        }
    }
}
