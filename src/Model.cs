/*
 * Appends diagnostic text to errorlog.txt in the application's startup folder and reports the
 * operating system version. The exception overload builds one block with the time, message, stack
 * trace and details of the innermost recorded frame. Both overloads open the file in append mode
 * and close it in a finally block.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MenuUninstaller
{
    public class Model
    {

        public static void WriteToErrorLog(Exception ex) // top level
        {
            StreamWriter sw = null;
            try
            {
                // Passing true opens the file for appending and creates it if absent, so entries
                // from every run accumulate.
                sw = new StreamWriter(Application.StartupPath + @"\errorlog.txt", true);

                // Passing true asks for file and line data; without symbol files GetFileLineNumber
                // and GetFileColumnNumber return 0.
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(ex, true);
                StringBuilder strBdr = new StringBuilder();

                strBdr.AppendLine("Error Date :" + DateTime.Now);
                strBdr.AppendLine("Message : " + ex.Message);
                strBdr.AppendLine("Start Trace : " + ex.StackTrace);
                strBdr.AppendLine("Target Site : " + ex.TargetSite);
                strBdr.AppendLine("Source : " + ex.Source);
                strBdr.AppendLine("Data : " + ex.Data);
                // Frame 0 of an exception's stack trace is the method where it was thrown.
                strBdr.AppendLine("Name : " + st.GetFrame(0).GetMethod().Name);
                strBdr.AppendLine("Line : " + st.GetFrame(0).GetFileLineNumber());
                strBdr.AppendLine("Column : " + st.GetFrame(0).GetFileColumnNumber());
                strBdr.AppendLine();
                strBdr.AppendLine("-----------------------------------------------------------------------------");

                sw.WriteLine(strBdr.ToString());
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Writes the text as a single line, with no timestamp or separator.
        /// </summary>
        public static void WriteToErrorLog(String text) // top level
        {
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(Application.StartupPath + @"\errorlog.txt", true);
                sw.WriteLine(text);
            }
            catch(Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Returns only the version numbers of Environment.OSVersion, not the platform name.
        /// </summary>
        public static Version getOSVersion()
        {
            OperatingSystem osinfo = Environment.OSVersion;
            return osinfo.Version;
        }
    }
}
