/*
 * Runs one unattended print pass when the form loads, then exits the application. It reads
 * connection details and a folder path from MMDSettings.ini and tests the connection. It then
 * pulls up to ten queued rows flagged 'w' from autommd_printpdf and sends each PDF to its named
 * printer through the shell PrintTo verb. Values for the current row sit in shared fields
 * (strdocno, strmmdprinter and the rest) that DocParameters and CreateLog read, so those fields
 * must be set before either is called. SqlWriter reuses sqlcon, which is open only while printpdf
 * runs, and the outcome of each copy is written back as a counter and a flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Net.Mail;
using System.IO;
using System.Media;
using System.Threading;



namespace MMDPrintPDF
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Sqlquery is one shared buffer for the statement handed to SqlWriter; each branch
        /// overwrites it just before use.
        /// </summary>
        public string cmsserver, cmsusername, cmspassword, cmsauthen, cmsdup, cmslogopath, cmspapersize, Sqlquery = "";
        public int cmspapersz, cmsflag;
        public string cmsedflag, folderpath, strserver, strusername, strpassword, strdatabase, strfdrpath;
        public StreamReader streamread;
        /// <summary>
        /// Result of the latest PrintDocument call; printpdf resets it to false at the start of
        /// each row and reads it after each copy.
        /// </summary>
        public bool printstatus;
        /// <summary>
        /// Opened in printpdf and reused by SqlWriter for every update and error-log insert, so
        /// SqlWriter only works while printpdf holds this connection open.
        /// </summary>
        public SqlConnection sqlcon;
        public SqlCommand sqlmmdcmd;
        public SqlDataAdapter sqlmmddtadapt;
        public DataSet dtmmdset;
        public int rowcount, rowcount1;
        /// <summary>
        /// Values of the row being processed; DocParameters binds all five as query parameters and
        /// CreateLog writes three of them to the text log.
        /// </summary>
        public string strdocno, strdocou, strdoctype, strmmdfilename, strmmdprinter;
        public int strmmdnoofcopies;
        public PrinterSettings mmdprinter;



        public Form1()
        {
            InitializeComponent();
            // Application.StartupPath is the folder of the executable, so MMDSettings.ini is
            // looked up beside it rather than in the working directory.
            folderpath = Application.StartupPath;         
        }

        private void Form1_Load(object sender, EventArgs e)
        {
           
            string strConn=string.Empty;bool resultstatus=false;
            string functionName = "Form load";

            try
            {

                // The file is read by position, five lines in this order: server, user name,
                // password, database, folder path. A file with fewer lines makes ReadLine return
                // null, Trim then throws, and the catch below logs the error without printing
                // anything.
                streamread = new StreamReader(Path.Combine(folderpath, "MMDSettings.ini"));
                strserver = streamread.ReadLine().Trim();
                strusername = streamread.ReadLine().Trim();
                strpassword = streamread.ReadLine().Trim();
                strdatabase = streamread.ReadLine().Trim();
                strfdrpath = streamread.ReadLine().Trim();
                strConn = "Data Source=" + strserver + ";Initial Catalog=" + strdatabase + "; User ID=" + strusername + ";Password=" + strpassword;
                // Printing is skipped when the connection test fails; CheckConnection has already
                // written the reason to the event log.
                resultstatus = CheckConnection(strConn);
                if (resultstatus == true)
                    printpdf();
            }
            catch (Exception ex)
            {
                EventWriter(ex.Message, functionName);
            }
            finally
            {
                if (streamread != null)
                    streamread.Dispose();
                // Application.Exit runs whether printing succeeded or not, so the form is never
                // left open for use: each launch does a single batch and quits.
                Application.Exit();
            }
           
        }
        public void printpdf()
        {
            string functionName = "PrintPDF Fun";
            try
            {
                PrinterSettings settings = new PrinterSettings();
                sqlcon = new SqlConnection();
                sqlcon.ConnectionString = "Data Source=" + strserver + ";Initial Catalog=" + strdatabase + "; User ID=" + strusername + ";Password=" + strpassword;
                sqlcon.Open();
                // Takes at most ten waiting rows (flag 'w') per run, read with nolock; rows not
                // reached stay 'w' for a later launch. CommandTimeout 0 lets the query wait
                // without a time limit.
                sqlmmdcmd = new SqlCommand("select top 10 autommd_docno,autommd_doc_ou,autommd_doc_type,autommd_date,autommd_filename,autommd_Printer,AUTOMMD_NOOFCOPIES from autommd_printpdf with (nolock) where autommd_flag = 'w'", sqlcon);
                sqlmmdcmd.CommandTimeout = 0;
                sqlmmddtadapt = new SqlDataAdapter();
                sqlmmddtadapt.SelectCommand = sqlmmdcmd;
                dtmmdset = new DataSet();
                sqlmmddtadapt.Fill(dtmmdset);
                rowcount1 = dtmmdset.Tables[0].Rows.Count;
                if (dtmmdset.Tables.Count > 0)
                {
                    for (int rowcountddt = 0; rowcountddt < rowcount1; rowcountddt++)
                    {
                        printstatus = false;
                        strdocno = ""; strdocou = ""; strdoctype = ""; strmmdfilename = ""; strmmdprinter = "";
                        // A direct string cast throws if the column is NULL; the outer catch then
                        // ends the whole batch, and rows after this one keep flag 'w'.
                        strdocno = (string)dtmmdset.Tables[0].Rows[rowcountddt]["autommd_docno"];
                        strdocou = Convert.ToString(dtmmdset.Tables[0].Rows[rowcountddt]["autommd_doc_ou"]);
                        strdoctype = (string)dtmmdset.Tables[0].Rows[rowcountddt]["autommd_doc_type"];
                        strmmdfilename = (string)dtmmdset.Tables[0].Rows[rowcountddt]["autommd_filename"];
                        strmmdprinter = (string)dtmmdset.Tables[0].Rows[rowcountddt]["autommd_Printer"];
                        // Convert.ToInt16 throws OverflowException for a value above 32767, which
                        // also ends the batch in the outer catch.
                        strmmdnoofcopies = Convert.ToInt16(dtmmdset.Tables[0].Rows[rowcountddt]["AUTOMMD_NOOFCOPIES"]);
                        // One PrinterSettings object is reused for every row; assigning
                        // PrinterName and then reading IsValid tells whether that printer is
                        // installed on this machine.
                        settings.PrinterName = strmmdprinter;
                        if (settings.IsValid)
                        {
                            // Each copy is a separate PrintTo call with its own database update,
                            // so the flag ends up reflecting the last copy. Example: with 2 copies
                            // where the first prints and the second throws, SUCCESS_CNT and
                            // FAIL_CNT each rise by 1 and the flag ends as 'E'. A copy count of 0
                            // or less prints nothing and leaves the row at 'w'.
                            for (int ncnt = 1; ncnt <= strmmdnoofcopies; ncnt++)
                            {
                                PrintDocument(strmmdfilename, strmmdprinter);
                                if (printstatus == true)
                                {
                                    CreateLog("Successfully Printed", functionName);
                                    // The WHERE clause matches on document type, number, OU and
                                    // file name, so every queued row sharing those four values is
                                    // updated together.
                                    Sqlquery = "Update autommd_printpdf set AUTOMMD_SUCCESS_CNT = ISNULL(AUTOMMD_SUCCESS_CNT,0) + 1 ,autommd_flag='P'  where autommd_doc_type = @doctype and autommd_docno=@docno and autommd_doc_ou=@docou and autommd_filename=@filename";
                                    SqlWriter(Sqlquery, DocParameters(null));
                                }
                                else
                                {
                                    CreateLog("Error not printing", functionName);
                                    Sqlquery = "Update autommd_printpdf set AUTOMMD_FAIL_CNT = ISNULL(AUTOMMD_FAIL_CNT,0) + 1, autommd_flag='E'  where autommd_doc_type = @doctype and autommd_docno=@docno and autommd_doc_ou=@docou and autommd_filename=@filename";
                                    SqlWriter(Sqlquery, DocParameters(null));
                                }                                
                            }
                        }
                        else
                        {


                            // An unknown printer marks the row 'E' without touching either counter
                            // and writes one error-log row for the whole request, not one per
                            // copy.
                            Sqlquery = "Update autommd_printpdf set autommd_flag='E'  where autommd_doc_type = @doctype and autommd_docno=@docno and autommd_doc_ou=@docou and autommd_filename=@filename";
                            SqlWriter(Sqlquery, DocParameters(null));
                            Sqlquery = "insert into AUTOPRINT_MMD_ERRLOG(MMD_ERRLOG_DOCNO,MMD_ERRLOG_DOC_OU,MMD_ERRLOG_DOC_TYPE,MMD_ERRLOG_PRINTER,MMD_ERRLOG_REPORT_NAME,MMD_ERRLOG_DATE,MMD_ERRLOG_DESC)";
                            Sqlquery = Sqlquery + " values (@docno,@docou,@doctype,@printer,@filename,getdate(),@desc)";
                            SqlWriter(Sqlquery, DocParameters("Invalid Printer Specified"));
                            EventWriter("Invalid Printer Specified", functionName);
                            CreateLog("Invalid Printer Specified", functionName);
                            printstatus = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventWriter(ex.Message, functionName);
                
            }
            finally
            {
                // Cleanup runs even after an exception; the connection is closed and disposed only
                // if it is still open.
                if (dtmmdset != null)
                    dtmmdset.Dispose();
                if (sqlmmddtadapt != null)
                    sqlmmddtadapt.Dispose();
                if (sqlmmdcmd != null)
                    sqlmmdcmd.Dispose();
                if (sqlcon.State == ConnectionState.Open)
                {
                    sqlcon.Close();
                    sqlcon.Dispose();
                }               
                
             }
        }   

        public void PrintDocument(string fileName, string printerName)
        {
            string functionName = "PrintDocument";
            
                // A missing file leaves printstatus unchanged and relies on printpdf having reset
                // it to false, so the caller counts the copy as failed. The error-log row is
                // written here; the fail-count update is done by the caller.
                if (File.Exists(fileName))
                {
                    try
                    {
                        // With UseShellExecute set, the PrintTo verb asks the program registered
                        // for the file type to print the file to the printer named in Arguments.
                        // The quotes keep a printer name that contains spaces as a single
                        // argument.
                        var process = new Process();
                        process.StartInfo.FileName = fileName;
                        process.StartInfo.Verb = "PrintTo";
                        process.StartInfo.UseShellExecute = true;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.StartInfo.Arguments = "\"" + printerName + "\"";
                        process.Start();

                        if (!process.HasExited)
                        {
                            // Waits at most 10000 ms for the viewer to exit before its window is
                            // closed.
                            process.WaitForExit(10000);// allow process to print to printer
                        }
                        process.EnableRaisingEvents = true;
                        process.CloseMainWindow();
                        process.Close();
                        KillAdobe("AcroRd32");
                        // printstatus becomes true once the process has been started, waited on
                        // and closed without an exception.
                        printstatus = true;
                    }
                    catch (Exception ex)
                    {
                        printstatus = false;
                        EventWriter(ex.Message, functionName);
                        CreateLog(ex.Message, functionName);
                        Sqlquery = "insert into AUTOPRINT_MMD_ERRLOG(MMD_ERRLOG_DOCNO,MMD_ERRLOG_DOC_OU,MMD_ERRLOG_DOC_TYPE,MMD_ERRLOG_PRINTER,MMD_ERRLOG_REPORT_NAME,MMD_ERRLOG_DATE,MMD_ERRLOG_DESC)";
                        Sqlquery = Sqlquery + " values (@docno,@docou,@doctype,@printer,@filename,getdate(),@desc)";
                        // An exception thrown by this insert is not caught here; it propagates to
                        // the catch in printpdf and ends the batch.
                        SqlWriter(Sqlquery, DocParameters(ex.Message));
                    }
                }
                else
                {                    
                    CreateLog("File Not Exists", functionName);
                    Sqlquery = "insert into AUTOPRINT_MMD_ERRLOG(MMD_ERRLOG_DOCNO,MMD_ERRLOG_DOC_OU,MMD_ERRLOG_DOC_TYPE,MMD_ERRLOG_PRINTER,MMD_ERRLOG_REPORT_NAME,MMD_ERRLOG_DATE,MMD_ERRLOG_DESC)";
                    Sqlquery = Sqlquery + " values (@docno,@docou,@doctype,@printer,@filename,getdate(),@desc)";
                    SqlWriter(Sqlquery, DocParameters("File not Exists"));
                   
                }
        }
        /// <summary>
        /// Kills the first running process whose name starts with name and returns true, or returns
        /// false when none match; only one match is killed per call.
        /// </summary>
        static bool KillAdobe(string name)
        {
            foreach (Process clsProcess in Process.GetProcesses().Where(clsProcess => clsProcess.ProcessName.StartsWith(name)))
            {
                clsProcess.Kill();
                return true;
            } 
            return false;
        }


        /// <summary>
        /// Writes one Error entry to the Windows event log in the form message:function, under the
        /// source name set below.
        /// </summary>
        public void EventWriter(string Errmessage, string ErrFunction)
        {
            var myLog = new EventLog();
            myLog.Source = "MMD Task Scheduler Error";
            myLog.WriteEntry(Errmessage + ":" + ErrFunction, EventLogEntryType.Error);
            myLog.Close();
            myLog.Dispose();
        }
        public void SqlWriter(string Sqlquery)
        {
            SqlWriter(Sqlquery, new SqlParameter[0]);
        }
        /// <summary>
        /// Runs a non-query on the shared sqlcon; the overload without parameters passes an empty
        /// array, so both overloads go through here.
        /// </summary>
        private void SqlWriter(string Sqlquery, SqlParameter[] parameters)
        {
            SqlCommand sqlcmd = new SqlCommand(Sqlquery, sqlcon);
            sqlcmd.Parameters.AddRange(parameters);
            sqlcmd.ExecuteNonQuery();
            sqlcmd.Dispose();
        }
        /// <summary>
        /// Builds a fresh array on every call, because a SqlParameter can belong to only one
        /// command's collection at a time. Null fields are sent as DBNull so that SQL receives
        /// NULL.
        /// </summary>
        private SqlParameter[] DocParameters(string description)
        {
            return new SqlParameter[]
            {
                new SqlParameter("@docno", (object)strdocno ?? DBNull.Value),
                new SqlParameter("@docou", (object)strdocou ?? DBNull.Value),
                new SqlParameter("@doctype", (object)strdoctype ?? DBNull.Value),
                new SqlParameter("@printer", (object)strmmdprinter ?? DBNull.Value),
                new SqlParameter("@filename", (object)strmmdfilename ?? DBNull.Value),
                new SqlParameter("@desc", (object)description ?? DBNull.Value)
            };
        }
        /// <summary>
        /// Opens and at once disposes a test connection, and returns false after logging when Open
        /// throws. The message text picks the label: a message containing 'Login failed' gets the
        /// login label, one containing 'The server was not found' gets the network label, and
        /// anything else gets the function name.
        /// </summary>
        public bool CheckConnection(string Constring)
        {
            using (SqlConnection conn = new SqlConnection(Constring))
            {
                try
                {
                    conn.Open();
                }
                catch (Exception ex)
                {
                    string strSrc;
                    string strError = ex.Message;
                    if (strError.IndexOf("Login failed") != -1)
                    {
                        strSrc = ":BE LOGIN INFO IS INCORRECT";
                    }
                    else if (strError.IndexOf("The server was not found") != -1)
                    {
                        strSrc = ":NETWORK/SQL CONNECTION NOT AVAILABLE";
                    }
                    else
                    {
                        strSrc = ":CheckConnection Fun";
                    }
                    EventWriter(ex.Message, strSrc);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Both guards are static and the Mutex has no name, so together they serialize CreateLog
        /// calls only within this process.
        /// </summary>
        public static readonly object locker = new object();
        public static Mutex mutex = new Mutex();
        public void CreateLog(String error, String function)
        {
            mutex.WaitOne();
            lock (locker)
            {
                string logFolder = AppDomain.CurrentDomain.BaseDirectory + @"AppLog\";
                // Writes one file per day, named month-day-year with a .txt extension, inside an
                // AppLog folder under the base directory.
                string logFileName = DateTime.Now.ToString("MM-dd-yyyy") + ".txt";
                string logFilePath = logFolder + logFileName;
                if (!Directory.Exists(logFolder))
                {
                    Directory.CreateDirectory(logFolder);
                }
                if (!File.Exists(logFilePath))
                {
                    FileStream f1 = new FileStream(logFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    f1.Close();
                }
                var fs = new FileStream(logFilePath, FileMode.Append, FileAccess.Write);
                var swriter = new StreamWriter(fs);
                var sb = new StringBuilder();
                sb.AppendLine("Source  : " + function);
                sb.AppendLine("Message : " + error);
                // These three Message lines come from the current row fields, so a call made
                // before any row has been read logs empty values.
                sb.AppendLine("Message : " + strmmdfilename);
                sb.AppendLine("Message : " + strmmdprinter);
                sb.AppendLine("Message : " + strdocno);
                sb.AppendLine("DateTime: " + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss tt "));
                sb.AppendLine("-------------------------------------------------------------------");
                swriter.WriteLine(sb);
                if (swriter != null)
                    swriter.Close();
            }
            mutex.ReleaseMutex();
        }
        


    }
}
