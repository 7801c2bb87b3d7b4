using System;
using System.Diagnostics;
using System.IO;

namespace brabelia.lib
{
    public class Diagnostic
    {
        /// <summary>
        /// Logging stays off unless this flag is set to true, and this class has nothing that sets
        /// it.
        /// </summary>
        private static bool enabled = false;

        public static void Debug(String line)
        {
            if (enabled)
            {
                System.Diagnostics.Debug.WriteLine("[brabelia] " + line);

                WriteToFile(line, true, true);
            }
        }

        public static void WriteToFile(string strWriteLine, bool addTime, bool appendToFile)
        {
            try
            {
                string Line = "";
                bool append = false;

                if (addTime) Line = Line + DateTime.Now.ToString() + ": ";
                if (appendToFile) append = true;
                Line = Line + strWriteLine;

                // The file is opened and closed on every call, with no lock between threads.
                StreamWriter w = new StreamWriter(@"C:\BrabeLiaLog.log", append);
                w.WriteLine(Line);
                w.Close();
            }
            catch (Exception e)
            {
                // Write failures go to the Windows event log under the BrabeLia source, so the
                // caller never sees them; without the rights to register that source the entry is
                // dropped.
                try
                {
                    EventLog.WriteEntry("BrabeLia", e.Message);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
