using System;
using System.Diagnostics;
using System.IO;

namespace ElraRex.classes
{
    public class fileHelper
    {
        public static string GetTempFolder()
        {
            return Path.GetTempPath();
        }

        /// <summary>The Downloads folder of the user plus <paramref name="sub"/>, created when missing and ending in a separator.</summary>
        public string CheckPathDownload(string sub)
        {
            string path = Environment.GetEnvironmentVariable("USERPROFILE") + @"\Downloads\" + sub;
            if (!path.EndsWith(@"\")) path += @"\";
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Opens the file with the program the system has for it.</summary>
        public void OpenFile(string path)
        {
            try
            {
                Process.Start(path);
            }
            catch (Exception ex)
            {
                FrmBrowser.Log("OpenFile " + path + ": " + ex.Message);
            }
        }
    }
}
