/*
 * Start-up checks: whether another copy of this executable is running under the same user, and
 * whether an RDOSession COM object can be created.
 */
using Redemption;
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace Utility
{
    public static class SystemUtil
    {
        public static bool checkDup()
        {
            String processName = String.Empty;
            // The current process's executable name is read through WMI Win32_Process, and that
            // name is then used to list every process that shares it.
            String query = "Select * From Win32_Process Where ProcessID = " + Process.GetCurrentProcess().Id;
            var searcher = new ManagementObjectSearcher(query);

            foreach (ManagementObject process in searcher.Get())
            {
                processName = process["Name"].ToString();
                break;
            }

            // Backslashes and double quotes are escaped because the name goes inside a quoted WQL
            // string literal.
            String escapedName = processName.Replace("\\", "\\\\").Replace("\"", "\\\"");
            var processSearcher = new ManagementObjectSearcher("Select * from Win32_Process Where Name = \"" + escapedName + "\"");

            foreach (ManagementObject process in processSearcher.Get())
            {
			    if (Convert.ToInt32(process["ProcessId"]) != Process.GetCurrentProcess().Id)
                {
                    String[] argList = {String.Empty, String.Empty};
                    // GetOwner returns 0 on success and fills the array with the owner's user name
                    // and domain; both must match the current user for the process to count as a
                    // duplicate.
                    int nReturns = Convert.ToInt32(process.InvokeMethod("GetOwner", argList));

                    if (nReturns == 0)
                    {
                        if(argList[0] == Environment.UserName && argList[1] == Environment.UserDomainName)
                        {
                            Log.Write(LogLevel.INFO, "Same process is running. pid({0})", process["ProcessId"]);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static String checkOffice()
        {
            try
            {
                Type type = Type.GetTypeFromCLSID(new Guid("29AB7A12-B531-450E-8F7A-EA94C2F3C05F"));
                RDOSession session = (RDOSession)Activator.CreateInstance(type);
            }
            catch (Exception e)
            {
                // A CO_E_WRONGOSFORAPP error gives "msgBitError"; any other failure is logged and
                // gives "msgLibError". A null return means the object was created.
                if (e.Message.Contains("CO_E_WRONGOSFORAPP"))
                    return "msgBitError";
                else
                {
                    Log.Write(LogLevel.ERROR, "check office failed, Exception: {0}", e.ToString());
                    return "msgLibError";
                }
            }
            return null;
        }
    }
}
