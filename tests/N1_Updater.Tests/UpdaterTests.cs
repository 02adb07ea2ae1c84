/*
 * Each test starts from a reset fixture. The constructor clears the folders and the registry key,
 * writes the saved connection, seeds N1User and N1File with two served files, and starts an HTTP
 * listener whose background thread serves files from Served. Run then opens F_N1Updater on a
 * message loop with a 100 ms timer. The timer answers each modal dialog, logs its text into
 * _dialogs, copies the status box into _status, and clicks Done once a run's closing dialog
 * appears. Tests run one at a time because they share one registry key, folder tree, database and
 * port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace N1_Updater.Tests
{
    /// <summary>
    /// Drives F_N1Updater as Main runs it, against the MariaDB database n1 (account n1test, see .ci/run)
    /// and files served on 127.0.0.1:8765 (the RootPath of App.config), answering its dialogs itself.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The same per-user subkey that C_DbSetup reads, so values written here are what the
        /// updater loads.
        /// </summary>
        const string KEY = @"SOFTWARE\VB and VBA Program Settings\Lorlanex\Narrative Software";
        /// <summary>
        /// Used only by Sql for the fixture's own setup, independent of what the registry tells the
        /// updater.
        /// </summary>
        const string ADMIN = "Server=127.0.0.1;Database=n1;User ID=n1test;Password=n1test";
        const string HOME = "/tmp/n1updater-tests-home";   // test.runsettings
        static readonly string ProgramDir = HOME + "/Lorlanex";  // (ProgramFiles)\Lorlanex
        /// <summary>
        /// Where files with destination (DefaultTemplates) land, as the Go test's asserts on
        /// N1Report.xlt show.
        /// </summary>
        static readonly string Templates = HOME + "/Narrative1/Lorlanex Templates/Default Templates/General Use";
        /// <summary>
        /// The folder in which the Done test finds Letter.xlt and N1Report.xlt after a run.
        /// </summary>
        static readonly string MyTemplates = HOME + "/Narrative1/Lorlanex Templates/My Templates/General Use";
        /// <summary>
        /// Root that Serve maps request paths onto; AddFile writes the served copies here.
        /// </summary>
        static readonly string Served = HOME + "/served";
        /// <summary>
        /// Timestamp stored in every N1File row; PutLocal gives a local file this time to make it
        /// match its row's date.
        /// </summary>
        static readonly DateTime Stamp = new DateTime(2026, 11, 2, 14, 30, 0);

        readonly HttpListener _server = new HttpListener();
        /// <summary>
        /// Text of each dialog Run answered, in order, with TIMEOUT appended if the deadline
        /// passed; xUnit builds a new instance for each test, so the list starts empty.
        /// </summary>
        readonly List<string> _dialogs = new List<string>();
        /// <summary>
        /// Last txtStatus text read while the updater form was visible, so it survives the form
        /// closing.
        /// </summary>
        string _status;

        public UpdaterTests()
        {
            // Guard before deleting anything: every folder removed below lies under HOME, so a run
            // with another HOME stops here.
            Assert.Equal(HOME, Environment.GetEnvironmentVariable("HOME"));
            foreach (string dir in new[] { ProgramDir, HOME + "/Narrative1", HOME + "/Word", Served })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            // Passing false makes this a no-op when the key is missing, as on a first run.
            Registry.CurrentUser.DeleteSubKeyTree(KEY, false);
            Directory.CreateDirectory(ProgramDir);
            Directory.CreateDirectory(Served);
            // Points the program-files variable at HOME so (ProgramFiles) destinations resolve
            // under HOME, where the tests look for them in ProgramDir.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", HOME);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KEY))
            {
                key.SetValue("Connection Name", "Test");
                key.SetValue("Server", "127.0.0.1");
                key.SetValue("Database", "n1");
                key.SetValue("Username", "n1test");
                key.SetValue("Password", "n1test");
            }
            // Each test starts with one N1User row for the registry's username and two N1File
            // rows, both served; the 45.64 in the user row matches the first column of every row
            // AddFile inserts.
            Sql("DELETE FROM N1User; DELETE FROM N1File; INSERT INTO N1User VALUES ('n1test', 45.64)");
            AddFile(@"(ProgramFiles)\Lorlanex", "N1Engine.xla", "engine 45.64", true);
            AddFile("(DefaultTemplates)", "N1Report.xlt", "report 45.64", true);

            // HttpListener prefixes must end in '/', or Add throws.
            _server.Prefixes.Add("http://127.0.0.1:8765/");
            _server.Start();
            // A background thread, so a listener blocked in GetContext never keeps the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, which ends Serve's loop
            // through its catch.
            _server.Close();
        }

        void Serve()
        {
            while (_server.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _server.GetContext(); }
                catch { return; }
                // The absolute path is appended to Served, so a request for /045_64_N1Engine.xla
                // reads Served/045_64_N1Engine.xla.
                string path = Served + ctx.Request.Url.AbsolutePath;
                // A missing file gets 404 with an empty body; FileErrors relies on this for its
                // unserved row.
                if (File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                    ctx.Response.StatusCode = 404;
                // Closing the response sends it and frees the listener for the next request.
                ctx.Response.Close();
            }
        }

        static void Sql(string text, params object[] values)
        {
            using (var conn = new MySqlConnection(ADMIN))
            {
                conn.Open();
                var cmd = new MySqlCommand(text, conn);
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>A row of N1File, and the file on the server when served.</summary>
        static void AddFile(string destFolder, string fileName, string content, bool served)
        {
            // The length column is content.Length, which equals the byte count for the ASCII
            // contents used here; for example, "help 45.64" gives 10.
            Sql("INSERT INTO N1File VALUES (45.64, @p0, @p1, @p2, @p3)", destFolder, fileName, content.Length, Stamp);
            // Unserved rows let a download fail with 404; served copies carry the 045_64_ prefix
            // that the updater lists them under.
            if (served)
                File.WriteAllText(Served + "/045_64_" + fileName, content);
        }

        static void PutLocal(string path, string content, DateTime date)
        {
            File.WriteAllText(path, content);
            // The write time is set after writing because writing resets it to now; tests use it
            // to make a local file look current or stale.
            File.SetLastWriteTime(path, date);
        }

        static Control Find(Form form, string name)
        {
            // Searches nested controls too; [0] throws when no control has the name, which fails
            // the test.
            return form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Gives each dialog a loggable text: the credentials form by a fixed tag, F_Messages by
        /// its label, and any other modal form by its private msgbox_text field via reflection.
        /// </summary>
        static string TextOf(Form dialog)
        {
            if (dialog is F_GetDatabaseAndUser)
                return "F_GetDatabaseAndUser";
            if (dialog is F_Messages)
                return Find(dialog, "lblMessage").Text;
            return (string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
        }

        /// <summary>
        /// Runs a new F_N1Updater as Main does; start acts on it once shown. Each dialog is logged and answered
        /// by answer (Cancel when it returns null); Done is clicked once a run has ended.
        /// </summary>
        F_N1Updater Run(Action<F_N1Updater> start, Func<Form, string, DialogResult?> answer = null, Action<F_N1Updater> onTick = null)
        {
            var form = new F_N1Updater();
            // A WinForms timer ticks on this thread's message loop, including the nested loops of
            // modal dialogs, so its handler runs between dialog steps and can touch controls
            // directly.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // After 90 s every open form is disposed, so a stuck run ends instead of hanging the
            // suite.
            DateTime deadline = DateTime.Now.AddSeconds(90);
            bool started = false, ended = false;
            timer.Tick += (s, e) =>
            {
                // ToList takes a snapshot of OpenForms, since answering a dialog closes it and
                // changes the collection.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Only a visible modal form other than the updater counts as a dialog to
                    // answer.
                    if (dialog == form || !dialog.Visible || !dialog.Modal)
                        continue;
                    string text = TextOf(dialog);
                    _dialogs.Add(text);
                    // Setting DialogResult on a modal form closes it; a null from answer, or no
                    // answer function at all, means Cancel.
                    dialog.DialogResult = (answer == null ? null : answer(dialog, text)) ?? DialogResult.Cancel;
                    // These are the closing messages of a run; seeing one arms the Done click for
                    // a later tick.
                    if (new[] { "Update Cycle Completed", "Problems were encountered", "Not all files were updated",
                                "The files were not updated" }.Any(text.StartsWith))
                        ended = true;
                    // At most one dialog is handled per tick, and nothing else runs on that tick,
                    // so the next dialog waits 100 ms.
                    return;
                }
                if (ended && form.Visible)
                {
                    // Reset first, so Done is clicked once per ended run and not on every tick.
                    ended = false;
                    // BeginInvoke runs the click after this handler returns, so any dialog it
                    // opens runs its own loop outside the tick.
                    form.BeginInvoke((Action)(() => Click(form, "btnDone")));
                }
                if (form.Visible && !started)
                {
                    started = true;
                    // Posted the same way, and only once, so start can block in modal dialogs
                    // while the timer keeps answering them.
                    form.BeginInvoke((Action)(() => start(form)));
                }
                if (onTick != null && form.Visible)
                    onTick(form);
                // Read on every tick while the form is up, so _status keeps the text from just
                // before the form closed.
                if (form.Visible)
                    _status = Find(form, "txtStatus").Text;
                if (DateTime.Now > deadline)
                {
                    timer.Stop();
                    _dialogs.Add("TIMEOUT");
                    // Disposing every form, the updater included, ends Application.Run below.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        f.Dispose();
                }
            };
            timer.Start();
            // Blocks until the updater form closes or is disposed; all the work above happens
            // inside this loop.
            Application.Run(form);
            timer.Dispose();
            // Returned so a test can check, for example, IsDisposed after the updater closed
            // itself.
            return form;
        }

        static void Click(Form form, string button)
        {
            ((Button)Find(form, button)).PerformClick();
        }

        [Fact]
        public void Load_ShowsTheRegistryConnectionWithoutAsking()
        {
            string info = null;
            // Done is clicked directly, since no update runs and so no closing dialog arms the
            // automatic click.
            Run(form => { info = Find(form, "lblInfo").Text; Click(form, "btnDone"); });

            Assert.Equal("Connection = 'Test' Username = 'n1test'", info);
            // No dialog means the registry's username and password were accepted without a prompt.
            Assert.Empty(_dialogs);
        }

        [Fact]
        public void Load_WithoutCredentials_AsksTwiceThenCloses()
        {
            // Without a password, C_DbSetup reads an empty string, so ShowForm does not skip the
            // dialog.
            Registry.CurrentUser.OpenSubKey(KEY, true).DeleteValue("Password");

            // No answer function, so both credential prompts are cancelled, which leads to the
            // closing message and the updater disposing itself.
            F_N1Updater form = Run(f => { });

            Assert.Equal(new[] { "F_GetDatabaseAndUser", "F_GetDatabaseAndUser" }, _dialogs.Take(2));
            Assert.StartsWith("Credentials were not entered", _dialogs[2]);
            Assert.True(form.IsDisposed);
        }

        static string Build()
        {
            // Null while the updater has not written a Build value; the key itself exists from the
            // constructor.
            return (string)Registry.CurrentUser.OpenSubKey(KEY).GetValue("Build");
        }

        [Fact]
        public void Go_AddsAndReplacesChangedFilesAndLeavesUpToDateOnesAlone()
        {
            AddFile("(DefaultTemplates)", "N1Help.chm", "help 45.64", true);
            Directory.CreateDirectory(Templates);
            // Older date and different content, so N1Report.xlt counts as changed and is replaced.
            PutLocal(Templates + "/N1Report.xlt", "report 44.10", Stamp.AddDays(-30));
            // The same 10-character length as "help 45.64" and the row's date, so it is left alone
            // even though the text differs.
            PutLocal(Templates + "/N1Help.chm", "help local", Stamp);

            Run(form => Click(form, "btnGo"));

            Assert.Contains("N1Engine.xla successfully added.", _status);
            Assert.Contains("N1Report.xlt successfully replaced.", _status);
            // Two: the engine, absent from ProgramDir, and the report; the help file does not
            // count.
            Assert.Contains("2 files updated", _status);
            Assert.Equal("engine 45.64", File.ReadAllText(ProgramDir + "/N1Engine.xla"));
            Assert.Equal("report 45.64", File.ReadAllText(Templates + "/N1Report.xlt"));
            // Added and replaced files take the row's timestamp, the same one the Build value
            // below matches.
            Assert.Equal(Stamp, File.GetLastWriteTime(ProgramDir + "/N1Engine.xla"));
            Assert.Equal(Stamp, File.GetLastWriteTime(Templates + "/N1Report.xlt"));
            Assert.Equal("help local", File.ReadAllText(Templates + "/N1Help.chm"));
            Assert.Equal("Build 11-2-2026 2:30 PM", Build());
            Assert.Contains("Update Cycle Completed", _dialogs);
        }

        [Fact]
        public void LogoDoubleClick_UpdatesAndListsVersionedNames()
        {
            // OnDoubleClick is protected, so reflection raises the logo's DoubleClick handlers as
            // a user's double-click would.
            Run(form => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                                       .Invoke(Find(form, "picLogo"), new object[] { EventArgs.Empty }));

            // The listing uses the served names, with a leading * marking files to update.
            Assert.Contains("* 045_64_N1Engine.xla needs update", _status);
            Assert.Contains("N1Engine.xla successfully added.", _status);
            Assert.Equal("engine 45.64", File.ReadAllText(ProgramDir + "/N1Engine.xla"));
        }

        [Fact]
        public void List_ShowsWhatNeedsUpdateAndChangesNothing()
        {
            Directory.CreateDirectory(Templates);
            // Same content, length and date as its row, so this file is listed as not needing an
            // update.
            PutLocal(Templates + "/N1Report.xlt", "report 45.64", Stamp);

            Run(form => Click(form, "btnGoLoadListOnly"));

            Assert.Contains("* 045_64_N1Engine.xla needs update", _status);
            // Two spaces take the place of the * for files that are current.
            Assert.Contains("  045_64_N1Report.xlt does not need update", _status);
            // Listing only: no file is written and no Build value is stored.
            Assert.Empty(Directory.GetFiles(ProgramDir));
            Assert.Null(Build());
            Assert.Contains(_dialogs, d => d.StartsWith("The files were not updated because you clicked the tiny 'Show Preview' button."));
        }

        [Fact]
        public void Setup_AsksEvenWithCredentialsAndTheNextGoUsesWhatWasEntered()
        {
            // The stored password is wrong, so only the value typed into the dialog can open the
            // connection.
            Registry.CurrentUser.OpenSubKey(KEY, true).SetValue("Password", "wrong");

            Run(form => { Click(form, "btnSetup"); Click(form, "btnGo"); }, (dialog, text) =>
            {
                if (!(dialog is F_GetDatabaseAndUser))
                    return null;
                // Typed into the dialog's own box; OK then copies it into the shared connection.
                Find(dialog, "txtPassword").Text = "n1test";
                return DialogResult.OK;
            });

            // Setup prompts even though the username and password are both present.
            Assert.Equal("F_GetDatabaseAndUser", _dialogs[0]);
            Assert.Contains("Database connection opened.", _status);
            Assert.Contains("N1Engine.xla successfully added.", _status);
            // The typed password serves this run only; the registry keeps its value.
            Assert.Equal("wrong", Registry.CurrentUser.OpenSubKey(KEY).GetValue("Password"));
        }

        [Fact]
        public void Done_DuringAnUpdateAsksAndNoGoesOn_AfterwardsMovesTheTemplates()
        {
            Directory.CreateDirectory(Templates);
            File.WriteAllText(Templates + "/N1Appraisal.xls", "old appraisal");
            File.WriteAllText(Templates + "/Letter.xlt", "letter");
            // Makes sure Done is clicked only once, on the first tick where the status shows the
            // connection opened.
            bool clicked = false;

            // Answering No to the in-process question lets the update go on; every other dialog is
            // cancelled.
            Run(form => Click(form, "btnGo"),
                (dialog, text) => text.StartsWith("An update is in process") ? DialogResult.No : (DialogResult?)null,
                form =>
                {
                    // Clicks Done once the connection has opened, while the update is still
                    // running.
                    if (!clicked && Find(form, "txtStatus").Text.Contains("Database connection opened."))
                    {
                        clicked = true;
                        form.BeginInvoke((Action)(() => Click(form, "btnDone")));
                    }
                });

            Assert.Contains(_dialogs, d => d.StartsWith("An update is in process and not complete."));
            Assert.Contains("Update Cycle Completed", _dialogs);
            Assert.True(File.Exists(ProgramDir + "/N1Engine.xla"));
            // After the run, the old .xls is gone from the default folder, and both .xlt files,
            // the updated report included, are in MyTemplates.
            Assert.False(File.Exists(Templates + "/N1Appraisal.xls"));
            Assert.Equal(new[] { "Letter.xlt", "N1Report.xlt" }, Directory.GetFiles(MyTemplates).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void DatabaseErrors_StopBeforeAnyFile()
        {
            // With no N1User row for the registry's username, the updater reports it before
            // touching any file.
            Sql("DELETE FROM N1User");
            Run(form => Click(form, "btnGo"));
            // Index 1 holds the error and index 2 the closing message, in the order Run logged
            // them.
            Assert.Contains("No record was found corresponding to the name: n1test", _dialogs[1]);
            Assert.StartsWith("Problems were encountered.", _dialogs[2]);

            // Cleared so the second run's indexes start at 0 again.
            _dialogs.Clear();
            // Second case: a wrong password makes the connection itself fail.
            Registry.CurrentUser.OpenSubKey(KEY, true).SetValue("Password", "wrong");
            Run(form => Click(form, "btnGo"));
            Assert.StartsWith("Could not open connection.", _dialogs[1]);
            Assert.StartsWith("Problems were encountered.", _dialogs[2]);
            // Neither failure wrote anything to ProgramDir.
            Assert.Empty(Directory.GetFiles(ProgramDir));
        }

        [Fact]
        public void FileErrors_AreReportedAndTheOtherFilesStillUpdate()
        {
            AddFile("(DefaultTemplates)", "N1Help.chm", "help 45.64", true);
            // Not served, so its download gets a 404.
            AddFile(@"(ProgramFiles)\Lorlanex", "N1Missing.dll", "not served", false);
            Directory.CreateDirectory(Templates);
            // 16 characters against the row's 10, with the same date, so the length check flags
            // it.
            PutLocal(Templates + "/N1Help.chm", "help, but longer", Stamp);

            Run(form => Click(form, "btnGo"));

            Assert.Contains("N1Help.chm File length does not match database.", _status);
            Assert.Contains(_dialogs, d => d.StartsWith("Could not download file named: 045_64_N1Missing.dll."));
            Assert.Contains("N1Missing.dll could not be added.", _status);
            // The other files' failures do not stop this one from being added.
            Assert.Contains("N1Engine.xla successfully added.", _status);
            Assert.StartsWith("Not all files were updated.", _dialogs.Last());
        }

        [Fact]
        public void WordTemplateWhoseFolderIsGone_GoesToWordsStartupFolderOrIsReported()
        {
            // The updater takes its fallback startup folder from this entry's Path value, as the
            // second run shows.
            const string WORD = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe";
            string startup = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Microsoft/Word/STARTUP";
            // The destination is the per-user STARTUP folder under ApplicationData.
            AddFile(@"(AppRoaming)\Microsoft\Word\STARTUP", "N1Code.dot", "code 45.64", true);
            // The folder is there when the list is made (as MS Word finds it) and gone when the file's turn comes.
            Action<F_N1Updater> removeFolder = form =>
            {
                if (Directory.Exists(startup) && Find(form, "txtStatus").Text.Contains("Starting to update files"))
                    Directory.Delete(startup);
            };
            // With no App Paths entry, there is no other startup folder once the ApplicationData
            // one vanishes.
            Registry.LocalMachine.DeleteSubKeyTree(WORD, false);
            Directory.CreateDirectory(startup);

            // The positional null keeps the default Cancel answers while removeFolder is passed as
            // onTick.
            Run(form => Click(form, "btnGo"), null, removeFolder);
            Assert.Contains("Could not find word startup folder.", _status);
            Assert.StartsWith("Not all files were updated.", _dialogs.Last());

            // The fallback folder is the App Paths Path value plus STARTUP.
            Directory.CreateDirectory(HOME + "/Word/STARTUP");
            Directory.CreateDirectory(startup);
            Registry.LocalMachine.CreateSubKey(WORD).SetValue("Path", HOME + "/Word/");
            Run(form => Click(form, "btnGo"), null, removeFolder);
            // Removed before the asserts, so a failing assert cannot leave the machine-wide entry
            // behind.
            Registry.LocalMachine.DeleteSubKeyTree(WORD, false);
            Assert.Contains("N1Code.dot successfully added.", _status);
            Assert.Equal("code 45.64", File.ReadAllText(HOME + "/Word/STARTUP/N1Code.dot"));
        }

        [Fact]
        public void ProgramFolderThatCannotBeWritten_ShowsThePermissionProblem()
        {
            // A directory named TestFile.txt makes any attempt to write a file of that name in
            // ProgramDir fail.
            Directory.CreateDirectory(ProgramDir + "/TestFile.txt");

            Run(form => Click(form, "btnGo"));

            Assert.Contains(_dialogs, d => d.StartsWith("N1 Updater cannot write to its program folder."));
            Assert.StartsWith("Problems were encountered.", _dialogs.Last());
            // Only the blocking directory remains, so no program file was written.
            Assert.Equal(new[] { ProgramDir + "/TestFile.txt" }, Directory.GetFileSystemEntries(ProgramDir));
        }
    }
}
