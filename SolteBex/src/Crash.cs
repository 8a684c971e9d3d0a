using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolteBex {

    /// <summary>
    /// Last-chance error handling: whatever goes wrong, it's written to a log
    /// file the user can send us, and the window never just vanishes.
    /// </summary>
    static class Crash {

        /// <summary>
        /// Set once the first report has shown its box; every later report is only appended to the
        /// log and then returns.
        /// </summary>
        static bool shown;

        public static string LogFile {
            get { return Path.Combine(Shell.DataFolder, "crash.log"); }
        }

        /// <summary>
        /// Record an exception and (the first time only) tell the user.
        /// Called from places where there's no question of
        /// recovering — showing an error box and crashing is fine there,
        /// provided the details are saved first.
        /// </summary>
        public static void Report(Exception e, string where) {
            // The whole entry is built before anything can fail, so the log gets the complete text
            // or nothing.
            string details = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}, {3}\r\n",
                                           DateTime.Now, BrowserForm.AppName, BrowserForm.Version, where) +
                             string.Format("Windows {0} ({1}-bit), .NET Framework {2}\r\n",
                                           Environment.OSVersion.Version,
                                           Environment.Is64BitProcess ? "64" : "32",
                                           NetRelease()) +
                             string.Format("{0}\r\n\r\n", e);
            // Failures writing the log are swallowed so that reporting never throws a second
            // exception. The log is written before the box, because the box waits on the user and
            // may be followed by an exit.
            try {
                Directory.CreateDirectory(Shell.DataFolder);
                File.AppendAllText(LogFile, details);
            } catch (Exception) { }

            if (shown) return;
            shown = true;
            try {
                if (MessageBox.Show("SolteBex ran into a problem and has to close. " +
                                    "Its details are kept in a file; sending that file to " +
                                    "Syteto helps fix it.\n\nShow the file?", BrowserForm.AppName,
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                    Process.Start("explorer.exe", "/select,\"" + LogFile + "\"");
            } catch (Exception) { }
            // A "start" report returns so the caller carries on. Any other first report ends the
            // process with exit code 1.
            if (where != "start") Environment.Exit(1);
        }

        /// <summary>
        /// Returns the registry Release value, or "unknown" when the key or value is absent or
        /// can't be read.
        /// </summary>
        static string NetRelease() {
            try {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    return k == null ? "unknown" : (k.GetValue("Release") ?? "unknown").ToString();
            } catch (Exception) { return "unknown"; }
        }
    }
}
