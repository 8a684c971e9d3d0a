using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tests")]

namespace SolteBex
{
    /// <summary>
    /// Where the program keeps its files, and the way out to the user's usual browser.
    /// </summary>
    internal static class Shell
    {
        public static string DataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolteBex");

        /// <summary>
        /// Hands the address to whatever opens addresses here: Windows itself, or xdg-open elsewhere.
        /// False when nothing could open it.
        /// </summary>
        public static bool OpenOutside(string uri)
        {
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Unix)
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                else if ((Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, "xdg-open"))))
                    Process.Start(new ProcessStartInfo("xdg-open", "\"" + uri.Replace("\"", "%22") + "\"") { UseShellExecute = false });
                else return false;
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
