using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        static readonly string[] Settings = File.ReadAllLines(Path.Combine(Bin, "MMDSettings.ini"));

        [Fact]
        public void StartMarksRowWithMissingFileAsError()
        {
            Queue("START", "/nonexistent/start.pdf", "MMD_Test", 1);
            var start = new ProcessStartInfo("mono", "MMDPrintPDF.exe") { WorkingDirectory = Bin, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000));
            }
            Assert.Equal(new object[] { "E", DBNull.Value, 1L }, Row("select autommd_flag, AUTOMMD_SUCCESS_CNT, AUTOMMD_FAIL_CNT from autommd_printpdf where autommd_docno = 'START'"));
            Assert.Equal(new object[] { "File not Exists" }, Row("select MMD_ERRLOG_DESC from AUTOPRINT_MMD_ERRLOG where MMD_ERRLOG_DOCNO = 'START'"));
        }

        [Fact]
        public void PrintedDocumentCountsSuccess()
        {
            // Mono runs an executable document itself; one still running after the 10-second wait is a success.
            string document = Path.Combine(Path.GetTempPath(), "mmd-printed.sh");
            File.WriteAllText(document, "#!/bin/sh\nexec sleep 30\n");
            Process.Start("chmod", "+x " + document).WaitForExit();
            Queue("PRINTED", document, "MMD_Test", 1);

            RunPrintPdf();

            Assert.Equal(new object[] { "P", 1L, DBNull.Value }, Row("select autommd_flag, AUTOMMD_SUCCESS_CNT, AUTOMMD_FAIL_CNT from autommd_printpdf where autommd_docno = 'PRINTED'"));
            string log = File.ReadAllText(Bin + @"AppLog\" + DateTime.Now.ToString("MM-dd-yyyy") + ".txt");
            Assert.Contains("Successfully Printed" + Environment.NewLine + "Message : " + document, log);
        }

        [Fact]
        public void PrintErrorIsLoggedWithItsMessage()
        {
            string document = Path.Combine(Path.GetTempPath(), "mmd-error.pdf");
            File.WriteAllText(document, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
            Queue("PRINTERROR", document, "MMD_Test", 1);

            RunPrintPdf();

            Assert.Equal(new object[] { "E", DBNull.Value, 1L }, Row("select autommd_flag, AUTOMMD_SUCCESS_CNT, AUTOMMD_FAIL_CNT from autommd_printpdf where autommd_docno = 'PRINTERROR'"));
            // Mono's message when it refuses to shell-execute a file without the execute bit.
            Assert.Equal(new object[] { "Access denied" }, Row("select MMD_ERRLOG_DESC from AUTOPRINT_MMD_ERRLOG where MMD_ERRLOG_DOCNO = 'PRINTERROR'"));
        }

        [Fact]
        public void EmptyPrinterIsInvalid()
        {
            Queue("NOPRINTER", "/nonexistent/noprinter.pdf", "", 1);

            RunPrintPdf();

            Assert.Equal(new object[] { "E", DBNull.Value, DBNull.Value }, Row("select autommd_flag, AUTOMMD_SUCCESS_CNT, AUTOMMD_FAIL_CNT from autommd_printpdf where autommd_docno = 'NOPRINTER'"));
            Assert.Equal(new object[] { "Invalid Printer Specified" }, Row("select MMD_ERRLOG_DESC from AUTOPRINT_MMD_ERRLOG where MMD_ERRLOG_DOCNO = 'NOPRINTER'"));
        }

        [Fact]
        public void CheckConnectionFailsOnWrongPasswordAndMissingServer()
        {
            using (var form = new Form1())
            {
                Assert.False(form.CheckConnection("Data Source=" + Settings[0] + ";Initial Catalog=" + Settings[3] + "; User ID=" + Settings[1] + ";Password=wrong" + Settings[2]));
                string eventLog = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
                Assert.Contains(Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories), entry => File.ReadAllText(entry).TrimEnd().EndsWith(":BE LOGIN INFO IS INCORRECT"));

                var unused = new TcpListener(IPAddress.Loopback, 0);
                unused.Start();
                int port = ((IPEndPoint)unused.LocalEndpoint).Port;
                unused.Stop();
                Assert.False(form.CheckConnection("Data Source=localhost," + port + ";Initial Catalog=" + Settings[3] + "; User ID=" + Settings[1] + ";Password=" + Settings[2]));
            }
        }

        // Form1_Load's settings, then its printpdf, as the program runs them.
        static void RunPrintPdf()
        {
            using (var form = new Form1 { strserver = Settings[0], strusername = Settings[1], strpassword = Settings[2], strdatabase = Settings[3] })
            {
                form.printpdf();
            }
        }

        static void Queue(string docno, string filename, string printer, int copies)
        {
            Row("insert into autommd_printpdf (autommd_docno, autommd_doc_ou, autommd_doc_type, autommd_date, autommd_filename, autommd_Printer, AUTOMMD_NOOFCOPIES, autommd_flag)"
                + " values ('" + docno + "', 1, 'INV', getdate(), '" + filename + "', '" + printer + "', " + copies + ", 'w')");
        }

        static object[] Row(string sql)
        {
            using (var connection = new SqlConnection("Data Source=" + Settings[0] + ";Initial Catalog=" + Settings[3] + "; User ID=" + Settings[1] + ";Password=" + Settings[2]))
            {
                connection.Open();
                using (var reader = new SqlCommand(sql, connection).ExecuteReader())
                {
                    var values = new object[reader.FieldCount];
                    if (reader.Read())
                        reader.GetValues(values);
                    return values;
                }
            }
        }
    }
}
