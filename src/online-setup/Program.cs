/*
 * Starts the Windows Forms message loop with a single SetupForm. Any exception that escapes it is
 * logged to a file in the temp folder, and the process then exits with code 1.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ZentaTro
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Application.Run(new SetupForm());
            }
            catch (Exception exc)
            {
                try { Log("fatal: " + exc.ToString()); } catch (Exception) { }
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Appends a timestamped line to zentatro.log in the temp folder and ignores any write
        /// failure. It returns the log path either way.
        /// </summary>
        public static string Log(string msg)
        {
            string p = Path.Combine(Path.GetTempPath(), "zentatro.log");
            try { File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine); } catch (Exception) { }
            return p;
        }
    }
}
