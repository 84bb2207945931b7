/*
 * These tests check the mapping between server contacts and Redemption contact items in both
 * directions, the flattening of a contact into an indexed request form, and the etags in status
 * records. Carol() fills each list with more values than Outlook has slots for and includes "NULL"
 * placeholders, so the tests show the rules for overflow, order and placeholders. The merge test
 * relies on the mapping having run first, because it changes the item and merges it back into the
 * same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaroNix;
using Redemption;
using Utility;
using Xunit;

public class ContactConverterTests
{
    /// <summary>
    /// When no type or flag is given, the type is null and pref is 0.
    /// </summary>
    private static GALLALIAProperty<string> P(string value, string type = null, int pref = 0)
    {
        return new GALLALIAProperty<string> { value = value, property_type = type, is_pref = pref };
    }

    /// <summary>
    /// The item is added to the default contacts folder of the store that TestEnv opened, and it is
    /// not saved.
    /// </summary>
    private static RDOContactItem NewContact(TestEnv env)
    {
        return (RDOContactItem)RDOUtil.Store.GetDefaultFolder(rdoDefaultFolders.olFolderContacts).Items.Add();
    }

    /// <summary>
    /// There are four emails for three Outlook slots with the second one preferred, two numbers
    /// each of types 102 and 103, "NULL" placeholder values, addresses of types 1 to 3, and a memo
    /// that has no Outlook field.
    /// </summary>
    private static GALLALIAContact Carol()
    {
        return new GALLALIAContact
        {
            contact_id = "C3", parent_id = "D1", mtime = 1234, nick = "Caz", name = "Carol", lname = "Chen", gender = "2", birth = "1980/03/03",
            occupation = "Engineer", orgname = "Acme", dept = "R&D", title = "Lead", memo = "kept",
            email = new List<GALLALIAProperty<string>> { P("a@example.test"), P("b@example.test", null, 1), P("c@example.test"), P("d@example.test") },
            tel = new List<GALLALIAProperty<string>>
            {
                P("111", "101", 1), P("222", "102"), P("333", "102"), P("444", "103"), P("445", "103"), P("555", "106"), P("666", "108"), P("NULL", "109")
            },
            address = new List<GALLALIAProperty<GALLALIAAddress>>
            {
                new GALLALIAProperty<GALLALIAAddress> { property_type = "1", value = new GALLALIAAddress { address = "1 Home St", city = "Taipei", zip = "100", country = "TW" } },
                new GALLALIAProperty<GALLALIAAddress> { property_type = "2", value = new GALLALIAAddress { address = "NULL", city = "Tainan" } },
                new GALLALIAProperty<GALLALIAAddress> { property_type = "3", value = new GALLALIAAddress { address = "9 Other Rd" } }
            },
            url = new List<GALLALIAProperty<string>> { P("http://work", "2"), P("http://home", "1") },
            im = new List<GALLALIAProperty<string>> { P("carol-im"), P("second-im") }
        };
    }

    [Fact]
    public void ServerContactsMapOntoOutlookFields()
    {
        using (var env = new TestEnv(login: false))
        {
            RDOContactItem item = NewContact(env);
            ContactConverter.GALLALIAToRDO(Carol(), item);

            Assert.Equal(new[] { "Caz", "Carol", "Chen", "Engineer", "Acme", "R&D", "Lead" }, new[] { item.NickName, item.FirstName, item.LastName, item.Profession, item.CompanyName, item.Department, item.JobTitle });
            Assert.Equal(rdoGender.rdoFemale, item.Gender);
            // The birth text uses the yyyy/MM/dd form.
            Assert.Equal(new DateTime(1980, 3, 3), item.Birthday);
            // The preferred b goes to Email1, the rest follow in list order, and d has no slot
            // left.
            Assert.Equal(new[] { "b@example.test", "a@example.test", "c@example.test" }, new[] { item.Email1Address, item.Email2Address, item.Email3Address });
            // By type, 101 maps to primary, the first and second 102 to home and home2, 103 to
            // business and business2, 106 to mobile, 108 to home fax and 109 to business fax; the
            // "NULL" placeholder becomes an empty string.
            Assert.Equal(new[] { "111", "222", "333", "444", "445", "555", "666", "" }, new[] { item.PrimaryTelephoneNumber, item.HomeTelephoneNumber, item.Home2TelephoneNumber, item.BusinessTelephoneNumber, item.Business2TelephoneNumber, item.MobileTelephoneNumber, item.HomeFaxNumber, item.BusinessFaxNumber });
            // The home address joins street, city, zip and country with CRLF.
            Assert.Equal("1 Home St\r\nTaipei\r\n100\r\nTW", item.HomeAddress);
            // A "NULL" street becomes empty, while the city of the same address is still copied.
            Assert.Equal("", item.BusinessAddressStreet);
            Assert.Equal("Tainan", item.BusinessAddressCity);
            Assert.Equal("9 Other Rd", item.OtherAddress);
            // URL type 1 maps to the personal page and type 2 to the business page; only the first
            // IM fits.
            Assert.Equal(new[] { "http://home", "http://work", "carol-im" }, new[] { item.PersonalHomePage, item.BusinessHomePage, item.IMAddress });

            // An unknown gender clears to unspecified, but an unparsable birth leaves the earlier
            // birthday in place.
            var nobody = new GALLALIAContact { gender = "x", birth = "not a date" };
            ContactConverter.GALLALIAToRDO(nobody, item);
            Assert.Equal(rdoGender.rdoUnspecified, item.Gender);
            Assert.Equal(new DateTime(1980, 3, 3), item.Birthday);
        }
    }

    [Fact]
    public void OutlookChangesMergeIntoTheServerContact()
    {
        using (var env = new TestEnv(login: false))
        {
            RDOContactItem item = NewContact(env);
            GALLALIAContact carol = Carol();
            ContactConverter.GALLALIAToRDO(carol, item);
            item.Email2Address = null;
            item.Home2TelephoneNumber = "333-new";
            item.MobileTelephoneNumber = null;
            item.BusinessFaxNumber = "777";
            item.HomeAddressStreet = item.HomeAddressCity = item.HomeAddressPostalCode = item.HomeAddressCountry = null;
            item.OtherAddressCity = "Keelung";
            item.Birthday = DateTime.Today.AddDays(1);
            item.Gender = rdoGender.rdoMale;

            // The merge writes into the existing object, so anything with no Outlook field
            // survives.
            ContactConverter.RDOtoGALLALIA(item, carol);

            // Male maps back to "1".
            Assert.Equal("1", carol.gender);
            // A birthday in the future is sent as an empty string.
            Assert.Equal("", carol.birth);
            Assert.Equal("kept", carol.memo);
            // Clearing Email2 drops a, the value it held; d never had a slot and is kept, and b
            // keeps its preferred flag.
            Assert.Equal(new[] { "b@example.test", "c@example.test", "d@example.test" }, carol.email.Select(e => e.value));
            Assert.Equal(1, carol.email.Single(e => e.value == "b@example.test").is_pref);
            // The cleared mobile entry is removed, 333 is changed in place and keeps type 102, and
            // 777 replaces the "NULL" placeholder of type 109.
            Assert.Equal(new[] { "111:101", "222:102", "333-new:102", "444:103", "445:103", "666:108", "777:109" }, carol.tel.Select(t => t.value + ":" + t.property_type));
            // Clearing every home field drops the type 1 address, and the type 3 address takes the
            // new city.
            Assert.Equal(new[] { "2", "3" }, carol.address.Select(a => a.property_type));
            Assert.Equal("Keelung", carol.address[1].value.city);
            // The second IM, which had no Outlook slot, survives the merge.
            Assert.Equal(new[] { "carol-im", "second-im" }, carol.im.Select(i => i.value));

            var fresh = new GALLALIAContact();
            var added = NewContact(env);
            added.MobileTelephoneNumber = "0900";
            added.Email1Address = "new@example.test";
            added.Birthday = new DateTime(1990, 1, 2);
            ContactConverter.RDOtoGALLALIA(added, fresh);
            // A new mobile number gets type 105, although an existing type 106 entry maps to the
            // same slot.
            Assert.Equal("105", fresh.tel.Single().property_type);
            // A lone email becomes the preferred one.
            Assert.Equal(1, fresh.email.Single().is_pref);
            Assert.Equal("1990/01/02", fresh.birth);
            // With no first name the name is an empty string, not null.
            Assert.Equal("", fresh.name);
        }
    }

    [Fact]
    public void ContactsBecomeIndexedRequestParameters()
    {
        GALLALIAContact carol = Carol();
        // Two emails are flagged as preferred, so the pref index shows which flag wins.
        carol.email = new List<GALLALIAProperty<string>> { P("a@example.test"), P("b@example.test", null, 1), P("c@example.test", null, 1) };
        carol.url = null;
        var form = ContactConverter.GALLALIAToRequestParam(carol);

        Assert.Equal("Carol", form["name"]);
        Assert.Equal("C3", form["contact_id"]);
        // mtime is left out of the form.
        Assert.Null(form["mtime"]);
        Assert.Equal("b@example.test", form["email_1"]);
        // Keys carry zero-based indexes and list order is kept; the first flagged email, index 1,
        // wins over the later flag at 2.
        Assert.Equal("1", form["email_pref_index"]);
        Assert.Equal("102", form["tel_2_property_type"]);
        Assert.Equal("1 Home St", form["address_0"]);
        Assert.Equal("Tainan", form["city_1"]);
        // No custom type key is written for an address that has no custom type.
        Assert.Null(form["address_1_custom_type"]);
        Assert.Equal("3", form["address_2_property_type"]);
        // A null list writes no keys for that list.
        Assert.Null(form["url_0"]);
    }

    [Fact]
    public void StatusEtagsFollowTheChangeEachSideCanMake()
    {
        using (var env = new TestEnv(login: false))
        {
            // The etag depends on the kind of record: mtime for contacts, the nickname path for
            // directory entries, the name for folders, and the modification time for Outlook
            // contacts.
            Assert.Equal("1234", ContactConverter.genStatus(Carol()).etag);
            var folderEntry = new GALLALIAAddressBookEntry { entry_id = "(x)D2", type = "directory", nickname = "/shared/Team@x", parent_id = "/shared", mtime = 5 };
            // The id drops the parenthesized prefix, and display is the last path segment without
            // the @ suffix.
            Assert.Equal("D2", folderEntry.id);
            Assert.Equal("Team", folderEntry.display);
            Assert.Equal("/shared/Team@x", ContactConverter.genStatus(folderEntry).etag);
            var contactEntry = new GALLALIAAddressBookEntry { entry_id = "C7", type = "contact", parent_id = "/shared@x", mtime = 99 };
            // The status id joins the parent path, without its @ suffix, and the entry id with
            // '#'; gallaliaId takes the part after the '#'.
            Assert.Equal("/shared#C7", contactEntry.statusId);
            Assert.Equal("C7", new StatusData { id = "/shared#C7" }.gallaliaId);
            Assert.Equal("99", ContactConverter.genStatus(contactEntry).etag);
            Assert.Equal("Team", ContactConverter.genStatus(new GALLALIADirectory { folder_id = "D2", folder_name = "Team" }).etag);

            RDOFolder contacts = RDOUtil.Store.GetDefaultFolder(rdoDefaultFolders.olFolderContacts);
            RDOContactItem item = NewContact(env);
            item.Save();
            StatusData status = ContactConverter.genStatus(new RDOEntry { type = EntryType.contact, contact = item });
            // The item is saved first so that LastModificationTime is set.
            Assert.Equal(Util.datetime2Timestamp(item.LastModificationTime).ToString(), status.etag);
            // The parent is the EntryID of the folder that holds the item.
            Assert.Equal(contacts.EntryID, status.parent);
            RDOFolder folder = contacts.Folders.Add("Work");
            Assert.Equal("Work", ContactConverter.genStatus(new RDOEntry { type = EntryType.directory, directory = folder }).etag);
        }
    }
}
