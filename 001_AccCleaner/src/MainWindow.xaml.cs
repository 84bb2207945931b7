/*
 * A WPF window that resets OutlookSync's local data. At startup it sends logging to the shared log
 * file, fills in a default backup folder and kills any running OutlookSync processes. When the
 * clean button is pressed, Outlook is shut down first. Then every top-level file in the app folder
 * except the log is moved into a new timestamped backup subfolder, OutlookSync is started again
 * from this program's directory, and the window closes. CloseOutlook asks Outlook to quit through
 * COM before force-killing it, and it reports success only when no outlook process is left.
 */
using Outlook = Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Utility;

namespace AccCleaner
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Logging is set up first so that errors from the kill step below are written to
            // acc_log, which the clean step later leaves in place.
            Log.setLogFile(Constant.logFile);
            bakPath.Text = Path.Combine(Constant.appPath, "backup");
            try
            {
                // OutlookSync is stopped so that its files in the app folder are not held open
                // when they are moved later; each kill waits up to 10 s for the process to exit.
                var process = Process.GetProcessesByName("OutlookSync");
                if (process.Length > 0)
                {
                    foreach (var item in process)
                    {
                        item.Kill();
                        item.WaitForExit(10000);
                        item.Close();
                    }
                }
            }catch(Exception ex)
            {
                // A failure here is only logged, and the window still opens.
                Log.Write(LogLevel.ERROR, "Close OutlookSync process failed, exception: {0}",ex);
            }
        }

        /// <summary>
        /// Lets the user replace the default backup root; if the dialog is cancelled, the text
        /// field keeps its value.
        /// </summary>
        private void Btn_ChosePath(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    bakPath.Text = dlg.SelectedPath;
                    Log.Write(LogLevel.DEBUG, "Bakup folder is set to: {0}",bakPath.Text);
                }
            }
        }

        private void Btn_DoClean(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each run gets its own subfolder named by local time down to the second in the
                // 14-digit form yyyyMMddHHmmss, so runs in different seconds never share a folder.
                var bak_path = Path.Combine(bakPath.Text, DateTime.Now.ToString("yyyyMMddHHmmss"));
                string sourcefile = null;
                string destfile = null;
                // Nothing is moved unless Outlook is confirmed closed; otherwise the user is asked
                // to close it by hand and the window stays open.
                if (!CloseOutlook())
                {
                    MessageBox.Show("請先手動關閉Outlook");
                    return;
                }
                if (!Directory.Exists(bakPath.Text))
                {
                    Directory.CreateDirectory(bakPath.Text);
                }
                if (!Directory.Exists(bak_path))
                {
                    Directory.CreateDirectory(bak_path);
                }
                // Only top-level files are moved, and subfolders stay where they are; any file
                // whose name contains acc_log is skipped because it is the log file set in the
                // constructor.
                foreach (var item in Directory.GetFiles(Constant.appPath).Select(p => Path.GetFileName(p)).ToArray())
                {
                    if (!item.Contains("acc_log"))
                    {
                        sourcefile = Path.Combine(Constant.appPath, item);
                        destfile = Path.Combine(bak_path, item);
                        // If a move throws, control jumps to the catch below, and files already
                        // moved stay in the backup folder.
                        File.Move(sourcefile, destfile);
                        Log.Write(LogLevel.DEBUG, "Moving {0} to {1}", sourcefile, destfile);
                    }
                }
                // OutlookSync.exe is started with this program's base directory as its working
                // directory.
                var process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        FileName = "OutlookSync.exe"
                    }
                };
                process.Start();
                Log.Write(LogLevel.DEBUG, "Try to restart OutlookSync");
                // The window closes only after the restart has been started.
                Close();
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.ERROR, "Clean account failed, exception: {0}", ex);
                MessageBox.Show("發生錯誤，請再試一次或洽技術人員");
                Close();
            }
        }

        private static bool CloseOutlook()
        {
            try
            {
                // If no outlook process is running, there is nothing to close.
                if (Process.GetProcessesByName("outlook").Count() == 0)
                    return true;
                // The COM object is created from the fixed CLSID and cast to Outlook.Application
                // so that Outlook can be asked to quit normally before any force kill.
                Outlook.Application outlookApp = (Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));
                ReleaseOutlookApp(outlookApp);
                var listTask = new List<Task>();
                foreach (var process in Process.GetProcessesByName("outlook"))
                {
                    // Every outlook process gets up to 60 s to exit, waited on in parallel, and
                    // WaitAll also caps the total wait at 60 s.
                    listTask.Add(Task.Run(() => process.WaitForExit(1000 * 60)));
                }
                Task.WaitAll(listTask.ToArray(), 1000 * 60);
                if (Process.GetProcessesByName("outlook").Count() > 0)
                {
                    listTask.Clear();
                    // Processes still running are force-killed, with 10 s allowed for each one and
                    // overall; errors for a single process are ignored.
                    foreach (var process in Process.GetProcessesByName("outlook"))
                    {
                        listTask.Add(Task.Run(() =>
                            {
                                try
                                {
                                    process.Kill();
                                    process.WaitForExit(1000 * 10);
                                }
                                catch
                                {
                                }
                            }));
                    }
                    Task.WaitAll(listTask.ToArray(), 1000 * 10);
                }
            }
            catch
            {
                // Any unexpected error counts as failure, so the caller moves no files.
                return false;
            }
            // Returns true only if no outlook process is left after all the steps above.
            return Process.GetProcessesByName("outlook").Count() == 0;
        }
        private static void ReleaseOutlookApp(Outlook.Application app)
        {
            try
            {
                // Quit asks Outlook to exit, then the COM reference is released and collection is
                // forced; any exception on this path is ignored.
                app.Quit();
                Marshal.ReleaseComObject(app);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {
            }
            finally
            {
                app = null;
            }
        }
    }
}
