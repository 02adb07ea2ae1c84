/*
 * Runs an update on a Windows Forms window, paced by a timer. Each tick of `timer` calls
 * DoNextStep, which does one step of the eeSteps sequence and stores the following step in
 * _eNextStep. A run opens a MySQL or SQL Server connection chosen by the C_DbSetup object built at
 * Load, then checks that it can write into the program folder. It then calls the N1User_ExcelGet3
 * stored procedure to read a revision number and a file list, and updates one SwUpdate per tick
 * while the progress bar advances by bytes. _eNextStep equal to Finished is the idle state that
 * GoAction, the Done button and FormClosing test before they start or cancel a run.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace N1_Updater
{
    /// <summary>
    /// Main window of the updater; the timer, the step field and the connection fields together
    /// hold the state of the run in progress.
    /// </summary>
    public class F_N1Updater : Form
    {
        private const string SW_VERSION = "45.64 PROD";
        /// <summary>
        /// Passed through SwUpdate.ParseDirectory to get the folder that CheckProgramFilesDirectory
        /// test-writes into.
        /// </summary>
        private const string PROGRAM_FILES = @"(ProgramFiles)\Lorlanex";
        /// <summary>
        /// Reassigned during UpdateFiles for each template file whose DestFolder cannot be parsed.
        /// </summary>
        private RegistryKey programPath;
        //------------ PARAMETERS USED AT RUN TIME
        private MySqlConnection _connMySQL = null;
        private SqlConnection _connSqlServer = null;
        /// <summary>
        /// Rebuilt by each GetList call and holds only the files that need an update; it stays null
        /// until the first GetList, and the Finished step tests for that.
        /// </summary>
        private List<SwUpdate> _lstUpdates = null;
        /// <summary>
        /// Read from the SwRev column of the first result set; it stays 0 until a list is fetched,
        /// so the 43.99 test in the close handlers is false before then.
        /// </summary>
        private double _dblSwRev;               // From database, fetched initially
        /// <summary>
        /// Starts as Finished so the window opens idle; Undefined is never assigned and would hit
        /// the default case of DoNextStep.
        /// </summary>
        private eeSteps _eNextStep = eeSteps.Finished;
        /// <summary>
        /// Index into _lstUpdates, advanced by one on each UpdateFiles tick.
        /// </summary>
        private int _iNextUpdate = 0;
        /// <summary>
        /// Sum of FileSize over the queued files; it is the denominator of the progress formula in
        /// UpdateFiles.
        /// </summary>
        private int _iTotalBytesToDownload = 0;   // Computed after fetch from database
        private int _iBytesDownloadedSoFar = 0;

        /// <summary>
        /// Set by GoAction; when true, the run stops after GetList and never enters UpdateFiles.
        /// </summary>
        private bool _bLoadListOnly = false;
        /// <summary>
        /// When true, GetList lists FileNamePrepended instead of FileName.
        /// </summary>
        private bool _bShowVersions = false;
        /// <summary>
        /// The Finished step compares this count with _nFilesThatHaveBeenUpdated to decide whether
        /// every queued file was updated.
        /// </summary>
        private int _nFilesToBeUpdated = 0;
        private int _nFilesThatHaveBeenUpdated = 0;

        /// <summary>
        /// Created in Load and shared by every run; it supplies the connection string, the server
        /// kind, the credentials, the Munge value and the templates path.
        /// </summary>
        private C_DbSetup _dbSetupForm_InfoFromN1Engine;
        /// <summary>
        /// Set by any step that fails and by the exception handler; the Finished step checks it
        /// before all other outcomes.
        /// </summary>
        private bool _bProblemFound = false;

        /// <summary>
        /// Set by GetList when the driver installer row appears and the driver's registry key is
        /// missing; the Finished step launches the installer only when all files were updated, then
        /// clears the flag.
        /// </summary>
        public bool runOdbcInstaller = false;

        #region Constructor-ish stuff (also see Dispose method)
        /// <summary>
        /// The title bar gets the product version of the running assembly appended.
        /// </summary>
        public F_N1Updater()
        {
            InitializeComponent();
            this.Text = "N1 Updater" + " Version " + GetInformationalVersion();
        }

        /// <summary>
        /// Reads the ProductVersion field from the version resource of the executing assembly's
        /// file.
        /// </summary>
        public string GetInformationalVersion()
        { return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
        }

        #endregion

        #region Go Button


        /// <summary>
        /// The members are listed in the order DoNextStep moves through them; every failure jumps
        /// straight to Finished.
        /// </summary>
        private enum eeSteps
        { Undefined
        , Start
        , GetConn
        , CheckProgramFilesDirectory
        , GetList
        , UpdateFiles
        , Finished
        }

        /// <summary>
        /// Performs one step per timer tick. Each case sets _eNextStep and reports through
        /// AddStatus using fixed progress marks (10, 15, 20, 25), and the file updates fill the
        /// range from 25 to 100. The timer is turned off around modal message boxes, because a
        /// Windows Forms timer keeps ticking inside a modal message loop and would otherwise enter
        /// this method again.
        /// </summary>
        private void DoNextStep()
        {
            string sMsg = "";
            int iProgress = 0;
            // Captured before the switch so the catch block reports the step that threw, even
            // after _eNextStep has changed.
            string sStep = _eNextStep.ToString();
            try
            {
                switch (_eNextStep)
                {
                    case eeSteps.Start:
                        {
                            // Turned off first because Start shows a modal message box.
                            timer.Enabled = false;
                            _bProblemFound = false;
                            if (Start(out sMsg))
                                _eNextStep = eeSteps.GetConn;
                            else
                            {
                                timer.Enabled = false;
                                MessageBox.Show(sMsg);
                                _bProblemFound = true;
                                _eNextStep = eeSteps.Finished;
                            }
                            AddStatus(10, sMsg);
                            // Turned back on even after a failure, so the next tick runs Finished,
                            // which closes the connections and reports the outcome.
                            timer.Enabled = true;
                            break;
                        }

                    
                    case eeSteps.GetConn:
                        {
                            if (GetConn(out sMsg))
                                _eNextStep = eeSteps.CheckProgramFilesDirectory;
                            else
                            {
                                timer.Enabled = false;
                                MessageBox.Show(sMsg);
                                _bProblemFound = true;
                                _eNextStep = eeSteps.Finished;
                            }
                            AddStatus(15, sMsg);
                            timer.Enabled = true;
                            break;
                        }
                    case eeSteps.CheckProgramFilesDirectory:
                        {
                            // On failure it shows the permission message and passes a web address
                            // to Process.Start, which opens it in the default browser.
                            if (CheckProgramFilesDirectory())
                                _eNextStep = eeSteps.GetList;
                            else
                            {
                                timer.Enabled = false;
                                F_Messages f = new F_Messages();
                                f.ShowForm(F_Messages.eeMessage.PermissionProblem);
                                Process.Start("https://helpdesk.example/hc/en-us/articles/360001476794-N1-Updater-Permissions-Error");
                                _bProblemFound = true;
                                _eNextStep = eeSteps.Finished;
                            }
                            // sMsg is still empty here, so AddStatus only moves the bar and adds
                            // no line.
                            AddStatus(20, sMsg);
                            timer.Enabled = true;
                            break;
                        }

                        
                    case eeSteps.GetList:
                        {
                            if (GetList(out sMsg))
                            {
                                // Recomputed from the queued list, because GetList resets the
                                // counter to zero while it reads.
                                _nFilesToBeUpdated = _lstUpdates.Count;
                                _iNextUpdate = 0;
                                // In list-only mode the run ends with zero files updated, so a
                                // non-empty list leads the Finished step to the preview message.
                                if (_bLoadListOnly)
                                {
                                    _eNextStep = eeSteps.Finished;
                                }
                                else
                                {
                                    sMsg += Environment.NewLine + Environment.NewLine + "Starting to update files";
                                    _eNextStep = eeSteps.UpdateFiles;
                                }
                            }
                            else
                            {
                                timer.Enabled = false;
                                MessageBox.Show(sMsg);
                                _bProblemFound = true;
                                _eNextStep = eeSteps.Finished;
                            }
                            AddStatus(25, sMsg);
                            timer.Enabled = true;
                            break;
                        }


                    case eeSteps.UpdateFiles:
                        {
                            // Kept off while a file is updated, so no tick can start another step
                            // until this one returns.
                            timer.Enabled = false;
                            if (_iNextUpdate < _lstUpdates.Count)
                            {
                                SwUpdate u = _lstUpdates[_iNextUpdate];
                                // When DestFolder cannot be parsed, the two template files go to a
                                // STARTUP folder under the Path value of the Winword.exe App Paths
                                // key. That value is joined to STARTUP with no separator added, so
                                // it must end with a backslash.
                                if (SwUpdate.ParseDirectory(u.DestFolder) == null)
                                {
                                    if (u.FileName == "N1Code.dot" || u.FileName == "N1Ribbon.dotm")
                                    {
                                        programPath = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe");
                                        if (programPath != null)
                                        {
                                            u.DestFolder = (programPath.GetValue("Path") as string) + @"STARTUP";
                                        }
                                    }
                                }
                                // DoUpdateIfNeeded returns a message, and the file counts as
                                // updated when the message ends with SUCCESS or SUCCESSADD.
                                sMsg = u.DoUpdateIfNeeded();
                                if(sMsg.Substring(sMsg.Length-SwUpdate.SUCCESS.Length) == SwUpdate.SUCCESS)
                                {
                                    _nFilesThatHaveBeenUpdated += 1;
                                }
                                else if (sMsg.Substring(sMsg.Length - SwUpdate.SUCCESSADD.Length) == SwUpdate.SUCCESSADD)
                                {
                                    _nFilesThatHaveBeenUpdated += 1;
                                }
                                // Bytes are counted whether the file succeeded or not. Example: a
                                // total of 1000 with sizes 400 and 600 gives 25 + 75*400/1000 =
                                // 55, then 100. Using 75.0 makes the product a double, so large
                                // byte counts do not overflow an int.
                                _iBytesDownloadedSoFar += u.FileSize;
                                iProgress = 25 + (int)(75.0 * _iBytesDownloadedSoFar / _iTotalBytesToDownload);
                                _iNextUpdate++;
                            }
                            else
                                _eNextStep = eeSteps.Finished;

                            AddStatus(iProgress, sMsg);
                            timer.Enabled = true;
                            break;
                        }


                    // Every run ends here, whether it succeeded, failed or only listed files. This
                    // step closes the connections, stops the timer and shows exactly one closing
                    // message, chosen first by _bProblemFound, then by whether every queued file
                    // was updated.
                    case eeSteps.Finished:
                        {
                            bool bAllFilesUpdated = true;
                            sMsg = "Finished updating files" + Environment.NewLine;
                            AddStatus(100, sMsg);
                            // Close connections to database.
                            if (_lstUpdates != null)
                            {
                                AddStatus(100, _nFilesThatHaveBeenUpdated + " files updated");
                                if (_nFilesThatHaveBeenUpdated < _nFilesToBeUpdated)
                                {
                                    bAllFilesUpdated = false;
                                }
                            }
                            if (_connMySQL != null)
                                _connMySQL.Close();
                            if (_connSqlServer != null)
                                _connSqlServer.Close();
                            _connMySQL = null;
                            _connSqlServer = null;
                            this.Cursor = System.Windows.Forms.Cursors.Default;
                            timer.Enabled = false;

                            if (_bProblemFound)
                            {
                                MessageBox.Show("Problems were encountered. Files may still need to be updated. Please correct the problem and run the program again.");
                            }
                            else if (bAllFilesUpdated)
                            {
                                if (runOdbcInstaller)
                                {
                                    System.Windows.Forms.MessageBox.Show("Update Cycle Completed. A new version of the MySQL ODBC driver is required to continue running Lorlanex. This will be opened and installed now.");
                                    // The installer is started by file name alone, so the shell
                                    // resolves it relative to the process's current directory.
                                    Process.Start("mysql-connector-odbc-5.3.4-win32.msi");
                                    runOdbcInstaller = false;

                                }
                                else {
                                System.Windows.Forms.MessageBox.Show("Update Cycle Completed");
                                }
                            }
                            else
                            {
                                // Reached when some queued files were not updated; in list-only
                                // mode that is every queued file.
                                if (_bLoadListOnly)
                                {
                                    sMsg = "The files were not updated because you clicked the tiny 'Show Preview' button. If you click the center of the large 'Go' button, N1Updater will attempt to update " + _nFilesToBeUpdated + " files.";
                                }
                                else
                                    sMsg = "Not all files were updated. Please close all other programs and try again. If that does not " +
                                            "work, please shut down and restart your computer " +
                                            "and try again after that.";

                                MessageBox.Show(sMsg);

                            }
                        break;
                        }

                    // Only Undefined can reach this branch.
                    default:
                    {
                        throw new Exception("Unexpected next step = "+_eNextStep.ToString());
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception ends the run at Finished. The timer is turned back on unless
                // Finished itself threw, which would otherwise show this box again on every tick.
                MessageBox.Show("Unhandled Exception in Go module: "
                                + Environment.NewLine + "Processing Step: " + sStep
                                + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace);
                _eNextStep = eeSteps.Finished;
                _bProblemFound = true;
                if (sStep != eeSteps.Finished.ToString())
                    timer.Enabled = true;
            }
        }

        /// <summary>
        /// Warns the user, shows the wait cursor and resets the byte counter for the progress bar;
        /// it always returns true.
        /// </summary>
        private bool Start(out string sMsg)
        {
            MessageBox.Show("Please be certain that all MS Excel or MS Word documents have been closed before proceeding.");
            this.Cursor = Cursors.WaitCursor;
            _iBytesDownloadedSoFar = 0;
            sMsg = "Starting";
            return true;
        }

        /// <summary>
        /// Tests write access by creating and deleting TestFile.txt in the program folder; any
        /// exception fails the test. If ParseDirectory returns null, the concatenation yields the
        /// bare file name, so the test runs in the current directory.
        /// </summary>
        private bool CheckProgramFilesDirectory()
        {
            string sDir = SwUpdate.ParseDirectory(PROGRAM_FILES);
            string sPath = sDir + "TestFile.txt";
            try
            {
                using (StreamWriter w = new StreamWriter(sPath))
                { w.WriteLine("This is a test file.");
                    w.Close();
                }
                System.IO.File.Delete(sPath);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return false;
            }
            
            return true;
            
        }

        /// <summary>
        /// Saves the message and updates the progress bar.
        /// </summary>
        private void AddStatus(int iProgress, string sStatus)
        {
            // Blank text is skipped, but the caret still moves to the end and the bar is still
            // set; values above 100 are capped so the progress bar accepts them.
            if (sStatus.Trim().Length > 0)
            {
                this.txtStatus.Text += Environment.NewLine + sStatus;
            }
            txtStatus.SelectionStart = txtStatus.Text.Length;
            txtStatus.ScrollToCaret();
            if (iProgress > 100)
                iProgress = 100;
            progBar.Value = iProgress;
        }

        /// <summary>
        /// Opens either a SQL Server or a MySQL connection, using the connection string and the
        /// server kind from the shared C_DbSetup. Any exception is turned into a message, and the
        /// method returns false.
        /// </summary>
        private bool GetConn(out string sMsg)
        {
            try
            {
                string connectionString = _dbSetupForm_InfoFromN1Engine.ConnectStringCommon();
                if (_dbSetupForm_InfoFromN1Engine.IsSqlServer)
                {
                    _connSqlServer = new SqlConnection(connectionString);
                    _connSqlServer.Open();
                }
                else
                {
                    _connMySQL = new MySqlConnection(connectionString);
                    _connMySQL.Open();
                }
                sMsg = "Database connection opened.";
                return true;
            }
            catch (Exception e)
            {
                sMsg = "Could not open connection. The following error was reported: " + Environment.NewLine + e.Message;
                return false;
            }
        }


        /// <summary>
        /// Fetch the list of updates and populate _lstUpdates and _iTotalBytesToDownload
        /// Also put the list of updates in sMsg
        /// </summary>
        private bool GetList(out string sMsg)
        {
            // The procedure returns two result sets: one row with SwRev, then one row per file.
            // Both totals are reset here, so a second run starts clean.
            _lstUpdates = new List<SwUpdate>();
            _iTotalBytesToDownload = 0;
            DbDataReader myDataReader = null;
            DbCommand myCommand = null;
            if (_dbSetupForm_InfoFromN1Engine.IsSqlServer)
            {
                myCommand = GetSqlServerCommand();
            }
            else
            {
                myCommand = GetMySqlCommand();
            }

            try
            {
                myDataReader = myCommand.ExecuteReader();
                // With no first row the method returns false; the finally block still closes the
                // reader.
                if (myDataReader.Read())
                {   
                    // The cast needs SwRev to arrive as a double; any other type throws
                    // InvalidCastException, which the catch below reports.
                    _dblSwRev = (double)myDataReader["SwRev"];
                }
                else
                {
                    sMsg = "No record was found corresponding to the name: " + _dbSetupForm_InfoFromN1Engine.SelectedConnection.Username;
                    sMsg += "No update will take place.";
                    return false;
                }
                // Moves to the second result set, the file list.
                myDataReader.NextResult();
                sMsg = "";
                string crLf = "";
                _nFilesToBeUpdated = 0;
                _nFilesThatHaveBeenUpdated = 0;
                while (myDataReader.Read())
                {
                    string sFileName = (string)myDataReader["FileName"];
                    // The updater's own executable is skipped and not listed.
                    if (String.Compare(sFileName, "N1_Updater.exe", true) == 0)
                    {
                    }
                    else
                    {
                        // If the driver's registry key exists, the installer row is skipped
                        // entirely and not listed; otherwise the flag is set and the row is
                        // processed like any other file.
                        if (String.Compare(sFileName, "mysql-connector-odbc-5.3.4-win32.msi", true) == 0)
                        {
                            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\ODBC\ODBCINST.INI\MySQL ODBC 5.3 ANSI Driver"))
                            {
                                if (key != null)
                                {
                                    runOdbcInstaller = false;
                                    continue;
                                }
                                runOdbcInstaller = true;
                            }
                        }
                        // Built from the current row. A non-empty result from CheckNeedForUpdate
                        // is error text, which is listed, and the file is not queued.
                        SwUpdate oUpdate = new SwUpdate(myDataReader);
                        string lFileName = (_bShowVersions ? oUpdate.FileNamePrepended : oUpdate.FileName);
                        string sErrMsg = oUpdate.CheckNeedForUpdate();
                        if (sErrMsg.Length > 0)
                        {
                            sMsg += crLf + lFileName + sErrMsg;
                        }
                        else if (oUpdate.IsUpdateNeeded)
                        {
                            _lstUpdates.Add(oUpdate);
                            _iTotalBytesToDownload += oUpdate.FileSize;
                            // A leading "* " marks the files that will be updated; two spaces keep
                            // the other names aligned.
                            sMsg += crLf + "* " + lFileName + " needs update";
                        }
                        else
                            sMsg += crLf + "  " + lFileName + " does not need update";
                        // crLf is empty only for the first listed line, so the message has no
                        // leading newline.
                        crLf = Environment.NewLine;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                sMsg = "The following error occurred while attempting to access 'GetLatestSwRevs'."
                        + Environment.NewLine + "Please try this again in a few minutes and if the problem persists, it to Lorlanex Support:"
                        + Environment.NewLine + e.Message;
                return false;
            }
            finally
            {
                // Runs on every path, including the early return and exceptions.
                if (myDataReader != null)
                    myDataReader.Close();
            }

        }

        /// <summary>
        /// Builds the stored procedure call for MySQL, with parameter names prefixed by "_". Only
        /// Status carries data (from Munge); the three credential fields are sent as empty strings
        /// and the remaining four are left null. GetSqlServerCommand sends the same eight
        /// parameters in the same order.
        /// </summary>
        private DbCommand GetMySqlCommand()
        {
            string prefix = "_";
            const string ourCommandText = "N1User_ExcelGet3";

            MySqlCommand myCommand = new MySqlCommand(ourCommandText, _connMySQL);
            myCommand.CommandType = CommandType.StoredProcedure;
            myCommand.Parameters.Clear();

            MySqlParameter param1 = myCommand.Parameters.Add(prefix + "UserName", MySqlDbType.Text, 16);
            param1.Direction = ParameterDirection.Input;
            param1.Value = "";

            MySqlParameter param2 = myCommand.Parameters.Add(prefix + "Password", MySqlDbType.Text, 16);
            param2.Direction = ParameterDirection.Input;
            param2.Value = "";

            MySqlParameter param23 = myCommand.Parameters.Add(prefix + "Database", MySqlDbType.Text, 16);
            param23.Direction = ParameterDirection.Input;
            param23.Value = "";

            MySqlParameter param8 = myCommand.Parameters.Add(prefix + "Status", MySqlDbType.Text, 200);
            param8.Direction = ParameterDirection.Input;
            param8.Value = _dbSetupForm_InfoFromN1Engine.Munge();

            MySqlParameter param3 = myCommand.Parameters.Add(prefix + "RegistrationKey", MySqlDbType.Text, 16);
            param3.Direction = ParameterDirection.Input;
            param3.Value = null;                                    // We're not registering anyone at this point.

            MySqlParameter param4 = myCommand.Parameters.Add(prefix + "UserIsAdminTF", MySqlDbType.Bit);
            param4.Direction = ParameterDirection.Input;
            param4.Value = null;

            MySqlParameter param5 = myCommand.Parameters.Add(prefix + "UserExpirationDate", MySqlDbType.Date);
            param5.Direction = ParameterDirection.Input;
            param5.Value = null;

            MySqlParameter param6 = myCommand.Parameters.Add(prefix + "CurrentSoftwareRev", MySqlDbType.Double);
            param6.Direction = ParameterDirection.Input;
            param6.Value = null;
            
            return myCommand;
        }
        /// <summary>
        /// SQL Server counterpart of GetMySqlCommand: it uses the "@" prefix, and Float takes the
        /// place of MySQL's Double for the revision.
        /// </summary>
        private DbCommand GetSqlServerCommand()
        {
            string prefix = "@";
            const string ourCommandText = "N1User_ExcelGet3";

            SqlCommand myCommand = new SqlCommand(ourCommandText, _connSqlServer);
            myCommand.CommandType = CommandType.StoredProcedure;
            myCommand.Parameters.Clear();

            SqlParameter param1 = myCommand.Parameters.Add(prefix + "UserName", SqlDbType.Text, 16);
            param1.Direction = ParameterDirection.Input;
            param1.Value = "";

            SqlParameter param2 = myCommand.Parameters.Add(prefix + "Password", SqlDbType.Text, 16);
            param2.Direction = ParameterDirection.Input;
            param2.Value = "";

            SqlParameter param23 = myCommand.Parameters.Add(prefix + "Database", SqlDbType.Text, 16);
            param23.Direction = ParameterDirection.Input;
            param23.Value = "";

            SqlParameter param8 = myCommand.Parameters.Add(prefix + "Status", SqlDbType.Text, 200);
            param8.Direction = ParameterDirection.Input;
            param8.Value = _dbSetupForm_InfoFromN1Engine.Munge();

            SqlParameter param3 = myCommand.Parameters.Add(prefix + "RegistrationKey", SqlDbType.Text, 16);
            param3.Direction = ParameterDirection.Input;
            param3.Value = null;                                    // We're not registering anyone at this point.

            SqlParameter param4 = myCommand.Parameters.Add(prefix + "UserIsAdminTF", SqlDbType.Bit);
            param4.Direction = ParameterDirection.Input;
            param4.Value = null;

            SqlParameter param5 = myCommand.Parameters.Add(prefix + "UserExpirationDate", SqlDbType.Date);
            param5.Direction = ParameterDirection.Input;
            param5.Value = null;

            SqlParameter param6 = myCommand.Parameters.Add(prefix + "CurrentSoftwareRev", SqlDbType.Float);
            param6.Direction = ParameterDirection.Input;
            param6.Value = null;

            return myCommand;
        }



        /// <summary>
        /// Full run that shows plain file names.
        /// </summary>
        private void btnGo_Click(object sender, EventArgs e)
        {
            GoAction(false, false);
        }

        /// <summary>
        /// Double-clicking the logo does a full run that shows version-prefixed names.
        /// </summary>
        private void picLogo_DoubleClick(object sender, EventArgs e)
        {
            GoAction(true, false);
        }
        /// <summary>
        /// Lists the files that need an update, with version-prefixed names, and updates nothing.
        /// </summary>
        private void btnGoLoadListOnly_Click(object sender, EventArgs e)
        {
            GoAction(true, true);
        }
        /// <summary>
        /// Refuses to start while _eNextStep is anything but Finished. Otherwise it clears the
        /// status box and turns on the timer; the first tick, one interval later, runs Start.
        /// </summary>
        private void GoAction(bool bShowVersion, bool bListOnly)
        {
            _bShowVersions = bShowVersion;
            try
            {
                if (_eNextStep != eeSteps.Finished)
                {
                    MessageBox.Show("There is already an Update in process. Please wait for this to continue before restarting it.");
                    return;
                }
                _bLoadListOnly = bListOnly;
                _eNextStep = eeSteps.Start;
                txtStatus.Text = "";
                timer.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unhandled Exception in Go module: "
                                + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace);
            }

        }


        #endregion

        #region Done Button

        /// <summary>
        /// While a run is active, the timer pauses during the question. Yes ends the run, closes
        /// the connections and closes the window; No resumes the timer. Close raises FormClosing
        /// synchronously, and since the step is now Finished that handler runs its own template
        /// handling before this code continues.
        /// </summary>
        private void btnDone_Click(object sender, EventArgs e)
        {
            if (_eNextStep != eeSteps.Finished)
            {
                timer.Enabled = false;
                DialogResult res = MessageBox.Show("An update is in process and not complete. Do you want to cancel the update?", "Cancel Easy Update", MessageBoxButtons.YesNo);
                if (res == DialogResult.Yes)
                {
                    _eNextStep = eeSteps.Finished;
                    if (_connMySQL != null)
                        _connMySQL.Close();
                    if (_connSqlServer != null)
                        _connSqlServer.Close();
                    this.Close();

                    var DefaultTempDir = SwUpdate.GetDefaultTemplatesDirectory();
                    // File.Delete does nothing when the file is absent.
                    if (_dblSwRev > 43.99) File.Delete(DefaultTempDir + "N1Appraisal.xls");
                    // Every "Default" in the path becomes "My". The copy runs only when that
                    // folder does not exist yet, so it seeds the folder once. GetFiles is not
                    // recursive, so subfolders are not copied.
                    var MyTempDir = DefaultTempDir.Replace("Default", "My");
                    if (!Directory.Exists(MyTempDir))
                    {
                        Directory.CreateDirectory(MyTempDir);
                        var Files = System.IO.Directory.GetFiles(DefaultTempDir);
                        foreach (string s in Files)
                        {
                            // Copy the file to the new local destination 
                            System.IO.File.Copy(s, Path.Combine(MyTempDir, Path.GetFileName(s)));
                        }

                    }
                }
                else
                    timer.Enabled = true;
            }

            else
            {
                // When idle the window just closes; the same template handling also runs in
                // FormClosing.
                this.Close();
                var DefaultTempDir = SwUpdate.GetDefaultTemplatesDirectory();
                if (_dblSwRev > 43.99) File.Delete(DefaultTempDir + "N1Appraisal.xls");
                var MyTempDir = DefaultTempDir.Replace("Default", "My");
                if (!Directory.Exists(MyTempDir))
                {
                    Directory.CreateDirectory(MyTempDir);
                    var Files = System.IO.Directory.GetFiles(DefaultTempDir);
                    foreach (string s in Files)
                    {
                        // Copy the file to the new local destination 
                        System.IO.File.Copy(s, Path.Combine(MyTempDir, Path.GetFileName(s)));
                    }

                }
            }
        }
        #endregion
        #region Events
        /// <summary>
        /// The status box and the bar follow the window size with fixed margins; for example, a
        /// window 600 wide and 700 high gives a box 560 wide and 470 high.
        /// </summary>
        private void F_N1Updater_Resize(object sender, EventArgs e)
        {
            this.txtStatus.Width = this.Width - 40;
            progBar.Width = txtStatus.Width;
            txtStatus.Height = this.Height - 230;
        }

        /// <summary>
        /// Runs on the UI thread; DoEvents after each step lets the window repaint and handle input
        /// before the next tick.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            DoNextStep();
            Application.DoEvents();
        }

        /// <summary>
        /// Asks for the database and user through F_GetDatabaseAndUser, and asks again if the
        /// username or password is empty. When that second form returns false, the window is
        /// scheduled to close once it is shown. Finally the label shows the chosen connection and
        /// user.
        /// </summary>
        private void F_N1Updater_Load(object sender, EventArgs e)
        {
            _dbSetupForm_InfoFromN1Engine = new C_DbSetup();
            // Set during Load, so it is in place before any button or close handler runs.
            SwUpdate.DefaultTemplatePath = _dbSetupForm_InfoFromN1Engine.DefaultTemplates;
            F_GetDatabaseAndUser f = new F_GetDatabaseAndUser();
            f.ShowForm(_dbSetupForm_InfoFromN1Engine, false);
            if (_dbSetupForm_InfoFromN1Engine.SelectedConnection.Username.Length == 0 ||
                _dbSetupForm_InfoFromN1Engine.SelectedConnection.Password.Length == 0)
            {
                if (!f.ShowForm(_dbSetupForm_InfoFromN1Engine, false))
                {
                    // Closed once shown: Mono disposes a form closed during Load, and Application.Run never ends.
                    this.Shown += delegate { this.Close(); };
                }
            }
            if (_dbSetupForm_InfoFromN1Engine.SelectedConnection == null ||
                _dbSetupForm_InfoFromN1Engine.SelectedConnection.Username.Length == 0 ||
                _dbSetupForm_InfoFromN1Engine.SelectedConnection.Password.Length == 0)
            {
                // Only shows the message; the window closes only through the Shown handler added
                // above.
                MessageBox.Show("Credentials were not entered, so the program is being closed. Please try again later.");
            }
            lblInfo.Text = "Connection = '" + _dbSetupForm_InfoFromN1Engine.SelectedConnection.ConnectionName + "' Username = '" +
                                _dbSetupForm_InfoFromN1Engine.SelectedConnection.Username + "'";
        }
        /// <summary>
        /// Reopens the credentials form on the shared C_DbSetup; GetConn reads the connection
        /// string at the start of each run, so changes apply to the next run.
        /// </summary>
        private void btnSetup_Click(object sender, EventArgs e)
        {
            F_GetDatabaseAndUser f = new F_GetDatabaseAndUser();
            f.ShowForm(_dbSetupForm_InfoFromN1Engine, true);
        }

        /// <summary>
        /// Asks the same question as the Done button while a run is active: No cancels the close
        /// and resumes the timer, and Yes ends the run. When idle, the template handling runs on
        /// every close, including closes started from btnDone_Click.
        /// </summary>
        public void F_N1Updater_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_eNextStep != eeSteps.Finished)
            {
                timer.Enabled = false;
                DialogResult res = MessageBox.Show("An update is in process and not complete. Do you want to cancel the update?", "Cancel Easy Update", MessageBoxButtons.YesNo);
                if (res == DialogResult.Yes)
                {
                    _eNextStep = eeSteps.Finished;
                    if (_connMySQL != null)
                        _connMySQL.Close();
                    if (_connSqlServer != null)
                        _connSqlServer.Close();
                    this.Close();

                    var DefaultTempDir = SwUpdate.GetDefaultTemplatesDirectory();
                    if (_dblSwRev > 43.99) File.Delete(DefaultTempDir + "N1Appraisal.xls");
                    var MyTempDir = DefaultTempDir.Replace("Default", "My");
                    if (!Directory.Exists(MyTempDir))
                    {
                        Directory.CreateDirectory(MyTempDir);
                        var Files = System.IO.Directory.GetFiles(DefaultTempDir);
                        foreach (string s in Files)
                        {
                            // Copy the file to the new local destination 
                            System.IO.File.Copy(s, Path.Combine(MyTempDir, Path.GetFileName(s)));
                        }

                    }
                }
                else
                {
                    e.Cancel = true;
                    timer.Enabled = true;
                }
            }

            else
            {
                var DefaultTempDir = SwUpdate.GetDefaultTemplatesDirectory();
                if (_dblSwRev > 43.99) File.Delete(DefaultTempDir + "N1Appraisal.xls");
                var MyTempDir = DefaultTempDir.Replace("Default", "My");
                if (!Directory.Exists(MyTempDir))
                {
                    Directory.CreateDirectory(MyTempDir);
                    var Files = System.IO.Directory.GetFiles(DefaultTempDir);
                    foreach (string s in Files)
                    {
                        // Copy the file to the new local destination 
                        System.IO.File.Copy(s, Path.Combine(MyTempDir, Path.GetFileName(s)));
                    }

                }
            }
        }

        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Disposes the container that holds the timer and the tooltip, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Owns the components created with it in InitializeComponent, here the timer and the
        /// tooltip.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(F_N1Updater));
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.lblInfo1 = new System.Windows.Forms.Label();
            this.lblInfo2 = new System.Windows.Forms.Label();
            this.btnGo = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.txtStatus = new System.Windows.Forms.TextBox();
            this.btnDone = new System.Windows.Forms.Button();
            this.lblInfo = new System.Windows.Forms.Label();
            this.progBar = new System.Windows.Forms.ProgressBar();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.btnGoLoadListOnly = new System.Windows.Forms.Button();
            this.btnSetup = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // picLogo
            // 
            this.picLogo.Image = ((System.Drawing.Image)(resources.GetObject("picLogo.Image")));
            this.picLogo.Location = new System.Drawing.Point(13, 13);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(249, 81);
            this.picLogo.TabIndex = 0;
            this.picLogo.TabStop = false;
            this.picLogo.DoubleClick += new System.EventHandler(this.picLogo_DoubleClick);
            // 
            // lblInfo1
            // 
            this.lblInfo1.AutoSize = true;
            this.lblInfo1.Location = new System.Drawing.Point(275, 18);
            this.lblInfo1.Name = "lblInfo1";
            this.lblInfo1.Size = new System.Drawing.Size(303, 13);
            this.lblInfo1.TabIndex = 1;
            this.lblInfo1.Text = "This program will load the latest Lorlanex files to your system. ";
            // 
            // lblInfo2
            // 
            this.lblInfo2.AutoSize = true;
            this.lblInfo2.Location = new System.Drawing.Point(278, 35);
            this.lblInfo2.Name = "lblInfo2";
            this.lblInfo2.Size = new System.Drawing.Size(209, 13);
            this.lblInfo2.TabIndex = 2;
            this.lblInfo2.Text = "Click the \"GO\" button below to get started.";
            // 
            // btnGo
            // 
            this.btnGo.Location = new System.Drawing.Point(325, 60);
            this.btnGo.Name = "btnGo";
            this.btnGo.Size = new System.Drawing.Size(184, 34);
            this.btnGo.TabIndex = 3;
            this.btnGo.Text = "GO";
            this.toolTip1.SetToolTip(this.btnGo, "Click to start N1 Easy Update");
            this.btnGo.UseVisualStyleBackColor = true;
            this.btnGo.Click += new System.EventHandler(this.btnGo_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(12, 164);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(40, 13);
            this.lblStatus.TabIndex = 4;
            this.lblStatus.Text = "Status:";
            // 
            // txtStatus
            // 
            this.txtStatus.Location = new System.Drawing.Point(15, 180);
            this.txtStatus.Multiline = true;
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtStatus.Size = new System.Drawing.Size(564, 370);
            this.txtStatus.TabIndex = 5;
            // 
            // btnDone
            // 
            this.btnDone.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnDone.Location = new System.Drawing.Point(515, 59);
            this.btnDone.Name = "btnDone";
            this.btnDone.Size = new System.Drawing.Size(61, 35);
            this.btnDone.TabIndex = 6;
            this.btnDone.Text = "Done";
            this.toolTip1.SetToolTip(this.btnDone, "Exit the updater program when finished");
            this.btnDone.UseVisualStyleBackColor = true;
            this.btnDone.Click += new System.EventHandler(this.btnDone_Click);
            // 
            // lblInfo
            // 
            this.lblInfo.AutoSize = true;
            this.lblInfo.Location = new System.Drawing.Point(12, 97);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(28, 13);
            this.lblInfo.TabIndex = 7;
            this.lblInfo.Text = "Info:";
            // 
            // progBar
            // 
            this.progBar.Location = new System.Drawing.Point(15, 129);
            this.progBar.Name = "progBar";
            this.progBar.Size = new System.Drawing.Size(561, 23);
            this.progBar.TabIndex = 8;
            // 
            // timer
            // 
            this.timer.Interval = 1000;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // btnGoLoadListOnly
            // 
            this.btnGoLoadListOnly.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnGoLoadListOnly.Location = new System.Drawing.Point(2, 12);
            this.btnGoLoadListOnly.Name = "btnGoLoadListOnly";
            this.btnGoLoadListOnly.Size = new System.Drawing.Size(10, 12);
            this.btnGoLoadListOnly.TabIndex = 9;
            this.btnGoLoadListOnly.Text = "List";
            this.toolTip1.SetToolTip(this.btnGoLoadListOnly, "For use by N1 Support: List latest versions of files that will be updated");
            this.btnGoLoadListOnly.UseVisualStyleBackColor = true;
            this.btnGoLoadListOnly.Click += new System.EventHandler(this.btnGoLoadListOnly_Click);
            // 
            // btnSetup
            // 
            this.btnSetup.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSetup.Location = new System.Drawing.Point(281, 61);
            this.btnSetup.Name = "btnSetup";
            this.btnSetup.Size = new System.Drawing.Size(38, 34);
            this.btnSetup.TabIndex = 10;
            this.btnSetup.Text = "Setup";
            this.toolTip1.SetToolTip(this.btnSetup, "Temporarily sets different login credentials");
            this.btnSetup.UseVisualStyleBackColor = true;
            this.btnSetup.Click += new System.EventHandler(this.btnSetup_Click);
            // 
            // F_N1Updater
            // 
            this.AcceptButton = this.btnDone;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnDone;
            this.ClientSize = new System.Drawing.Size(587, 562);
            this.Controls.Add(this.btnSetup);
            this.Controls.Add(this.btnGoLoadListOnly);
            this.Controls.Add(this.progBar);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.btnDone);
            this.Controls.Add(this.txtStatus);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnGo);
            this.Controls.Add(this.lblInfo2);
            this.Controls.Add(this.lblInfo1);
            this.Controls.Add(this.picLogo);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "F_N1Updater";
            this.Text = "N1 Updater";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.F_N1Updater_FormClosing);
            this.Load += new System.EventHandler(this.F_N1Updater_Load);
            this.Resize += new System.EventHandler(this.F_N1Updater_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.PictureBox picLogo;
        private System.Windows.Forms.Label lblInfo1;
        private System.Windows.Forms.Label lblInfo2;
        private System.Windows.Forms.Button btnGo;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.TextBox txtStatus;
        private System.Windows.Forms.Button btnDone;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.ProgressBar progBar;
        /// <summary>
        /// Its Interval is 1000 ms, so steps and file updates run at most about one per second.
        /// </summary>
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// A 10 by 12 pixel button at the top left that starts list-only mode.
        /// </summary>
        private System.Windows.Forms.Button btnGoLoadListOnly;
        /// <summary>
        /// Opens the credentials form again through btnSetup_Click.
        /// </summary>
        private System.Windows.Forms.Button btnSetup;
        private System.Windows.Forms.ToolTip toolTip1;

        #endregion
    }
}
