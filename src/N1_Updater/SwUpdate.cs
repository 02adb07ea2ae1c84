/*
 * Decides for one file record whether the local copy must be replaced, then downloads it, swaps it
 * in and re-stamps it. Each instance is built from one database row. CheckNeedForUpdate must run
 * first, because it sets IsUpdateNeeded and IsFileNeeded, which DoUpdateIfNeeded reads to choose
 * between doing nothing and the added or replaced wording of its result. Destination folders are
 * written as tokens such as (ProgramFiles) or (AppRoaming) that ParseDirectory resolves to real
 * paths, and Word is asked for its startup folder as a fallback. Problems are shown in message
 * boxes and also returned as short status strings.
 */
using System;
using System.Configuration;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace N1_Updater
{
    class SwUpdate
    {
        /// <summary>
        /// Status suffixes appended to FileName to form the returned result; the ADD forms are used
        /// when the file did not exist before.
        /// </summary>
        public const string SUCCESS = " successfully replaced.";
        public const string SUCCESSADD = " successfully added.";

        public const string FAILURE = " could not be updated.";
        public const string FAILUREADD = " could not be added.";

        public const string UP_TO_DATE = " is up to date.";
        public const string DATE_FAIL = " has wrong date.";

        /// <summary>
        /// Base location files are downloaded from, read once from app settings; it is joined to
        /// FileNamePrepended by plain concatenation, so it must end with a separator.
        /// </summary>
        static string RootPath = ConfigurationManager.AppSettings["RootPath"];
        public static string DefaultTemplatePath;

        public double SwRev { get; set; }
        public string DestFolder { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Spaces are removed only for the download and temporary names; the installed file keeps
        /// FileName as is.
        /// </summary>
        public string NameWithoutSpaces { get { return FileName.Replace(" ",""); } }
        public int FileSize { get; set; }
        public DateTime DateModified { get; set; }

        /// <summary>
        /// Name of the file on the server and of the temporary local copy: a three-digit major and
        /// two-digit minor revision prefix, then the name without spaces.
        /// </summary>
        public string FileNamePrepended
        {
            get
            {
                int major = (int)Math.Floor(SwRev);
                // Rounding instead of truncating matters: for SwRev 3.07, SwRev - 3 is about
                // 0.0699999, times 100 is 6.99999, which rounds to 7, so "My File.dot" becomes
                // 003_07_MyFile.dot.
                int minor = (int)Math.Round((SwRev - major) * 100);
                return string.Format("{0:000}_{1:00}_" + NameWithoutSpaces, major, minor);
            }
        }

        public bool IsUpdateNeeded { get; set; }
        public bool IsFileNeeded { get; set; }

        /// <summary>
        /// The casts unbox, so SwRev, DestFolder, FileName and FileSize must be stored exactly as
        /// double, string, string and int, and a null column throws.
        /// </summary>
        public SwUpdate(System.Data.Common.DbDataReader dr)
        {
            this.SwRev = (double)dr["SwRev"];
            this.DestFolder = (string)dr["DestFolder"];
            this.FileName = (string)dr["FileName"];
            this.FileSize = (int)dr["FileSize"];
            this.DateModified = Convert.ToDateTime(dr["FileDateTime"]);
        }

        /// <summary>
        /// Compares the local file with the row's date and size and sets both flags; returns an
        /// empty string when the check ran normally, otherwise a note.
        /// </summary>
        public string CheckNeedForUpdate()
        {
            FileInfo fileInfo = null;
            // Both flags are reset so a repeated call does not keep a stale result.
            this.IsUpdateNeeded = false;
            this.IsFileNeeded = false;

            string sDir = ParseDirectory(this.DestFolder);
            // Only this exact folder token falls back to asking Word for its startup folder when
            // the AppData path does not exist.
            if (this.DestFolder == "(AppRoaming)\\Microsoft\\Word\\STARTUP" && sDir == null)
            {
                try
                {
                    sDir = GetWordStartupDirectory();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("Could not find MS Word startup folder: {0}{1}", Environment.NewLine, ex.Message));
                    return "Could not find word startup folder.";
                }
            }
            if (sDir == null)
                return "Directory not found.";

            string sPath = sDir + FileName;
            if (File.Exists(sPath))
            {
                fileInfo = new FileInfo(sPath);
                // Uses the absolute gap between the disk and database timestamps. Example: a gap
                // of 3600.4 s gives seconds 3600, so no update; a gap of 5 s forces one; a gap
                // under 1 s counts as the same file.
                TimeSpan ts = fileInfo.LastWriteTime - DateModified;
                double span = Math.Abs(ts.TotalSeconds);
                long seconds = (long)span;
                // if the two files differ by more than 10000 seconds they are not the same version of the file
                if (span > 10000)   
                {
                    this.IsUpdateNeeded = true;
                }
                else
                    if (seconds < 1)
                    {
                        this.IsUpdateNeeded = false;
                    }
                    else
                        if (seconds > 3599 && seconds < 3601)
                        {
                            // A whole-seconds value strictly between 3599 and 3601 can only be
                            // 3600, so a gap of exactly one hour is treated as the same file.
                            this.IsUpdateNeeded = false;
                        }
                        else
                        {
                            this.IsUpdateNeeded = true;
                        }
            }
            else
            {
                // A missing file is both an update and a new addition, which later selects the
                // "added" result wording.
                IsUpdateNeeded = true;
                IsFileNeeded = true;
            }

            // This runs only when the dates matched. IsUpdateNeeded being false implies the file
            // existed, so fileInfo is set here. A size mismatch still forces an update.
            if (IsUpdateNeeded == false && this.FileSize != fileInfo.Length)
            {
                string sNote = " File length does not match database. Report this to DRARAVAN Support.";
                IsUpdateNeeded = true;
                return sNote;
            }

            return "";

        }

        /// <summary>
        /// Replaces a leading folder token with a real path and returns it with a trailing
        /// backslash, or null if that folder does not exist. Example: "(AppRoaming)\X" drops the
        /// 12-character token and appends "\X" to the roaming AppData folder. (DefaultTemplates)
        /// ignores any text after the token, and an empty string from it becomes null here.
        /// </summary>
        public static string ParseDirectory(string sDir)
        {
            sDir = sDir.Trim();
            if (sDir.StartsWith("(ProgramFiles)", StringComparison.Ordinal))
            {
                sDir = GetProgramFilesX86PlusSubdirectory(sDir.Substring(14));
            }
            else
                if (sDir.StartsWith("(AppRoaming)", StringComparison.Ordinal))
                {
                    sDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + sDir.Substring(12);
                }
                else
                    if (sDir.StartsWith("(DefaultTemplates)", StringComparison.Ordinal))
                    {
                        sDir = GetDefaultTemplatesDirectory();
                    }

            if (Directory.Exists(sDir) == false)
                return null;

            // Callers join the folder and file name directly, so the trailing backslash is
            // required.
            if (sDir.Substring(sDir.Length - 1) != @"\")
            {
                sDir = sDir + @"\";
            }

            return sDir;
        }

        /// <summary>
        /// A 64-bit process, or a 32-bit process on 64-bit Windows where PROCESSOR_ARCHITEW6432 is
        /// set, uses the x86 Program Files folder. The subdirectory keeps its leading backslash. If
        /// the joined folder is missing, the folder the application started from is used instead.
        /// </summary>
        public static string GetProgramFilesX86PlusSubdirectory(string sSubdirectory)
        {
            string sRet;
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                sRet = Environment.GetEnvironmentVariable("ProgramFiles(x86)") + sSubdirectory;
            }
            else
            {
                sRet = Environment.GetEnvironmentVariable("ProgramFiles") + sSubdirectory;
            }
            if (Directory.Exists(sRet) == false)
                sRet = System.Windows.Forms.Application.StartupPath;
            return sRet;
        }

        /// <summary>
        /// Downloads the file under the prefixed temporary name, deletes the current file, renames
        /// the download into place and stamps it with the row's date. Because of this order, the
        /// old file stays untouched if the download fails. Each step loops on a Retry/Cancel
        /// prompt, and Cancel returns the failure text.
        /// </summary>
        public string DoUpdateIfNeeded()
        {
            if (IsUpdateNeeded == false)
            {
                return FileName + UP_TO_DATE;
            }
            // The updater does not replace its own executable; the name match ignores case.
            if (string.Compare(FileName,"N1_Updater.exe",true)==0)
            {
                return "DRARAVAN Updater will be updated in DRARAVAN Workbook. ";
            }

            string sNote = "";
            string sDir = ParseDirectory(this.DestFolder);
            if (this.DestFolder == "(AppRoaming)\\Microsoft\\Word\\STARTUP" && sDir == null)
            {
                try
                {
                    sDir = GetWordStartupDirectory();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("Could not find MS Word startup folder: {0}{1}", Environment.NewLine, ex.Message));
                    return "Could not find word startup folder.";
                }
            }

            // Clears any temporary copy left by an earlier run; the loop repeats while the file
            // remains, so each Retry attempts the delete again.
            while (File.Exists(sDir + FileNamePrepended))
            {
                FileInfo fi1 = new FileInfo(sDir + FileNamePrepended);
                try
                {
                    fi1.Delete();
                }
                catch (Exception ex)
                {
                    if (MessageBox.Show("Unable to delete the old file named: " + FileNamePrepended + Environment.NewLine +
                            "The following error was reported: " + Environment.NewLine + ex.Message + sNote, "Retry?", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        if (IsFileNeeded == true)
                            return this.FileName + FAILUREADD;
                        else
                            return this.FileName + FAILURE;
                    }
                }
            }

            // bRetry is cleared before each attempt, so a successful download leaves the loop; the
            // catch sets it again only on Retry.
            bool bRetry = true;
            using (WebClient wc = new WebClient())
            while (bRetry == true)
            {
                try
                {
                    bRetry = false;
                    wc.DownloadFile(RootPath + FileNamePrepended, sDir + FileNamePrepended);
                }
                catch (Exception ex)
                {
                    if (MessageBox.Show("Could not download file named: " + FileNamePrepended + ". " + Environment.NewLine +
                                "The following error was reported: " + Environment.NewLine + ex.Message +
                                Environment.NewLine + "Root Path: " + RootPath +
                                 Environment.NewLine + "FileNamePrepended: " + FileNamePrepended +
                                 Environment.NewLine + "Directory: " + sDir +
                                sNote, "Retry?", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        if (IsFileNeeded == true)
                            return this.FileName + FAILUREADD;
                        else
                            return this.FileName + FAILURE;
                    }
                    else
                        bRetry = true;
                }

            }
            string sPath = sDir + FileName;
            FileInfo fi;
            // Deleting the installed file can fail while it is open; the OfficeBusy prompt lets
            // the user retry or cancel.
            while (File.Exists(sPath))
            {
                fi = new FileInfo(sPath);
                try
                {
                    fi.Delete();
                }
                catch 
                {
                    var frm = new F_Messages();

                    if (frm.ShowForm(F_Messages.eeMessage.OfficeBusy) == DialogResult.Cancel)
                    {
                        if (IsFileNeeded == true)
                            return this.FileName + FAILUREADD;
                        else
                            return this.FileName + FAILURE;
                     }
                }
            }
            bRetry = true;
            while (bRetry == true)
            {
                try
                {
                    bRetry = false;
                    // Moves the downloaded file into place under its real name, spaces included.
                    File.Move(sDir + FileNamePrepended, sDir + FileName);
                }
                catch (Exception ex)
                {
                    if (MessageBox.Show("Could not rename file named: " + FileName + ". " + Environment.NewLine +
                                "The following error was reported: " + Environment.NewLine + ex.Message +
                                Environment.NewLine + sNote, "Retry?", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        if (IsFileNeeded == true)
                            return this.FileName + FAILUREADD;
                        else
                            return this.FileName + FAILURE;
                    }
                    else
                        bRetry = true;
                }

            }

            FileInfo fiTest = new FileInfo(sDir + FileName);
            try
            {
                // Stamping the file with the row's date makes the next CheckNeedForUpdate see a
                // gap under one second and treat the file as current.
                fiTest.LastWriteTime = DateModified;
                // For this one file, a Build value is also written under the current user's
                // registry key, formatted as month-day-year and 12-hour time.
                if (this.FileName.ToLower() == "n1engine.xla")
                {
                    ModifyRegistry oReg = new ModifyRegistry();
                    oReg.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
                    oReg.SubKey = @"SOFTWARE\VB and VBA Program Settings\Lorlanex\Narrative Software";
                    string sValue = "Build " + string.Format("{0:M-d-yyyy h:mm tt}", DateModified);
                    oReg.Write("Build", sValue);
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not set date for file named: " + FileName + ". " + Environment.NewLine +
                            "The following error was reported: " + Environment.NewLine + ex.Message +
                            Environment.NewLine + sNote);
                // The new file is already in place at this point; only setting its date or the
                // registry value failed.
                return FileName + DATE_FAIL;
            }

            if(IsFileNeeded==true)
                return this.FileName + SUCCESSADD;
            else
                return this.FileName + SUCCESS;
        }

        /// <summary>
        /// Starts a Word instance through COM, reads its StartupPath and then quits it; any failure
        /// throws to the caller. After Quit it polls every 100 ms, up to 50 times, until no winword
        /// process remains, so if another Word window is open the call waits the full five seconds.
        /// </summary>
        public static string GetWordStartupDirectory()
        {
            Type wordType = Type.GetTypeFromProgID("Word.Application");

            object referencetowordobject = null;
            referencetowordobject = Activator.CreateInstance(wordType);
            string startupPath = (string)wordType.InvokeMember("StartupPath",
                System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public
                                | System.Reflection.BindingFlags.NonPublic
                                | System.Reflection.BindingFlags.Instance
                                | System.Reflection.BindingFlags.GetProperty,
                                                     null, referencetowordobject, null);

            Thread.Sleep(1000);
            wordType.InvokeMember("Quit",
                System.Reflection.BindingFlags.InvokeMethod, null, referencetowordobject, null);

            for (int i = 0; i < 50; i++) // give word up to 5 seconds to exit
            {
                if (Process.GetProcessesByName("winword").Length == 0)
                    break;
                Thread.Sleep(100);
            }
            // Adds the trailing backslash that callers rely on when joining file names.
            return string.Format("{0}\\", startupPath);
        }

        /// <summary>
        /// Returns the General Use default templates folder, creating it if needed, or an empty
        /// string after showing a message; ParseDirectory turns that empty string into null. The
        /// registry path is preferred and is joined without a separator, so it must end with a
        /// backslash; otherwise a folder under My Documents is used.
        /// </summary>
        public static string GetDefaultTemplatesDirectory()
        {
            string sRet = "";
            ModifyRegistry oReg = new ModifyRegistry();
            oReg.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
            oReg.SubKey = @"SOFTWARE\VB and VBA Program Settings\Lorlanex\Narrative Software";
            string sUserBase = EmptyIfNull(oReg.Read("Lorlanex Templates")); // Lorlanex Templates path
            if (sUserBase.Length > 0 && Directory.Exists(sUserBase))
            {
                sUserBase = sUserBase + @"Default Templates\General Use\";
                if (Directory.Exists(sUserBase) == true) return sUserBase;

                string sErr1 = ForceDirToExist(sUserBase);
                if (sErr1.Length > 0)
                {
                    MessageBox.Show(sErr1);
                    return "";
                }

                return sUserBase;
            }

            sUserBase = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (Directory.Exists(sUserBase) == false)
            {
                sRet = @"System cannot find your 'My Documents' folder. ";
            }
            else
            {
                sUserBase = sUserBase + @"\Narrative1\Lorlanex Templates\Default Templates\General Use\";
                string sErr2 = ForceDirToExist(sUserBase);
                if (sErr2.Length > 0)
                {
                    sRet = sErr2;
                }
            }

            if (sRet.Length > 0)
            {
                sRet = sRet + " Please contact Lorlanex Support.";
                MessageBox.Show(sRet);
                return "";
            }

            return sUserBase;
        }

        private static string EmptyIfNull(string sInput)
        {
            if (sInput == null)
                return "";
            return sInput;
        }

        /// <summary>
        /// Returns an empty string when the folder exists or was created, otherwise the error text.
        /// </summary>
        private static string ForceDirToExist(string sDir)
        {
            if (Directory.Exists(sDir) == true) return "";

            try
            {
                System.IO.Directory.CreateDirectory(sDir);

            }
            catch (Exception e)
            {
                return "Could not creat directory: " + sDir + Environment.NewLine  +e.Message;
            }

            return "";
        }

        /// <summary>
        /// Same lookup as GetDefaultTemplatesDirectory, but for the My Templates folder; its My
        /// Documents fallback path has no trailing backslash.
        /// </summary>
        private static string GetMyTemplatesDirectory()
        {
            string sRet = "";
            ModifyRegistry oReg = new ModifyRegistry();
            oReg.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
            oReg.SubKey = @"SOFTWARE\VB and VBA Program Settings\Lorlanex\Narrative Software";
            string sUserBase = EmptyIfNull(oReg.Read("Lorlanex Templates"));
            if (sUserBase.Length > 0 && Directory.Exists(sUserBase))
            {
                sUserBase = sUserBase + @"My Templates\General Use\";
                if (Directory.Exists(sUserBase) == true) return sUserBase;

                string sErr1 = ForceDirToExist(sUserBase);
                if (sErr1.Length > 0)
                {
                    MessageBox.Show(sErr1);
                    return "";
                }

                return sUserBase;
            }

            sUserBase = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (Directory.Exists(sUserBase) == false)
            {
                sRet = @"System cannot find your 'My Documents' folder. ";
            }
            else
            {
                sUserBase = sUserBase + @"\Narrative1\Lorlanex Templates\My Templates\General Use";
                string sErr2 = ForceDirToExist(sUserBase);
                if (sErr2.Length > 0)
                {
                    sRet = sErr2;
                }
            }

            if (sRet.Length > 0)
            {
                sRet = sRet + " Please contact Lorlanex Support.";
                MessageBox.Show(sRet);
                return "";
            }

            return sUserBase;
        }

    }
}
