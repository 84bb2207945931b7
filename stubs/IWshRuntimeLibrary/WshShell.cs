// Stand-in for IWshRuntimeLibrary (Windows Script Host): WshShell.CreateShortcut, whose Save
// writes the shortcut file as plain "key=value" lines with its target, arguments and working
// folder (a real .lnk is a Windows binary format).
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public IWshShortcut CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    public class WshShortcut : IWshShortcut
    {
        public WshShortcut(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; private set; }
        public string Arguments { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }

        public void Save()
        {
            File.WriteAllLines(FullName, new[] {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory
            });
        }
    }
}
