/*
 * Holds the shared paths: an OutlookSync folder under the user's roaming application data, and the
 * acc_log file inside it.
 */
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using Utility;

namespace AccCleaner
{
    class Constant
    {
        public static string appPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OutlookSync");
        public static string logFile = Path.Combine(appPath, "acc_log");
        public Constant()
        {
        }
    }
}
