/*
 * Drives the SolviLix form through reflection on its private controls, fields and background
 * worker. `Open` shows a form and registers it for disposal, `Click` presses a button and pumps
 * messages until the worker finishes, and `Boxes` answers each message box from a second thread.
 * The tests check the form's message-box texts and the report table it writes, reading that table
 * through a separate `Lib`. Generated rows are reset between tests only by regenerating them.
 * Several tests also overwrite static state: `SyncSettings.gServerUserPWD` and the form's `mUrl`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SolviLix.Tests
{
    // Drives the real form against the stand-ins that stubs/start runs, with the settings of
    // src/App.config. The sample ERP database has its sales in the previous month only.
    public class FormTests : IDisposable
    {
        /// <summary>
        /// Both months are computed once per test run from the current clock, so `Table` and the
        /// combo checks agree with what the form picks when it defaults to the previous month.
        /// </summary>
        static readonly DateTime LastMonth = DateTime.Now.AddMonths(-1), MonthBefore = DateTime.Now.AddMonths(-2);
        readonly Lib lib = new Lib();
        readonly List<Form> forms = new List<Form>();

        public FormTests()
        {
            // xUnit builds a new instance for each test, so the settings are read before every
            // test.
            Program.ReadSettings();
            // Makes any control access from a thread other than its creator's throw, so
            // cross-thread calls by the form surface as test failures.
            Control.CheckForIllegalCrossThreadCalls = true;
        }

        public void Dispose()
        {
            // Disposes every form that `Open` registered, including one whose Load failed.
            forms.ForEach(form => form.Dispose());
        }

        static string Table(DateTime month)
        {
            // Gives the fully qualified monthly table, the year then a two-digit month, such as
            // `CIM_4711_yyyy_05` for May; `MM` keeps months below 10 zero-padded.
            return string.Format("[VeltedexSync].dbo.CIM_4711_{0:yyyy_MM}", month);
        }

        static T Field<T>(object owner, string name)
        {
            // Finds instance or static non-public fields only. A wrong name makes `GetField`
            // return null and `GetValue` throw `NullReferenceException`, and a wrong `T` throws
            // `InvalidCastException`.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).GetValue(owner);
        }

        // Shows the form, which runs its Load, and picks the month when one is given.
        Form Open(DateTime? month = null)
        {
            Form form = new SolviLix();
            forms.Add(form);
            form.Show();
            if (month != null)
            {
                // Sets the month by index, taking the month combo's items to run from January at
                // index 0, so month 5 selects index 4.
                Field<ComboBox>(form, "cmbMonth").SelectedIndex = month.Value.Month - 1;
                Field<ComboBox>(form, "cmbYear").SelectedItem = month.Value.ToString("yyyy");
            }
            return form;
        }

        // Clicks a button and waits for the job it starts, answering the message boxes in turn,
        // which must be shown on the form's thread.
        static List<string> Click(Form form, string button, params DialogResult[] answers)
        {
            // The answering thread starts before the click, so a box the click raises at once is
            // still caught. Disposing the thread after the wait stops it.
            using (Boxes boxes = new Boxes(answers))
            {
                Field<Button>(form, button).PerformClick();
                BackgroundWorker worker = Field<BackgroundWorker>(form, "backgroundWorker1");
                // Waits at most 60 seconds. `DoEvents` keeps the form's message loop running, so
                // the worker's completion handler and any boxes it shows can run on this thread. A
                // job still busy at the deadline is not failed here.
                for (DateTime end = DateTime.Now.AddSeconds(60); worker.IsBusy && DateTime.Now < end; Thread.Sleep(20))
                    Application.DoEvents();
                // Every answer must have been applied on the thread that created `Boxes`, which is
                // the form's thread.
                Assert.False(boxes.OffTheFormThread);
                return boxes.Texts;
            }
        }

        DataRow Row(DataTable table, string trntype, int acno, int itemc)
        {
            // `Single` throws on zero or several matches, so each lookup also asserts that the key
            // triple is unique in the report.
            return table.Select(string.Format("Trntype = '{0}' and Acno = {1} and Itemc = {2}", trntype, acno, itemc)).Single();
        }

        [Fact]
        public void StartCreatesTheSyncDatabaseAndDefaultsToThePreviousMonth()
        {
            lib.Connect();
            // Dropping the sync database first proves that the form's Load creates it again.
            lib.ExecuteQuery("DROP DATABASE IF EXISTS VeltedexSync", CommandType.Text);
            Form form = Open();
            Assert.True(form.Visible);
            Assert.Equal(1, lib.RecordCount("IF EXISTS (SELECT name FROM master.dbo.sysdatabases WHERE name = N'VeltedexSync') SELECT 1 ELSE SELECT 0"));
            Assert.Equal(LastMonth.ToString("MMM"), Field<ComboBox>(form, "cmbMonth").Text);
            Assert.Equal(LastMonth.ToString("yyyy"), Field<ComboBox>(form, "cmbYear").Text);
        }

        [Fact]
        public void GenerateBuildsTheMonthlyReportAndAsksBeforeOverwriting()
        {
            Form form = Open();
            Assert.Contains("Data Generated Successfully.", Click(form, "btnGenTbl", DialogResult.Yes));
            DataTable report = lib.ExecuteDataTable("select * from " + Table(LastMonth), CommandType.Text);
            Assert.Equal(4, report.Rows.Count);
            // Vouchers 1 and 2 of account 101 for item 1: 10+2 and 6 issued, net 55+31.5 against
            // a FIFO cost of 12*3 + 6*3.5, and pending order 501 of 120 / pack 10 at 5.
            DataRow paracetamol = Row(report, "SB", 101, 1);
            Assert.Equal(new object[] { 18m, 86.5m, 34.10m, 12m, 60m, 200m, 145m, 94m, 2, 0, 1, "Apollo Hospital", "Ravi Kumar", "Tablets" },
                new[] { "IssuedQty", "NetValue", "GPPer", "OrderQty", "OrderValue", "SkuFillRate", "ValueFillRate", "ClQty", "InvCount", "CancelCount", "WEB", "CustType", "SmanName", "ItemCatName" }.Select(c => paracetamol[c]));
            // The FTP order of 45 / pack 5 at 12.5 overwrites the order values; bill 5 is cancelled.
            DataRow vitamin = Row(report, "SB", 102, 3);
            Assert.Equal(new object[] { 9m, 112.5m, 94m, 1, 1, 1, "Others", DBNull.Value, "N" },
                new[] { "OrderQty", "OrderValue", "ValueFillRate", "CancelCount", "FtpData", "APP", "CustType", "GPPer", "Generated" }.Select(c => vitamin[c]));
            Assert.Equal(2m, Row(report, "SR", 102, 3)["IssuedQty"]);

            // Marking every row as sent makes the next Generate ask before overwriting. Answering
            // No must then keep all four rows as `'Y'`.
            lib.ExecuteQuery("Update " + Table(LastMonth) + " set Generated='Y'", CommandType.Text);
            Assert.Contains("Table already exists.\nDo you want to Overwrite it?", Click(form, "btnGenTbl", DialogResult.No));
            Assert.Equal(4, lib.RecordCount("select count(*) from " + Table(LastMonth) + " where Generated='Y'"));
        }

        [Fact]
        public void SyncDataUploadsTheUnsentRowsAndOffersReupload()
        {
            Form form = Open();
            Click(form, "btnGenTbl", DialogResult.Yes);
            string log = Path.Combine(Environment.GetEnvironmentVariable("SOLVILIX_RUN") ?? "/tmp/solvilix", "SyncService.log");
            Func<int> uploads = () => File.ReadAllLines(log).Count(line => line == LastMonth.ToString("'table CIM_4711_'yyyy_MM': 4 rows received, 4 accepted'"));
            int before = uploads();
            Assert.Contains(Table(LastMonth) + " Data 4 Sync Successfully.", Click(form, "btnSyncData"));
            Assert.Equal(4, lib.RecordCount("select count(*) from " + Table(LastMonth) + " where Generated='Y'"));
            Assert.Equal(before + 1, uploads());

            // A second sync of rows already marked `'Y'` asks first. Answering Yes uploads all
            // four again, which adds exactly one more log line.
            Assert.Equal(new[] { "Data already Sync.\nDo you want to re-upload it?", Table(LastMonth) + " Data 4 Sync Successfully." }, Click(form, "btnSyncData", DialogResult.Yes));
            Assert.Equal(before + 2, uploads());
        }

        [Fact]
        public void ExitClosesTheForm()
        {
            Form form = Open();
            Field<Button>(form, "btnExit").PerformClick();
            Assert.True(form.IsDisposed || !form.Visible);
        }

        [Fact]
        public void RefusedLoginSaysDatabaseConnectionNotFoundAndLogsIt()
        {
            string errLog = Path.Combine(SyncSettings.mDir, "ErrLog.txt");
            File.Delete(errLog);
            // Both boxes expected here have only OK, so `Boxes` needs no answers.
            SyncSettings.gServerUserPWD = "wrong";
            using (Boxes boxes = new Boxes())
            {
                Open();
                Assert.Contains("Database Connection not found !", boxes.Texts);
            }
            Assert.Contains("Database Connection not found !", File.ReadAllText(errLog));
        }

        [Fact]
        public void MonthWithoutSalesHasNoRecordAndNoReportToSync()
        {
            Form form = Open(MonthBefore);
            Assert.Equal(new[] { "No Record Available." }, Click(form, "btnGenTbl"));
            Assert.Equal(new[] { "Table " + Table(MonthBefore) + " does not exists." }, Click(form, "btnSyncData"));
        }

        [Fact]
        public void FailedUploadIsLoggedAndLeavesTheRowsUnsent()
        {
            Form form = Open();
            Click(form, "btnGenTbl", DialogResult.Yes);
            string errLog = Path.Combine(SyncSettings.mDir, "ErrLogSyncData1.txt");
            File.Delete(errLog);
            typeof(SolviLix).GetField("mUrl", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, "http://127.0.0.1:9/api/");
            Click(form, "btnSyncData");
            Assert.True(File.Exists(errLog));
            Assert.Equal(4, lib.RecordCount("select count(*) from " + Table(LastMonth) + " where Generated='N'"));
        }

        // Answers each message box with the next answer (a box with just OK gets OK) and keeps its text.
        sealed class Boxes : IDisposable
        {
            public readonly List<string> Texts = new List<string>();
            /// <summary>
            /// Written by the answering thread and inside `BeginInvoke` callbacks, then read by the
            /// test thread, so it is volatile.
            /// </summary>
            public volatile bool OffTheFormThread;
            /// <summary>
            /// Captured in the constructor, which runs on the test thread that also shows the form.
            /// </summary>
            readonly Thread formThread = Thread.CurrentThread;
            readonly Queue<DialogResult> answers;
            readonly Thread thread;
            volatile bool done;

            public Boxes(params DialogResult[] answers)
            {
                this.answers = new Queue<DialogResult>(answers);
                thread = new Thread(Answer) { IsBackground = true };
                thread.Start();
            }

            void Answer()
            {
                HashSet<Form> seen = new HashSet<Form>();
                while (!done)
                {
                    Form[] open;
                    // Enumerating `OpenForms` can throw `InvalidOperationException` while the form
                    // thread opens or closes a form. The scan is then retried at once, without the
                    // sleep.
                    try { open = Application.OpenForms.Cast<Form>().ToArray(); }
                    catch (InvalidOperationException) { continue; }
                    // Matches boxes by the private type name `MessageBoxForm` and reads its
                    // private fields below. `seen.Add` ensures each box is recorded and answered
                    // once, even while it stays visible until its answer runs.
                    foreach (Form box in open.Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible && seen.Add(f)))
                    {
                        Texts.Add(Field<string>(box, "msgbox_text"));
                        // A box with more buttons than OK takes the next queued answer in order,
                        // so a test must queue one answer for each such box it expects.
                        DialogResult answer = Field<MessageBoxButtons>(box, "msgbox_buttons") == MessageBoxButtons.OK ? DialogResult.OK : answers.Dequeue();
                        // Setting `DialogResult` closes the modal box. Doing it through
                        // `BeginInvoke` runs it on the box's own thread, and the flag records any
                        // callback that ran elsewhere.
                        box.BeginInvoke(new Action(() => { OffTheFormThread |= Thread.CurrentThread != formThread; box.DialogResult = answer; }));
                    }
                    Thread.Sleep(50);
                }
            }

            public void Dispose()
            {
                // Stops the polling loop after its current pass. `Join` then waits, so no box is
                // answered after `Dispose` returns.
                done = true;
                thread.Join();
            }
        }
    }
}
