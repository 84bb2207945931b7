/*
 * Walks a local Redemption folder tree into RDOEntry items and gives helpers for folder names and
 * recursive folder deletion. getEntryList starts at the folder with the given entry ID and lists
 * its subfolders and contacts, depth first. The name helpers treat "name" followed by digits as a
 * copy of "name", which getUniqueFolderName uses to choose the next free name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Redemption;
using Utility;

namespace QuaroNix
{
    public static class RDOEntryHendler
    {   
        // 获取联系人列表
        public static List<RDOEntry> getEntryList(string rdoid)
        {
            // The starting folder is looked up by entry ID and is not itself added to the list.
            var folder = RDOUtil.Store.GetFolderFromID(rdoid);

            var list = new List<RDOEntry>();

            pushEntryToList(folder, list);

            return list;
        }

        /// <summary>
        /// Each folder is added before its own contents, and a folder's subfolders come before its
        /// contacts; the collections are 1-based.
        /// </summary>
        private static void pushEntryToList(RDOFolder folder, List<RDOEntry> list)
        {
            // 1. push directory
            for (int i = 1; i <= folder.Folders.Count; ++i)
            {
                var subFolder = folder.Folders.Item(i);

                list.Add(new RDOEntry {
                    type = EntryType.directory,
                    directory = subFolder
                });

                pushEntryToList(subFolder, list);
            }

            // 2. push contact
            for(int i = 1; i <= folder.Items.Count; ++i)
            {
                var mail = folder.Items.Item(i);

                //如果不是联系人，则跳过
                if (!mail.MessageClass.StartsWith("IPM.Contact"))
                {
                    continue;
                }

                list.Add(new RDOEntry {
                    type = EntryType.contact,
                    contact = (RDOContactItem)mail
                });
            }
        }

        public static bool matchFolderName(RDOFolder folder, string name)
        {
            // For name "Work", "Work" and "Work2" match but "Work-2" and "Works" do not.
            Regex regex = new Regex(string.Format("^{0}[0-9]*$", Regex.Escape(name)));
            return regex.IsMatch(folder.Name);
        }

        public static string getUniqueFolderName(RDOFolder parent, string name)
        {
            // Picks the lowest unused suffix, counting the bare name as 0. Existing "Work",
            // "Work1", "Work3" give [0,1,3] and the loop stops at 2, giving "Work2"; with only
            // "Work1", 0 is free and "Work" is returned.
            Regex regex = new Regex(string.Format("^{0}([0-9]+)$", Regex.Escape(name)));

            List<int> suffixList = new List<int>();

            foreach(RDOFolder subFolder in parent.Folders )
            {
                if (subFolder.Name == name)
                {
                    suffixList.Add(0);
                }
                else if (regex.IsMatch(subFolder.Name))
                {
                    suffixList.Add(Convert.ToInt32(regex.Match(subFolder.Name).Groups[1].Value));
                }
            }

            suffixList.Sort();

            int suffix = 0;
            for(suffix = 0; suffix < suffixList.Count; ++suffix)
            {
                if (suffixList[suffix] != suffix)
                {
                    break;
                }
            }

            if (suffix != 0)
            {
                return name + suffix;
            }

            return name;
        }

        public static void removeFolder(RDOFolder folder)
        {
            if (folder.Folders.Count > 0)
            {
                // Children are deleted before their parent, from the last one back.
                for (int i = folder.Folders.Count; i >= 1; i--)
                {
                    var subFolder = folder.Folders.Item(i);
                    removeFolder(subFolder);
                }
            }
            // Each folder is taken out of the address book view before it is deleted.
            folder.ShowAsOutlookAB = false;
            folder.Delete();
        }
    }
}
