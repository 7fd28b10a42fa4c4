using System;
using System.Globalization;
using System.IO;

namespace _i
{
    // The launcher's diagnostic log: one timestamped line a call, appended to launcher.log in the
    // launcher's data folder (the folder DeviceId uses).
    internal static class DiagLog
    {
        private static readonly object gate = new object();

        internal static void Important(string message)
        {
            // Logging never throws to its caller; a line that cannot be written is dropped.
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELSABEXAuto");
                Directory.CreateDirectory(folder);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine;
                lock (gate) File.AppendAllText(Path.Combine(folder, "launcher.log"), line);
            }
            catch { }
        }
    }
}
