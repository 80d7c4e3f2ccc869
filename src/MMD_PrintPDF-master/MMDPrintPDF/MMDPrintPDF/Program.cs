/*
 * Starts the form only when this process can take the named mutex "MMDPrintPDF" without waiting,
 * so a second launch does not run a print batch alongside the first. If the mutex is already held,
 * the launch logs an event-log error and ends itself.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace MMDPrintPDF
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Mutex mMutex = new Mutex(false, "MMDPrintPDF");
            try
            {
                // WaitOne(0, false) tests the mutex without blocking; a false result means another
                // holder already owns it.
                if (mMutex.WaitOne(0,false ))
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1());
                }
                else
                {
                    EventLog myLog = new EventLog();
                    myLog.Source = "MMD Print PDF Error";
                    myLog.WriteEntry("An instance of the application is already running.:static main", EventLogEntryType.Error);
                    myLog.Close();
                    myLog.Dispose();
                    Process current = Process.GetCurrentProcess();

                    // If any other process has the same name, the current process is killed, which
                    // ends this launch at once; the finally block below does not run in that case.
                    foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                    {
                        if (process.Id != current.Id)
                        {

                            Process.GetCurrentProcess().Kill();
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                EventLog myLog = new EventLog();
                myLog.Source = "MMD Print PDF Error";
                myLog.WriteEntry(ex.Message + ":static main", EventLogEntryType.Error);
                myLog.Close();
                myLog.Dispose();
            }
            finally
            {
                // Closes this process's handle to the named mutex, whichever branch ran.
                if (mMutex != null)
                {
                    mMutex.Close();
                    mMutex = null;
                }
            }
        }
    }
}
