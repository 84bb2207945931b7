/*
 * Converts contacts in both directions between the server's form (GALLALIAContact, whose e-mails,
 * phones, addresses, URLs and IM handles are lists of typed properties) and Outlook contact items
 * reached through Redemption. It also flattens a server contact into request form fields.
 * GALLALIAToRDO fills Outlook's fixed slots by picking list entries by preference flag and
 * property type. RDOtoGALLALIA walks the same slots in the same order and writes each value back
 * into the existing lists through RDOPropertyToGALLALIA, so entries keep their types and flags.
 * GALLALIAToRequestParam then turns the updated contact into form fields by reflection. The
 * genStatus overloads reduce server and Outlook objects to a StatusData of id, parent and etag.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

using Redemption;

using Utility;

namespace QuaroNix {
    /// <summary>
    /// Stateless helpers: the class has no fields, and each method works only on the objects passed
    /// to it.
    /// </summary>
    public static class ContactConverter {
        /// <summary>
        /// Fills an Outlook contact from a server contact. Each list is copied, and entries are
        /// removed from the copy as they fill a slot, so one entry lands in at most one Outlook
        /// field and entries beyond the available slots are dropped. Outlook fields with no
        /// matching entry are not touched, so they keep whatever value they had before.
        /// </summary>
        public static void GALLALIAToRDO(GALLALIAContact mContact, RDOContactItem rContact) {
            rContact.NickName = mContact.nick;
            rContact.FirstName = mContact.name;
            rContact.LastName = mContact.lname;
            rContact.Profession = mContact.occupation;
            rContact.CompanyName = mContact.orgname;

            try {
                // Parsing uses the current culture. A null string gives DateTime.MinValue, while
                // unparseable text throws, is logged, and leaves Birthday unchanged.
                rContact.Birthday = Convert.ToDateTime(mContact.birth);
            }
            catch {
                Log.Write(LogLevel.ERROR, "Can not convert birth to outlook format while synchronizing {0} {1}, input data is \"{2}\"", mContact.name, mContact.lname, mContact.birth);
            }
            
            rContact.Department = mContact.dept;
            rContact.JobTitle = mContact.title;
            // The server codes gender as "1" for male and "2" for female. Anything else, including
            // null or "", becomes unspecified, and RDOtoGALLALIA writes that back as "".
            switch(mContact.gender) {
            case "1":
                rContact.Gender = rdoGender.rdoMale;
                break;
            case "2":
                rContact.Gender = rdoGender.rdoFemale;
                break;
            default:
                rContact.Gender = rdoGender.rdoUnspecified;
                break;
            }

            if(mContact.email != null) {
                List<GALLALIAProperty<string>> emailList = new List<GALLALIAProperty<string>>(mContact.email);

                // The preferred address goes to Email1, or the first entry if none is flagged. The
                // rest fill Email2 and Email3 in list order. E.g. [a, b(pref), c] gives Email1=b,
                // Email2=a, Email3=c, and a fourth entry would be ignored.
                int index = emailList.FindIndex(x => x.is_pref == 1);
                if(index >= 0) {
                    rContact.Email1Address = emailList[index].value;
                    rContact.Email1DisplayName = "";
                    emailList.RemoveAt(index);
                }
                else if(emailList.Count >= 1) {
                    rContact.Email1Address = emailList[0].value;
                    rContact.Email1DisplayName = "";
                    emailList.RemoveAt(0);
                }

                if(emailList.Count >= 1) {
                    rContact.Email2Address = emailList[0].value;
                    rContact.Email2DisplayName = "";
                    emailList.RemoveAt(0);
                }

                if(emailList.Count >= 1) {
                    rContact.Email3Address = emailList[0].value;
                    rContact.Email3DisplayName = "";
                    emailList.RemoveAt(0);
                }
            }

            if(mContact.tel != null) {
                List<GALLALIAProperty<string>> telList = new List<GALLALIAProperty<string>>(mContact.tel);

                // Primary claims the preferred number, or else the first one, before any typed
                // search runs, so that entry is not offered again as a home or work number. E.g.
                // [HOME_TEL a, WORK_TEL b, HOME_TEL c] with no flag gives Primary=a, Home=c,
                // Business=b, and Home2 is skipped because c sat at the end of the list.
                int index = telList.FindIndex(x => x.is_pref == 1);
                if(index >= 0) {
                    // The literal text "NULL" from the server is shown in Outlook as an empty
                    // number; the same mapping is applied to every phone slot below.
                    rContact.PrimaryTelephoneNumber = telList[index].value == "NULL"? "": telList[index].value;
                    telList.RemoveAt(index);
                }
                else if(telList.Count >= 1) {
                    rContact.PrimaryTelephoneNumber = telList[0].value == "NULL" ? "" : telList[0].value;
                    telList.RemoveAt(0);
                }

                index = telList.FindIndex(x => x.property_type == M2KPType.HOME_TEL.ToString("d"));
                if(index >= 0) {
                    rContact.HomeTelephoneNumber = telList[index].value == "NULL" ? "" : telList[index].value;
                    telList.RemoveAt(index);
                }
                // Home2 is looked for from the position of the first home match, in the list
                // already shortened by that match.
                if(index >= 0 && index < telList.Count) {
                    index = telList.FindIndex(index, x => x.property_type == M2KPType.HOME_TEL.ToString("d"));
                    if(index >= 0) {
                        rContact.Home2TelephoneNumber = telList[index].value == "NULL" ? "" : telList[index].value;
                        telList.RemoveAt(index);
                    }
                }
 
                index = telList.FindIndex(x => x.property_type == M2KPType.WORK_TEL.ToString("d"));
                if (index >= 0) {
                    rContact.BusinessTelephoneNumber = telList[index].value == "NULL" ? "" : telList[index].value;
                    telList.RemoveAt(index);
                }
                // Same two-step search as for home numbers. When no work number was found, index
                // is -1 and Business2 is not looked for.
                if(index >= 0 && index < telList.Count) {
                    index = telList.FindIndex(index, x => x.property_type == M2KPType.WORK_TEL.ToString("d"));
                    if(index >= 0) {
                        rContact.Business2TelephoneNumber = telList[index].value == "NULL" ? "" : telList[index].value;
                        telList.RemoveAt(index);
                    }
                }

                // Any of the three cell types fills the single mobile field. Only the first one
                // found is used, and any others are dropped.
                index = telList.FindIndex(x => x.property_type == M2KPType.CELL.ToString("d") || x.property_type == M2KPType.HOME_CELL.ToString("d") || x.property_type == M2KPType.WORK_CELL.ToString("d"));
                if (index >= 0) {
                    rContact.MobileTelephoneNumber = telList[index].value == "NULL" ? "" : telList[index].value;
                    telList.RemoveAt(index);
                }

                index = telList.FindIndex(x => x.property_type == M2KPType.HOME_FAX.ToString("d"));
                if(index >= 0) {
                    rContact.HomeFaxNumber = telList[index].value == "NULL" ? "" : telList[index].value;
                    telList.RemoveAt(index);
                }

                index = telList.FindIndex(x => x.property_type == M2KPType.WORK_FAX.ToString("d"));
                if (index >= 0) {
                    rContact.BusinessFaxNumber = telList[index].value == "NULL" ? "" : telList[index].value;
                    telList.RemoveAt(index);
                }
            }

            if(mContact.address != null) {
                List<GALLALIAProperty<GALLALIAAddress>> addressList = new List<GALLALIAProperty<GALLALIAAddress>>(mContact.address);

                // Home and work addresses are chosen by type. The first address left after both,
                // whatever its type, becomes Other. Only the street has its "NULL" text mapped to
                // empty; city, country, state and zip are copied as they are.
                int index = addressList.FindIndex(x => x.property_type == M2KPType.HOME.ToString("d"));
                if(index >= 0) {
                    rContact.HomeAddressStreet = addressList[index].value.address == "NULL" ? "" : addressList[index].value.address;
                    rContact.HomeAddressCity = addressList[index].value.city;
                    rContact.HomeAddressCountry = addressList[index].value.country;
                    rContact.HomeAddressState = addressList[index].value.prefecture;
                    rContact.HomeAddressPostalCode = addressList[index].value.zip;
                    addressList.RemoveAt(index);
                }

                index = addressList.FindIndex(x => x.property_type == M2KPType.WORK.ToString("d"));
                if(index >= 0) {
                    rContact.BusinessAddressStreet = addressList[index].value.address == "NULL" ? "" : addressList[index].value.address;
                    rContact.BusinessAddressCity = addressList[index].value.city;
                    rContact.BusinessAddressCountry = addressList[index].value.country;
                    rContact.BusinessAddressState = addressList[index].value.prefecture;
                    rContact.BusinessAddressPostalCode = addressList[index].value.zip;
                    addressList.RemoveAt(index);
                }

                if(addressList.Count >= 1) {
                    rContact.OtherAddressStreet = addressList[0].value.address == "NULL" ? "" : addressList[0].value.address;
                    rContact.OtherAddressCity = addressList[0].value.city;
                    rContact.OtherAddressCountry = addressList[0].value.country;
                    rContact.OtherAddressState = addressList[0].value.prefecture;
                    rContact.OtherAddressPostalCode = addressList[0].value.zip;
                    addressList.RemoveAt(0);
                }
            }

            if(mContact.url != null) {
                List<GALLALIAProperty<string>> urlList = new List<GALLALIAProperty<string>>(mContact.url);

                // Only home- and work-typed URLs are used; URLs of any other type are not copied.
                int index = urlList.FindIndex(x => x.property_type == M2KPType.HOME.ToString("d"));
                if(index >= 0) {
                    rContact.PersonalHomePage = urlList[index].value;
                    urlList.RemoveAt(index);
                }
                
                index = urlList.FindIndex(x => x.property_type == M2KPType.WORK.ToString("d"));
                if(index >= 0) {
                    rContact.BusinessHomePage = urlList[index].value;
                    urlList.RemoveAt(index);
                }
            }

            if(mContact.im != null) {
                // Only the first IM entry is copied, with no preference check, and the list is not
                // copied because nothing is removed from it.
                if(mContact.im.Count >= 1) {
                    rContact.IMAddress = mContact.im[0].value;
                }
            }
        }

        /// <summary>
        /// Turns null Outlook strings into "" so the server field is cleared rather than left out
        /// by GALLALIAToRequestParam, which skips null fields.
        /// </summary>
        static string getRDOValue(string value) {
            if(value == null) {
                return "";
            }
            return value;
        }

        /// <summary>
        /// Writes an Outlook contact back into an existing server contact. The lists are updated in
        /// place rather than rebuilt, so entries and attributes that have no Outlook field stay as
        /// they were. Null lists are created first so RDOPropertyToGALLALIA can add to them.
        /// </summary>
        public static void RDOtoGALLALIA(RDOContactItem rContact, GALLALIAContact mContact) {

            mContact.nick = getRDOValue(rContact.NickName);
            mContact.name = getRDOValue(rContact.FirstName);
            mContact.lname = getRDOValue(rContact.LastName);
            mContact.occupation = getRDOValue(rContact.Profession);
            mContact.orgname = getRDOValue(rContact.CompanyName);

            // Only dates after DateTime.MinValue and before today are sent. Today, any later date
            // and an unset MinValue all become "". E.g. a birthday of 5 March 1980 is sent as
            // "1980/03/05", whatever the machine's culture.
            if(rContact.Birthday < DateTime.Today && rContact.Birthday > DateTime.MinValue) {
                mContact.birth = rContact.Birthday.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            else {
                mContact.birth = "";
            }

            mContact.dept = getRDOValue(rContact.Department);
            mContact.title = getRDOValue(rContact.JobTitle);

            switch(rContact.Gender) {
            case rdoGender.rdoMale:
                mContact.gender = "1";
                break;
            case rdoGender.rdoFemale:
                mContact.gender = "2";
                break;
            default:
                mContact.gender = "";
                break;
            }

            if(mContact.email == null) {
                mContact.email = new List<GALLALIAProperty<string>>();
            }

            // Each list is copied so RDOPropertyToGALLALIA can mark items as claimed by removing them
            // from the copy, while the real list keeps every item and its order.
            List<GALLALIAProperty<string>> emailList = new List<GALLALIAProperty<string>>(mContact.email);
            // The Outlook e-mail fields map in order: Email1 takes the preferred address, or adds
            // one flagged preferred. Email2 and Email3 take the next unclaimed entries in list
            // order, the same order GALLALIAToRDO read them in.
            RDOPropertyToGALLALIA(mContact.email, emailList, rContact.Email1Address, x => x.is_pref == 1, new GALLALIAProperty<string>() { is_pref = 1 }, 0, true);
            RDOPropertyToGALLALIA(mContact.email, emailList, rContact.Email2Address, null, null, 0, true);
            RDOPropertyToGALLALIA(mContact.email, emailList, rContact.Email3Address, null, null, 0, true);

            if(mContact.tel == null) {
                mContact.tel = new List<GALLALIAProperty<string>>();
            }

            List<GALLALIAProperty<string>> telList = new List<GALLALIAProperty<string>>(mContact.tel);

            // Primary runs before the typed searches, as in GALLALIAToRDO, so it may claim a typed
            // entry. If the list is empty, a new entry flagged preferred is added.
            RDOPropertyToGALLALIA(mContact.tel, telList, rContact.PrimaryTelephoneNumber, x => x.is_pref == 1, new GALLALIAProperty<string>() { is_pref = 1 }, 0, true);

            // index is the home match's position in telList, or -1 if there was no match.
            int index = RDOPropertyToGALLALIA(mContact.tel, telList, rContact.HomeTelephoneNumber, x => x.property_type == M2KPType.HOME_TEL.ToString("d"), new GALLALIAProperty<string>() { property_type = M2KPType.HOME_TEL.ToString("d") });
            // The second home number searches from the position where the first home match was
            // found, in the copy already shortened by it. With no first match the search starts at 0.
            RDOPropertyToGALLALIA(mContact.tel, telList, rContact.Home2TelephoneNumber, x => x.property_type == M2KPType.HOME_TEL.ToString("d"), new GALLALIAProperty<string>() { property_type = M2KPType.HOME_TEL.ToString("d") }, Math.Max(index, 0));

            // With no work number in the list, the Business2 search from 0 also finds none, so a
            // second new WORK_TEL entry is added. Home2 behaves the same way.
            index = RDOPropertyToGALLALIA(mContact.tel, telList, rContact.BusinessTelephoneNumber, x => x.property_type == M2KPType.WORK_TEL.ToString("d"), new GALLALIAProperty<string>() { property_type = M2KPType.WORK_TEL.ToString("d") });
            RDOPropertyToGALLALIA(mContact.tel, telList, rContact.Business2TelephoneNumber, x => x.property_type == M2KPType.WORK_TEL.ToString("d"), new GALLALIAProperty<string>() { property_type = M2KPType.WORK_TEL.ToString("d") }, Math.Max(index, 0));

            // Any cell type is accepted as a match, but a newly added mobile entry is always typed
            // HOME_CELL.
            RDOPropertyToGALLALIA(mContact.tel, telList, rContact.MobileTelephoneNumber, x => x.property_type == M2KPType.CELL.ToString("d") || x.property_type == M2KPType.HOME_CELL.ToString("d") || x.property_type == M2KPType.WORK_CELL.ToString("d"), new GALLALIAProperty<string>() { property_type = M2KPType.HOME_CELL.ToString("d") });
            RDOPropertyToGALLALIA(mContact.tel, telList, rContact.HomeFaxNumber, x => x.property_type == M2KPType.HOME_FAX.ToString("d"), new GALLALIAProperty<string>() { property_type = M2KPType.HOME_FAX.ToString("d") });
            RDOPropertyToGALLALIA(mContact.tel, telList, rContact.BusinessFaxNumber, x => x.property_type == M2KPType.WORK_FAX.ToString("d"), new GALLALIAProperty<string>() { property_type = M2KPType.WORK_FAX.ToString("d") });

            if(mContact.address == null) {
                mContact.address = new List<GALLALIAProperty<GALLALIAAddress>>();
            }

            List<GALLALIAProperty<GALLALIAAddress>> addressList = new List<GALLALIAProperty<GALLALIAAddress>>(mContact.address);
            GALLALIAAddress tmpAddress = null;
            // An address is built only when Outlook's combined address text is non-empty.
            // Otherwise null is passed, which claims the server's home entry and sets its value to
            // null, so the RemoveAll at the end deletes it.
            if(rContact.HomeAddress != null && rContact.HomeAddress != "") {
                tmpAddress = new GALLALIAAddress {
                    address = rContact.HomeAddressStreet,
                    city = rContact.HomeAddressCity,
                    country = rContact.HomeAddressCountry,
                    prefecture = rContact.HomeAddressState,
                    zip = rContact.HomeAddressPostalCode
                };
            }
            RDOPropertyToGALLALIA(mContact.address, addressList, tmpAddress, x => x.property_type == M2KPType.HOME.ToString("d"), new GALLALIAProperty<GALLALIAAddress>() { property_type = M2KPType.HOME.ToString("d") });

            tmpAddress = null;
            if(rContact.BusinessAddress != null && rContact.BusinessAddress != "") {
                tmpAddress = new GALLALIAAddress {
                    address = rContact.BusinessAddressStreet,
                    city = rContact.BusinessAddressCity,
                    country = rContact.BusinessAddressCountry,
                    prefecture = rContact.BusinessAddressState,
                    zip = rContact.BusinessAddressPostalCode
                };
            }
            RDOPropertyToGALLALIA(mContact.address, addressList, tmpAddress, x => x.property_type == M2KPType.WORK.ToString("d"), new GALLALIAProperty<GALLALIAAddress>() { property_type = M2KPType.WORK.ToString("d") });

            tmpAddress = null;
            if(rContact.OtherAddress != null && rContact.OtherAddress != "") {
                tmpAddress = new GALLALIAAddress {
                    address = rContact.OtherAddressStreet,
                    city = rContact.OtherAddressCity,
                    country = rContact.OtherAddressCountry,
                    prefecture = rContact.OtherAddressState,
                    zip = rContact.OtherAddressPostalCode
                };
            }
            // Other takes the first address left unclaimed by home and work, whatever its type,
            // matching how GALLALIAToRDO filled it. A newly added one has no property_type.
            RDOPropertyToGALLALIA(mContact.address, addressList, tmpAddress, null, null, 0, true);

            if(mContact.url == null) {
                mContact.url = new List<GALLALIAProperty<string>>();
            }

            List<GALLALIAProperty<string>> urlList = new List<GALLALIAProperty<string>>(mContact.url);
            RDOPropertyToGALLALIA(mContact.url, urlList, rContact.PersonalHomePage, x => x.property_type == M2KPType.HOME.ToString("d"), new GALLALIAProperty<string>() { property_type = M2KPType.HOME.ToString("d") });
            RDOPropertyToGALLALIA(mContact.url, urlList, rContact.BusinessHomePage, x => x.property_type == M2KPType.WORK.ToString("d"), new GALLALIAProperty<string>() { property_type = M2KPType.WORK.ToString("d") });

            if(mContact.im == null) {
                mContact.im = new List<GALLALIAProperty<string>>();
            }
            List<GALLALIAProperty<string>> imList = new List<GALLALIAProperty<string>>(mContact.im);
            // The single Outlook IM address overwrites the first IM entry, or adds one when the
            // list is empty.
            RDOPropertyToGALLALIA(mContact.im, imList, rContact.IMAddress, null, null, 0, true);

            // Entries whose value became null are dropped only after all matching is done. Because
            // each null value has already claimed its server entry, that entry is deleted here
            // instead of being reused for another slot.
            mContact.email.RemoveAll(x => x.value == null);
            mContact.tel.RemoveAll(x => x.value == null);
            mContact.address.RemoveAll(x => x.value == null);
            mContact.url.RemoveAll(x=>x.value == null);
            mContact.im.RemoveAll(x => x.value == null);

        }

        /// <summary>
        /// Writes an Outlook value into the server's list without losing the server's extra data
        /// (types, preference flags). tmpList is a working copy of propertyList that holds the same
        /// item objects. Setting .value on a found item therefore updates propertyList in place.
        /// Each matched item is then removed from tmpList, so a later call for another Outlook
        /// field cannot claim it again. If nothing matches, a new item is appended, using
        /// defaultProperty so the server gets the right type or preference. A null value still
        /// claims or adds an item; RDOtoGALLALIA strips those at the end. The return value is the match
        /// position in tmpList, or -1, and callers use it as the start for the second Home or
        /// Business search.
        /// </summary>
        static int RDOPropertyToGALLALIA<T>(List<GALLALIAProperty<T>> propertyList, List<GALLALIAProperty<T>> tmpList, T value, Predicate<GALLALIAProperty<T>> predicate = null, GALLALIAProperty<T> defaultProperty = null, int index = 0, bool matchFirst = false) {
            int fIndex = -1;
            // The search is skipped when there is no predicate or when index is at or past the end
            // of the copy; both count as no match.
            if(predicate != null && index < tmpList.Count) {
                fIndex = tmpList.FindIndex(index, predicate);
            }
            if(fIndex >= 0) {
                tmpList[fIndex].value = value;
                tmpList.RemoveAt(fIndex);
            }
            else if(tmpList.Count >= 1 & matchFirst) {
                tmpList[0].value = value;
                tmpList.RemoveAt(0);
            }
            else {
                if(defaultProperty != null) {
                    // defaultProperty is added itself, not copied, so each caller passes a freshly
                    // created object.
                    defaultProperty.value = value;
                    propertyList.Add(defaultProperty);
                }
                else {
                    propertyList.Add(new GALLALIAProperty<T> { value = value });
                }
            }

            // The returned position refers to an item already removed from tmpList, so a search
            // started there begins at the entry that followed it.
            return fIndex;
        }

        public static NameValueCollection GALLALIAToRequestParam(GALLALIAContact mContact) {
            NameValueCollection param = new NameValueCollection();
            // Every public field of the contact becomes form data. Null fields are skipped. String
            // fields go under their own name. Property lists are expanded by
            // GALLALIAPropertyToRequestParam. Fields of any other type are not sent.
            mContact.GetType().GetFields().ToList().ForEach(x => {
                if(x.GetValue(mContact) == null) { 
                    return;
                }
                if(x.FieldType == typeof(string)) {
                    param.Add(x.Name, x.GetValue(mContact).ToString());
                }
                else if(x.FieldType == typeof(List<GALLALIAProperty<GALLALIAAddress>>)) {
                    // Each list yields its own collection, and Add merges it in. A key that is
                    // already present gets the new value appended instead of replaced.
                    param.Add(GALLALIAPropertyToRequestParam(x.Name, (List<GALLALIAProperty<GALLALIAAddress>>)x.GetValue(mContact)));
                }
                else if(x.FieldType == typeof(List<GALLALIAProperty<string>>)) {
                    param.Add(GALLALIAPropertyToRequestParam(x.Name, (List<GALLALIAProperty<string>>)x.GetValue(mContact)));
                }
            });

            return param;
        }

        /// <summary>
        /// Expands one property list into keys indexed by list position. E.g. for "email" and [a,
        /// b(is_pref 1, property_type t)] it gives email_0=a, email_1=b, email_pref_index=1 and
        /// email_1_property_type=t.
        /// </summary>
        static NameValueCollection GALLALIAPropertyToRequestParam<T>(string name, List<GALLALIAProperty<T>> propertyList) {
            NameValueCollection param = new NameValueCollection();
            int propIndex = 0;
            foreach(var x in propertyList) {
                if(typeof(T) == typeof(GALLALIAAddress)) {
                    // This branch runs only when T is GALLALIAAddress, so the value is recast to
                    // reach its parts.
                    var add = (GALLALIAAddress)(object)x.value;
                    // Address parts are keyed by their own names, such as city_0 or zip_1, not by
                    // the list name, while the pref and type keys still use the list name.
                    if(add.address != null) {
                        param.Add("address" + "_" + propIndex, add.address);
                    }
                    if(add.city != null) {
                        param.Add("city" + "_" + propIndex, add.city);
                    }
                    if(add.country != null) {
                        param.Add("country" + "_" + propIndex, add.country);
                    }
                    if(add.prefecture != null) {
                        param.Add("prefecture" + "_" + propIndex, add.prefecture);
                    }
                    if(add.zip != null) {
                        param.Add("zip" + "_" + propIndex, add.zip);
                    }
                }
                else {
                    if(x.value != null) {
                        param.Add(name + "_" + propIndex, x.value.ToString());
                    }
                }
                // Only the first preferred entry is reported, because the key is added at most
                // once.
                if(x.is_pref == 1 && param[name + "_pref_index"] == null) {
                    param.Add(name + "_pref_index", propIndex.ToString());
                }
                if(x.property_type != null) {
                    param.Add(name + "_" + propIndex + "_property_type", x.property_type);
                }
                if(x.custom_type != null) {
                    param.Add(name + "_" + propIndex + "_custom_type", x.custom_type);
                }
                // The counter advances for every entry, even one whose value was not sent, so keys
                // stay aligned with list positions.
                propIndex++;
            }

            return param;
        }

        public static StatusData genStatus(GALLALIAContact mContact) {
            StatusData status = new StatusData();
            status.id = mContact.statusId;
            status.parent = mContact.parent_id;
            // The etag is the server's modification time as text, so a changed mtime gives a new
            // etag.
            status.etag = mContact.mtime.ToString();
            return status;
        }

        public static StatusData genStatus(GALLALIADirectory mDir) {
            StatusData status = new StatusData();
            status.id = mDir.folder_id;
            status.parent = mDir.parent_id;
            // The folder name serves as etag, so only a rename changes it.
            status.etag = mDir.folder_name;
            return status;
        }

        public static StatusData genStatus(GALLALIAAddressBookEntry mEntry) {
            StatusData status = new StatusData();
            status.id = mEntry.statusId;
            status.parent = mEntry.parent_id;
            status.etag = mEntry.etag;
            return status;
        }

        public static StatusData genStatus(RDOContactItem rContact) {
            StatusData status = new StatusData();
            status.id = rContact.EntryID;
            // The parent is the EntryID of the folder that holds the contact.
            status.parent = rContact.Parent.EntryID;
            // Outlook's last modification time is converted by Util.datetime2Timestamp and written
            // as text.
            status.etag = Util.datetime2Timestamp(rContact.LastModificationTime).ToString();
            return status;
        }

        public static StatusData genStatus(RDOFolder rFolder) {
            StatusData status = new StatusData();
            status.id = rFolder.EntryID;
            status.parent = rFolder.Parent.EntryID;
            status.etag = rFolder.Name;
            return status;
        }

        public static StatusData genStatus(RDOEntry rEntry) {
            // Any entry that is not a contact is treated as a directory.
            if(rEntry.type == EntryType.contact) {
                return ContactConverter.genStatus(rEntry.contact);
            }
            return ContactConverter.genStatus(rEntry.directory);
        }
    }

    /// <summary>
    /// Server address-book record. The [DataMember] fields are serialized under their field names,
    /// so renaming one changes the expected key.
    /// </summary>
    [DataContract]
    public class GALLALIAAddressBook {
        [DataMember]
        public string adb_id;
        [DataMember]
        public int adb_type;
        [DataMember]
        public string adb_name;
        [DataMember]
        public int adb_perm;
    }

    /// <summary>
    /// Server folder record. genStatus builds a folder's status from folder_id, parent_id and
    /// folder_name.
    /// </summary>
    [DataContract]
    public class GALLALIADirectory {
        [DataMember]
        public string folder_id;
        [DataMember]
        public string parent_id;
        [DataMember]
        public string folder_name;
        [DataMember]
        public string adb_name;
        [DataMember]
        public string adb_path;
    }
}
