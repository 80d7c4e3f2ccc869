/*
 * Runs the built MMDPrintPDF program end to end against a database reached through SqlClient. Most
 * tests insert one queue row in autommd_printpdf with flag 'w', start the program under Mono and
 * wait for it to exit, then read back that row's flag and counts and its entry in
 * AUTOPRINT_MMD_ERRLOG. The connection test instead calls Form1.CheckConnection directly, once
 * with a wrong password and once with a port nobody listens on.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MMDPrintPDF;
using Xunit;

namespace MMDPrintPDF.Tests
{
    // The jobs of MMDPrintPDF, run against the SQL Server stand-in, the CUPS queue MMD_Test
    // and the event log folder that "./run.sh test" sets up.
    public class Form1Tests
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The first four lines are used as server, user ID, password and database name, in that
        /// order.
        /// </summary>
        static readonly string[] Settings = File.ReadAllLines(Path.Combine(Bin, "MMDSettings.ini"));

        [Fact]
        public void StartMarksRowWithMissingFileAsError()
        {
            Queue("START", "/nonexistent/start.pdf", "MMD_Test", 1);

            RunProgram();

            // Counts come back as long (1L), since the server sends integer columns as 8-byte
            // integers; a count never set stays NULL.
            Assert.Equal(new object[] { "E", DBNull.Value, 1L }, Counts("START"));
            Assert.Equal(new object[] { "File not Exists" }, ErrorLog("START"));
        }

        [Fact]
        public void PrintedDocumentCountsSuccess()
        {
            // Mono runs an executable document itself. Like a viewer, this one is still printing after the
            // 10-second wait and closes, a moment later, when CloseMainWindow asks it to (SIGTERM on Mono).
            string document = Path.Combine(Path.GetTempPath(), "mmd-printed.sh");
            File.WriteAllText(document, "#!/bin/sh\ntrap 'sleep 2; exit 0' TERM\nsleep 30 &\nwait\n");
            // Without the execute bit, Mono refuses to run the script, which is what the
            // PRINTERROR test relies on.
            Process.Start("chmod", "+x " + document).WaitForExit();
            Queue("PRINTED", document, "MMD_Test", 2);

            RunProgram();

            // The success count equals the two copies queued, and the failure count stays NULL.
            Assert.Equal(new object[] { "P", 2L, DBNull.Value }, Counts("PRINTED"));
            // The day's application log is named by today's date in MM-dd-yyyy form.
            string log = File.ReadAllText(Path.Combine(Bin, @"AppLog\" + DateTime.Now.ToString("MM-dd-yyyy") + ".txt"));
            Assert.Contains("Successfully Printed" + Environment.NewLine + "Message : " + document, log);
        }

        [Fact]
        public void PrintErrorIsLoggedWithItsMessage()
        {
            string document = Path.Combine(Path.GetTempPath(), "mmd-error.pdf");
            // A minimal one-page PDF written without the execute bit, so starting it fails.
            File.WriteAllText(document, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
            Queue("PRINTERROR", document, "MMD_Test", 1);

            RunProgram();

            Assert.Equal(new object[] { "E", DBNull.Value, 1L }, Counts("PRINTERROR"));
            // Mono's message when it refuses to shell-execute a file without the execute bit.
            Assert.Equal(new object[] { "Access denied" }, ErrorLog("PRINTERROR"));
        }

        [Fact]
        public void EmptyPrinterIsInvalid()
        {
            Queue("NOPRINTER", "/nonexistent/noprinter.pdf", "", 1);

            RunProgram();

            // An empty printer name marks the row as an error but sets neither count.
            Assert.Equal(new object[] { "E", DBNull.Value, DBNull.Value }, Counts("NOPRINTER"));
            Assert.Equal(new object[] { "Invalid Printer Specified" }, ErrorLog("NOPRINTER"));
        }

        [Fact]
        public void CheckConnectionFailsOnWrongPasswordAndMissingServer()
        {
            using (var form = new Form1())
            {
                // Prefixing the right password with "wrong" makes it fail while the server and
                // user stay valid.
                Assert.False(form.CheckConnection(ConnectionString(Settings[0], "wrong" + Settings[2])));
                // The variable holds "local:" followed by the event log folder; any .log file
                // under it, in any subfolder, may hold the entry.
                string eventLog = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
                Assert.Contains(Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories), entry => File.ReadAllText(entry).TrimEnd().EndsWith(":BE LOGIN INFO IS INCORRECT"));

                // Binding port 0 yields a free port; stopping the listener leaves nothing there,
                // so the connection is refused.
                var unused = new TcpListener(IPAddress.Loopback, 0);
                unused.Start();
                int port = ((IPEndPoint)unused.LocalEndpoint).Port;
                unused.Stop();
                Assert.False(form.CheckConnection(ConnectionString("localhost," + port, Settings[2])));
            }
        }

        // The built program with its shipped settings, as the task scheduler starts it; it must exit by itself.
        static void RunProgram()
        {
            var start = new ProcessStartInfo("mono", "MMDPrintPDF.exe") { WorkingDirectory = Bin, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                // The program must exit by itself within 60 seconds, or the test fails.
                Assert.True(process.WaitForExit(60000));
            }
        }

        // Form1's connection string, with the settings' database and user.
        static string ConnectionString(string server, string password)
        {
            return "Data Source=" + server + ";Initial Catalog=" + Settings[3] + "; User ID=" + Settings[1] + ";Password=" + password;
        }

        static void Queue(string docno, string filename, string printer, int copies)
        {
            // The values are pasted into the statement text, so none of them may contain a single
            // quote.
            Row("insert into autommd_printpdf (autommd_docno, autommd_doc_ou, autommd_doc_type, autommd_date, autommd_filename, autommd_Printer, AUTOMMD_NOOFCOPIES, autommd_flag)"
                + " values ('" + docno + "', 1, 'INV', getdate(), '" + filename + "', '" + printer + "', " + copies + ", 'w')");
        }

        // The row's flag, AUTOMMD_SUCCESS_CNT and AUTOMMD_FAIL_CNT.
        static object[] Counts(string docno)
        {
            return Row("select autommd_flag, AUTOMMD_SUCCESS_CNT, AUTOMMD_FAIL_CNT from autommd_printpdf where autommd_docno = '" + docno + "'");
        }

        static object[] ErrorLog(string docno)
        {
            return Row("select MMD_ERRLOG_DESC from AUTOPRINT_MMD_ERRLOG where MMD_ERRLOG_DOCNO = '" + docno + "'");
        }

        static object[] Row(string sql)
        {
            using (var connection = new SqlConnection(ConnectionString(Settings[0], Settings[2])))
            {
                connection.Open();
                using (var reader = new SqlCommand(sql, connection).ExecuteReader())
                {
                    // If no row matches, every element stays null rather than DBNull, so a missing
                    // row fails the comparisons above.
                    var values = new object[reader.FieldCount];
                    if (reader.Read())
                        reader.GetValues(values);
                    return values;
                }
            }
        }
    }
}
