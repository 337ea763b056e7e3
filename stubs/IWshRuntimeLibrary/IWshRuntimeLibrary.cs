// Stand-in for the Windows Script Host object model (the COM library IWshRuntimeLibrary), which
// exists only on Windows. It is compiled into the console where MSBuild cannot resolve the COM
// reference, with only what Utility.AddShortcut uses. Save writes the shortcut's fields as text
// lines in place of a Windows .lnk file.
using System.IO;

namespace IWshRuntimeLibrary
{
    interface IWshShortcut
    {
        string Description { get; set; }
        string IconLocation { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        private string _pathLink;

        public WshShortcut(string pathLink)
        {
            _pathLink = pathLink;
        }

        public string Description { get; set; }
        public string IconLocation { get; set; }
        public string TargetPath { get; set; }

        public void Save()
        {
            File.WriteAllLines(_pathLink, new[] { "TargetPath=" + TargetPath, "Description=" + Description, "IconLocation=" + IconLocation });
        }
    }
}
