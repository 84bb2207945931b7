// The calling program's part, in short: sets the account up, imports and syncs the personal
// calendar and the contacts against the server, and prints what each side holds afterwards.
// Usage: Example.exe EMAIL PASSWORD HOST PROFILE FOLDER
using System;
using System.IO;
using System.Linq;
using QuaroNix;
using Redemption;
using Utility;

public static class Program
{
    public static int Main(string[] args)
    {
        // Fewer than five arguments ends with exit code 2 before anything is created. Arguments
        // past the fifth are ignored.
        if (args.Length < 5)
        {
            Console.Error.WriteLine("usage: Example.exe EMAIL PASSWORD HOST PROFILE FOLDER");
            return 2;
        }
        // A relative FOLDER is resolved against the current directory. The log, the status
        // database and the contact status all go under this path.
        string folder = Path.GetFullPath(args[4]);
        Directory.CreateDirectory(folder);
        // The log file is set before Settings.create, so the message on its failure (exit code 1)
        // can point the user to it.
        Log.setLogFile(Path.Combine(folder, "log"));
        if (!Settings.create(args[0], args[1], args[2], args[3], folder))
        {
            Console.Error.WriteLine("Settings.create failed (see the log in {0})", folder);
            return 1;
        }
        Console.WriteLine("Logged in to {0} as {1}", GALLALIAUtil.uri, Settings.account.sEmail);

        // Default-calendar mode: personal calendar "1" is Outlook's own Calendar folder.
        Settings.conf.bDefaultMode = true;
        Settings.account.updateStore(folder);
        Settings.save();
        // This database is closed only at the end of Main, after both the calendar and the contact
        // passes.
        StatusDatabase.CreateDatabase(Path.Combine(folder, "status.db"));
        RDOUtil.loadProfileAndStore(Settings.account.sProfile, Settings.account.sStore);

        // What the user did in Outlook before this sync.
        var appointment = (RDOAppointmentItem)RDOUtil.Store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar).Items.Add();
        appointment.Subject = "Dentist (added in Outlook)";
        appointment.Start = DateTime.Today.AddDays(3).AddHours(16);
        appointment.Duration = 45;
        // The item is saved before the sync loop, so the sync finds it already in Outlook.
        appointment.Save();

        // Item1 is matched against the server calendar's sID, and only entries typed PERSONAL are
        // synced here.
        foreach (var selected in Settings.syncData.SyncCalendars.Where(c => c.Item2 == GALLALIACalendarType.PERSONAL))
        {
            CalendarSyncStatus.loadCalendarStatusList();
            // First throws if no personal calendar on the server has the selected ID.
            GALLALIACalendar calendar = GALLALIAUtil.getCalendarsByType(GALLALIACalendarType.PERSONAL).First(c => c.sID == selected.Item1);
            RDOUtil.importGALLALIACalendar(calendar, Settings.conf.bDefaultMode);
            new CalendarSynchronizer(calendar).syncEventsInCalendar();

            Console.WriteLine("Outlook calendar now holds:");
            foreach (RDOAppointmentItem item in RDOUtil.getAppointmentsInCalendar(CalendarSyncStatus.GALLALIACalendarIDToEntryID(calendar.sID, calendar.Type)))
                Console.WriteLine("  {0:yyyy-MM-dd HH:mm} - {1:HH:mm}  {2}{3}", item.Start, item.End, item.Subject, item.IsRecurring ? " (recurring)" : "");
            Console.WriteLine("Server calendar '{0}' now holds:", calendar.sDisplayName);
            foreach (GALLALIAEvent ev in GALLALIAUtil.getEventsOfCalendar(calendar))
                Console.WriteLine("  {0}  {1}", ev.bIsAllday ? ev.getStartDay().ToString("yyyy-MM-dd") : ev.getStartTime().ToString("yyyy-MM-dd HH:mm"), ev.sSummary);
        }

        var contactStatus = new ContactSyncStatus(Path.Combine(folder, "contacts"));
        var contactSync = new ContactSynchronizer(contactStatus);
        contactSync.doSync();
        // The book's folder exists in Outlook after the first pass; the user adds a contact to it.
        RDOFolder book = RDOUtil.Store.GetFolderFromID(contactStatus.getAddressBook("").root.rdo.id);
        var contact = (RDOContactItem)book.Items.Add();
        contact.FirstName = "Erin";
        contact.LastName = "Lin";
        contact.Email1Address = "erin@example.test";
        contact.Save();
        // This second pass is what carries the contact added just above to the server.
        contactSync.doSync();

        Console.WriteLine("Outlook contacts now hold:");
        foreach (RDOEntry entry in RDOEntryHendler.getEntryList(book.EntryID))
            Console.WriteLine("  {0}", entry.type == EntryType.contact ? entry.contact.FirstName + " " + entry.contact.LastName + " <" + entry.contact.Email1Address + ">" : "[" + entry.directory.Name + "]");
        Console.WriteLine("Server contacts now hold:");
        foreach (GALLALIAAddressBookEntry entry in M2KAPI.getEntryList(""))
        {
            GALLALIAContact c = entry.etype == EntryType.contact ? M2KAPI.getContact("", entry.id) : null;
            // A contact without emails prints as "Erin Lin <>", because FirstOrDefault gives null
            // and null concatenates as an empty string.
            Console.WriteLine("  {0}", c != null ? c.name + " " + c.lname + " <" + c.email.Select(e => e.value).FirstOrDefault() + ">" : "[" + entry.display + "]");
        }
        StatusDatabase.closeDbConnection();
        return 0;
    }
}
