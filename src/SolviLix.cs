/*
 * Lets the user pick a month and year, then on a background worker either builds a monthly CIM
 * report table from the source database's sales, pending-order and FTP data, or uploads that
 * table's unsent rows to a web service. Load checks the database connection, the JSON library, the
 * sync database and the partner code, then fills both combo boxes. Each button stores "gen" or
 * "sync" in mEvent and starts backgroundWorker1, and DoWork dispatches on it to GenerateData or
 * SyncData. Those run off the form's thread, so every control access or message box goes through
 * OnUiThread. The two methods share mMonth, mYear, mPartnerCode and the SyncSettings connection
 * and database names, and the generated table's Generated flag is what SyncData uses to tell sent
 * rows from unsent ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolviLix
{
    public partial class SolviLix : Form
    {
        /// <summary>
        /// Every date placed into a SQL literal uses this pattern, a two-digit day, the abbreviated
        /// month name and a four-digit year.
        /// </summary>
        const string mDateFormat = "dd-MMM-yyyy";
        /// <summary>
        /// mFrom is the first day of the chosen month and mTo its last day, both set at the start
        /// of GenerateData; mFromFTP is five days before mFrom.
        /// </summary>
        DateTime mFrom, mTo, mFromFTP;
        /// <summary>
        /// Replaced in Load by the ServiceUrl app setting, and SyncData appends
        /// "report/createcimreport" to it.
        /// </summary>
        private static string mUrl = "http://localhost:57702/api/";
        /// <summary>
        /// mMonth is 1 to 12, taken from the month list position; mYear is the number shown in the
        /// year list. Both are kept current by the combo box handlers.
        /// </summary>
        int mMonth, mYear;
        /// <summary>
        /// Read from the source database's control table in Load; it becomes part of every report
        /// table name and is written into each report row.
        /// </summary>
        string mPartnerCode = "";
        /// <summary>
        /// Set by a button click just before the worker starts, and read by DoWork to choose
        /// between generating and syncing.
        /// </summary>
        string mEvent = "";

        ILib lib;
        public SolviLix()
        {
            InitializeComponent();
            // Created after InitializeComponent; every database, logging, compression and HTTP
            // call in the form goes through this object.
            lib = new Lib();
        }

        /// <summary>
        /// Returns false only when Newtonsoft.Json.dll is absent from the application's startup
        /// folder.
        /// </summary>
        private bool IsConfig()
        {
            // check if any additional dependencies like dll are missing
            if (!File.Exists(Application.StartupPath + "/Newtonsoft.Json.dll"))
                return false;

            return true;
        }

        private void SolviLix_Load(object sender, EventArgs e)
        {
            try
            {
                // Both buttons stay disabled until every startup check has passed and the lists
                // are filled.
                btnGenTbl.Enabled = false;
                btnSyncData.Enabled = false;

                // Connect is used here only as a probe: on success the shared SyncSettings
                // connection is closed again, and later code reopens it when it needs it.
                if (!lib.Connect())//Connecting to the database.
                {
                    MessageBox.Show("Database Connection not found !", "DorreTra");
                    lib.WriteErroLog("Database Connection not found !", "");
                    this.Close();
                }
                else
                    SyncSettings.Connection.Close();

                if (!IsConfig())//Checking application configuration.
                {
                    MessageBox.Show("Failed Application Configuration.", "DorreTra");
                    lib.WriteErroLog("Failed Application Configuration. !", "");
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex);
            }

            // A blank sync database name is treated as missing; otherwise the sync database is
            // created when master's database list does not hold that name yet, so later SELECT
            // INTO statements have a target.
            if (SyncSettings.gSyncDBName.Trim() == "")
            {
                lib.WriteErroLog("Partner DataBase Connection not found !", "");
                this.Close();
            }
            else {
                lib.ExecuteQuery(string.Format(@"IF NOT EXISTS (SELECT name FROM master.dbo.sysdatabases WHERE name = N'{0}')
                                CREATE DATABASE [{0}]", SyncSettings.gSyncDBName), CommandType.Text);
            }

            try
            {
                // isnull turns a null code into 0, and both a blank result and "0" count as no
                // partner code.
                mPartnerCode = lib.RecordCount(string.Format("select isnull(VeltedexCode,0) as [VeltedexCode] from [{0}].dbo.control", SyncSettings.gDBaseName)).ToString();
                if (mPartnerCode.Trim() == "" || mPartnerCode.Trim() == "0")
                {
                    lib.WriteErroLog("Partner Code not found !!", "");
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex);
                this.Close();
            }

            // Read after the checks, so the URL is in place before SyncData builds its upload
            // address from it.
            mUrl = System.Configuration.ConfigurationManager.AppSettings["ServiceUrl"];

            // BindMonth must run first, since BindYear decides the default year from mMonth.
            BindMonth();
            BindYear();
            lblMsg.Text = "";
            btnGenTbl.Enabled = true;
            btnSyncData.Enabled = true;
        }

        // Binding month dropdown list
        private void BindMonth()
        {
            // Keys "1" to "12" map to the current culture's abbreviated month names, in calendar
            // order.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            for (int i = 1; i <= 12; i++)
            {
                dictionary.Add(i.ToString(), System.Globalization.DateTimeFormatInfo.CurrentInfo.GetAbbreviatedMonthName(i));
            }
            // The list position then matches the month number, which both this method and
            // cmbMonth_SelectedIndexChanged rely on.
            cmbMonth.DataSource = new BindingSource(dictionary, null);
            cmbMonth.DisplayMember = "value";
            cmbMonth.ValueMember = "key";
            // Preselects the previous month by matching its abbreviated name; for example in
            // January AddMonths(-1) gives December, so index 11 is chosen and mMonth becomes 12.
            cmbMonth.SelectedIndex = cmbMonth.FindString(DateTime.Now.AddMonths(-1).ToString("MMM"));
            mMonth = cmbMonth.SelectedIndex + 1;
        }

        // Binding year dropdown list
        private void BindYear()
        {
            // The current year is listed first and the previous year second.
            cmbYear.Items.Add(DateTime.Now.ToString("yyyy"));
            cmbYear.Items.Add(DateTime.Now.AddYears(-1).ToString("yyyy"));
            // When the default month is December, the run is in January and the report belongs to
            // the year before, so the previous year is preselected.
            if (mMonth == 12)
                cmbYear.SelectedIndex = cmbYear.FindString(DateTime.Now.AddYears(-1).ToString("yyyy"));
            else
                cmbYear.SelectedIndex = cmbYear.FindString(DateTime.Now.ToString("yyyy"));
            // Parsed from the item text, which holds only the four-digit year.
            mYear = Convert.ToInt32(cmbYear.SelectedItem.ToString());
        }

        // Enabling buttons
        private void EnableBtn()
        {
            // Called on the form's thread at the end of both work methods; restores cursors,
            // enables both buttons and hides the status label.
            this.btnGenTbl.Cursor = Cursors.Default;
            btnGenTbl.Enabled = true;

            this.btnSyncData.Cursor = Cursors.Default;
            btnSyncData.Enabled = true;

            lblMsg.Visible = false;
        }

        // Runs a step of the background worker that touches the form, its controls or a message
        // box on the form's own thread, and waits for it.
        private T OnUiThread<T>(Func<T> step)
        {
            // Invoke blocks the worker until the form's thread has run the step, so a value such
            // as a message box answer is returned directly to the worker.
            return (T)Invoke(step);
        }

        /// <summary>
        /// Same as the generic form, for steps that return nothing.
        /// </summary>
        private void OnUiThread(Action step)
        {
            Invoke(step);
        }

        private void btnGenTbl_Click(object sender, EventArgs e)
        {
            // mEvent must be set before RunWorkerAsync, because DoWork reads it on the worker
            // thread.
            mEvent = "gen";
            backgroundWorker1.RunWorkerAsync();
        }

        private void btnSyncData_Click(object sender, EventArgs e)
        {
            // Same pattern as the Generate button, selecting the upload path in DoWork.
            mEvent = "sync";
            backgroundWorker1.RunWorkerAsync();
        }

        // Generatting data for CIM Product Report
        private void GenerateData()
        {
            // Runs on the worker thread: probes for sales in the month, builds temporary sales,
            // FTP and pending-order tables, fills a report table from them in a fixed order of
            // updates, then copies it into the sync database as CIM_<partner>_<year>_<month>. The
            // temporary tables are dropped in the finally block on every path, including an early
            // return.
            string mTableName = "", mSyncTableName = "", strMonth = "";
            string mQry = "", strMonthFtp = "", strMonthSalePur = "", strMonthPendingOrder = "", strMonthPendingOrderSL = "";
            SqlDataReader mDataReader;
            List<string> lstOrdTypes = new List<string>();
            // Zero-pads the month, so month 3 gives "03" and month 11 stays "11".
            strMonth = (mMonth < 10) ? "0" + mMonth.ToString() : mMonth.ToString();

            // With partner code 123 and month 3 this is CIM_123_<year>_03, the table SyncData
            // later reads.
            mSyncTableName = string.Format("CIM_{0}_{1}_{2}", mPartnerCode, mYear, strMonth);
            //-- this is temp empty Final Report table for the above queries to generate the data.--//
            mTableName = string.Format("zzTmpKmdCIM_{0}_{1}_{2}", mPartnerCode, mYear, strMonth);
            //-- this is temp table for SalePurchase.--//
            strMonthSalePur = string.Format("zzTmpKmdSalePur_{0}", strMonth);
            //-- this is temp table for FTP.--//
            strMonthFtp = string.Format("zzTmpKmdFTP_{0}", strMonth);
            //-- this is temp table for PendingOrder.--//
            strMonthPendingOrder = string.Format("zzTmpKmdPorder_{0}", strMonth);
            //-- this is temp table for PendingOrderSL.--//
            strMonthPendingOrderSL = string.Format("zzTmpKmdPorderSL_{0}", strMonth);

            // Set when the source database lists the APOLLOTRADE module; it selects the
            // pending-order source and adds one column per order type.
            var isApollo = false;

            try
            {
                // cmbMonth.Text is the displayed abbreviated name, read on the form's thread; it
                // is parsed with the same current culture that produced it.
                mFrom = Convert.ToDateTime("01-" + OnUiThread(() => cmbMonth.Text) + "-" + mYear.ToString());
                // Adding a month and taking one day away gives the last day, for example the first
                // of February becomes the 28th of February in a non-leap year.
                mTo = Convert.ToDateTime(mFrom.AddMonths(1).AddDays(-1).ToString(mDateFormat));
                mFromFTP = Convert.ToDateTime(mFrom.AddDays(-5).ToString(mDateFormat));

                mQry = string.Format(@"select top (1) * from [{0}].dbo.SalePurchase2 s2 with(nolock)
                                    Where s2.vDt between '{1}' and '{2}' and s2.slcd in ('CL','SL')
                                    ", SyncSettings.gDBaseName, mFrom.ToString(mDateFormat), mTo.ToString(mDateFormat));
                // Only whether a sales row exists in the month is used; the reader is closed on
                // both branches before any further query runs.
                mDataReader = lib.ExecuteDataReader(mQry, CommandType.Text);

                if (mDataReader.HasRows)
                {
                    mDataReader.Close();
                    OnUiThread(() => lblMsg.Text = "Generating Data Please Wait...");
                    // The IF EXISTS query returns 1 or 0, which RecordCount passes back as the
                    // count.
                    mQry = string.Format("IF EXISTS(SELECT * FROM {0}.INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{1}') SELECT 1 ELSE SELECT 0", SyncSettings.gSyncDBName, mSyncTableName);
                    int mRecCount = lib.RecordCount(mQry);
                    if (mRecCount == 1)
                    {
                        DialogResult buttonPopup = OnUiThread(() => MessageBox.Show("Table already exists.\nDo you want to Overwrite it?", "DorreTra", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk));
                        if (buttonPopup == DialogResult.Yes)
                        {
                            lib.DropTable(mTableName);
                        }
                        else if (buttonPopup == DialogResult.No)
                        {
                            // Returning here still runs the finally block, which drops the
                            // temporary tables and re-enables the buttons.
                            return;
                        }
                    }

                    // Leftovers from an earlier or failed run are dropped first, so the CREATE
                    // TABLE and SELECT INTO statements below do not fail on existing names.
                    lib.DropTable(mTableName);
                    lib.DropTable(strMonthSalePur);
                    lib.DropTable(strMonthFtp);
                    lib.DropTable(strMonthPendingOrder);
                    lib.DropTable(strMonthPendingOrderSL);

                    // Indexes in both acno/Itemc orders serve the many correlated updates that
                    // look rows up by item and account. Generated starts as 'N' and is the sent
                    // flag SyncData checks.
                    mQry = string.Format(@"Create table {0} (Trntype nvarchar(3),Vtype nvarchar(3),Acno int,Pin int,CustCat int,CustType nvarchar(50)
                                    ,PartnerCode nvarchar(50),PartyName nvarchar(255),PartyAltercode nvarchar(20), FinMonth int,FinYear int
                                    ,CompName nvarchar(255),CompCode int,ItemName nvarchar(255),Itemc int,RopCode nvarchar(50),ItemCat int
                                    ,ItemType nvarchar(255),ItemCatName nvarchar(255),OrderQty decimal(18,2),OrderValue decimal(18,2)
                                    ,IssuedQty decimal(18,2),GrossValue decimal(18,2),NetValue decimal(18,2),IssueItems decimal(18,2)
                                    ,TaxAmt decimal(18,2),DisAmt decimal(18,2),AvgDisPer decimal(18,2),AvgDisValue decimal(18,2)
                                    ,ScmPerAmt decimal(18,2),AvgScmPer decimal(18,2),AvgScmValue decimal(18,2),OrderItems decimal(18,2)
                                    ,SkuFillRate decimal(18,2),ValueFillRate decimal(18,2),GPPer decimal(18,2),ClQty decimal(18,3)
                                    ,ClValue decimal(18,2),FtpData int,Sman int,SmanAltercode nvarchar(20),SmanName nvarchar(100),Cost decimal(18,3),Generated nvarchar(1),Mrp decimal(18,3),Srate decimal(18,3),InvCount int,CancelCount int);
                                    Create index IX_AI on {0} (acno,Itemc);
                                    Create index IX_IA on {0} (Itemc, acno);
                                    ", mTableName);

                    //-- this query create empty CIM report table to generate the data.--//
                    lib.ExecuteQuery(mQry, CommandType.Text);


                    // Indexed on the referenced voucher key for the join that copies FTP order
                    // quantities onto sales rows.
                    mQry = string.Format(@"Create table {0} (Vtype nvarchar(3),vdt smalldatetime,vno int ,Acno int ,itemc int ,QtyOrdered decimal(18,2),RefVtype nvarchar(3)
                                    ,Refvdt smalldatetime,RefVno int);
                                    Create index IX_RRRI on {0} (RefVdt,RefVtype,RefVno,Itemc);
                                    Create index IX_AI on {0} (Itemc,acno);
                                    ", strMonthFtp);

                    //-- this query create empty temporary table to generate Ftp data.--//
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    mQry = "";
                    // Only the presence of a row matters, and the reader is closed before the next
                    // query.
                    mDataReader = lib.ExecuteDataReader(string.Format("select mcaption from [{0}].dbo.modulename with(nolock) where mcaption = 'APOLLOTRADE'", SyncSettings.gDBaseName), CommandType.Text);
                    if (mDataReader.HasRows)
                    {
                        isApollo = true;
                    }
                    mDataReader.Close();
                    if (isApollo)
                    {
                        // Each Ordtype value is placed unbracketed into the ALTER statement, so it
                        // must already be a valid column name.
                        mDataReader = lib.ExecuteDataReader(string.Format("select distinct Ordtype from [{0}].dbo.PorderCountUPD with(nolock)", SyncSettings.gDBaseName), CommandType.Text);
                        while (mDataReader.Read())
                        {
                            // Each distinct Ordtype becomes an extra int column on the report, and
                            // is kept in lstOrdTypes so its count can be filled in later.
                            mQry = mQry + string.Format("alter Table {0} add {1} int;", mTableName, mDataReader["Ordtype"].ToString());
                            lstOrdTypes.Add(mDataReader["Ordtype"].ToString());
                        }
                        mDataReader.Close();
                        // When no order types exist, no ALTER statement is sent.
                        if (mQry != "")
                            lib.ExecuteQuery(mQry, CommandType.Text);
                    }

                    //-- this query create temporary table to generate Sale Purchase(SalePurchase2) data.--//
                    mQry = string.Format(@"select s2.trntype, s2.vtype,s2.vno,s2.vdt,(s2.qty + s2.Fqty) as IssueQty,isnull((s2.qty * s2.ftrate),0) as GrossValue,s2.netamt as NetValue,s2.taxamt,s2.itemc,s2.acno,s2.POrderno,S2.PSrlno,S2.Disamt,(s2.ScmperAmt + s2.Hsamt) as ScmAmt,s2.Dis as DisPer,s2.scmper,s2.ftrate,s2.unit
                                    into {0} from [{1}].dbo.SalePurchase2 s2 with(nolock)
                                    Where s2.vDt between '{2}' and '{3}' and s2.slcd in ('CL','SL')
                                    ", strMonthSalePur, SyncSettings.gDBaseName, mFrom.ToString(mDateFormat), mTo.ToString(mDateFormat));
                    // IssueQty adds the free quantity, while GrossValue prices only the paid
                    // quantity; for example qty 10, Fqty 2 and ftrate 5 give IssueQty 12 and
                    // GrossValue 50. ScmAmt adds ScmperAmt and Hsamt.
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    mQry = string.Format(@"alter table {0} add CostValue Decimal(18,2);
                                    alter table {0} add OrderQty Decimal(18,2);
                                    alter table {0} add OrderValue Decimal(18,2);
                                    alter table {0} add InvCount int;
                                    alter table {0} add CancelCount int;
                                    Create index IX_VVVI on {0} (Vdt,Vtype,Vno,Itemc);", strMonthSalePur);
                    // The new columns are filled by the updates below, and the voucher-key index
                    // serves the FTP join.
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    // Every row of an account gets the number of distinct SB voucher numbers for
                    // that account, or 0 when it has none; for SB vouchers 1, 1 and 2 the count is
                    // 2.
                    mQry = string.Format(@"Update z1 set z1.InvCount = isnull((select count(distinct vno) from {0} z where z.trntype = 'SB' and z.acno=z1.acno group by z.acno),0) from {0} z1", strMonthSalePur, SyncSettings.gDBaseName, mFrom.ToString(mDateFormat), mTo.ToString(mDateFormat));
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    mQry = string.Format(@"Update z1 set z1.CancelCount = isnull((select count(distinct vno) from {1}.dbo.Salepurchase1 z where z.trntype = 'SB'
                                    and vdt between '{2}' and '{3}' and z.acno=z1.acno and z.Status = 'C' group by z.acno),0) from {0} z1", strMonthSalePur, SyncSettings.gDBaseName, mFrom.ToString(mDateFormat), mTo.ToString(mDateFormat));
                    // Counts cancelled SB vouchers, with Status 'C', from the month's
                    // Salepurchase1 headers per account, and writes the count onto each of the
                    // account's rows.
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    mQry = string.Format(@"Update s set s.CostValue = isnull(convert(decimal(18,2),f.Cost * s.IssueQty),0) from {0} s 
                                    inner join [{1}].dbo.FifoManual f with(nolock) on f.psrlno = s.psrlno", strMonthSalePur, SyncSettings.gDBaseName);
                    // CostValue is FIFO cost times issued quantity, matched on psrlno; for cost 4
                    // and IssueQty 12 it is 48. Rows without a FifoManual match keep a null
                    // CostValue.
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    if (isApollo)
                    {
                        //-- this query create temporary table to generate Pending Order(PorderUpd) data.--//
                        mQry = string.Format(@"select p.itemc,p.acno,p.ordno,p.Qty/case when i.pack = 0 then 1 else i.pack end as OrderQty,(p.qty/case when i.pack= 0 then 1 else i.pack end)*p.srate as OrderValue,p.uid 
                                    into {0} from [{1}].dbo.PorderUpd p with(nolock) inner join [{1}].dbo.item i with (nolock) on p.itemc = i.code 
                                    Where p.Odt between '{2}' and '{3}';
                                    Create index IX_I on {0} (Itemc,Acno)", strMonthPendingOrder, SyncSettings.gDBaseName, mFrom.ToString(mDateFormat), mTo.ToString(mDateFormat));
                        // Quantities are turned into packs, with a pack of 0 treated as 1; Qty 24,
                        // pack 12 and srate 3 give OrderQty 2 and OrderValue 6.
                        lib.ExecuteQuery(mQry, CommandType.Text);
                    }
                    else
                    {
                        //-- this query create temporary empty table to generate Pending Order(PorderUpd) data.--//
                        lib.ExecuteQuery(string.Format(@"CREATE TABLE [{0}].dbo.{1}(acno int NULL,	itemc int NULL,
                    OrderQty float NULL,Ordno float NULL,OrderValue float NULL,OrderDt smalldatetime NULL,
                    UID nvarchar(10) NULL)", SyncSettings.gDBaseName, strMonthPendingOrder), CommandType.Text);
                    }
                    //-- this query create temporary table to generate FtpData data.--//
                    mQry = "insert into " + strMonthFtp + "(Vtype,vdt,vno,Acno,itemc,QtyOrdered,RefVtype,Refvdt,RefVno)\r\n                        select vtype,vdt,vno,acno,itemc,qtyOrdered,RefVtype,refvdt,refvno from [" + SyncSettings.gDBaseName + "].dbo.FtpDataUpd f with(nolock)\r\n                        Where f.vdt between '" + mFrom.ToString(mDateFormat) + "' and '" + mTo.ToString(mDateFormat) + "'";
                    // Copies the month's FTP order rows, keyed by the voucher they refer to.
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    // Order quantity and value come from the pending order with the same order
                    // number and item.
                    mQry = string.Format(@"Update s set s.OrderQty = p.OrderQty,s.OrderValue = p.OrderValue from {0} s inner join {1} p on s.porderno = p.ordno and p.itemc = s.itemc", strMonthSalePur, strMonthPendingOrder);
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    mQry = string.Format(@"Update s set s.OrderQty = f.QtyOrdered/case when i.pack = 0 then 1 else i.pack end,s.OrderValue = (f.QtyOrdered/case when i.pack = 0 then 1 else i.pack end) 
                                    * s.ftrate from {0} s inner join {1} f on s.vtype = f.refvtype and s.vdt = f.refvdt and s.vno = f.refVno and s.itemc = f.itemc inner join item i on f.itemc = i.code ", strMonthSalePur, strMonthFtp);
                    // Runs after the pending-order update, so where both sources match a sales
                    // row, the FTP quantity, in packs and priced at ftrate, is the one kept.
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    //-- this query generate the final CIM report data(mTableName) .--//
                    mQry = string.Format(@"insert into {0} (PartnerCode,trntype,vtype,FinMonth,FinYear,OrderQty,IssuedQty,OrderValue,GrossValue,NetValue,Taxamt,itemc,acno,GpPer,Disamt,AvgDisPer,AvgDisValue,ScmPerAmt,AvgScmPer,AvgScmValue,IssueItems,Generated,InvCount,CancelCount) ", mTableName);
                    mQry = mQry + string.Format(@"select {0},s2.trntype,s2.vtype,month(s2.vdt) as finmonth,year(s2.vdt),sum(isnull(s2.OrderQty,0)),sum(isnull(s2.IssueQty,0)),sum(isnull(s2.OrderValue,0)),sum(isnull(s2.GrossValue,0))
                                    ,sum(isnull(s2.NetValue,0)),sum(isnull(s2.Taxamt,0)),s2.itemc,s2.acno,convert(decimal(18,2),sum(s2.NetValue - s2.CostValue)/case when sum(s2.NetValue) = 0 then 1 else sum(s2.NetValue) end * 100) 
                                    ,sum(s2.disamt),convert(decimal(18,2),(sum(Disamt)/sum(case when s2.GrossValue < 1 then 1 else s2.GrossValue end)) * 100),convert(decimal(18,2),sum(Disamt)/count(*)),sum(s2.Scmamt)
                                    ,convert(decimal(18,2),(sum(Scmamt)/sum(case when s2.GrossValue < 1 then 1 else s2.GrossValue end)) * 100 ),convert(decimal(18,2),sum(ScmAmt)/count(*)),Count(*),'N',isnull(s2.InvCount,0),isnull(s2.CancelCount,0) 
                                    from {1} s2 with (nolock) Where s2.vDt between '{2}' And '{3}' 
                                    group by s2.trntype,s2.vtype,month(s2.vdt),year(s2.vdt),s2.itemc,s2.acno,s2.InvCount,s2.CancelCount", mPartnerCode, strMonthSalePur, mFrom.ToString(mDateFormat), mTo.ToString(mDateFormat));
                    // One report row per transaction type, voucher type, month, year, item and
                    // account. GpPer is (net minus cost) over net times 100, with a divisor of 1
                    // when net is 0, so net 200 and cost 150 give 25. Discount and scheme
                    // percentages divide by gross, counting any gross below 1 as 1.
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    mQry = string.Format(@"Update c set c.OrderItems = isnull((select Count(p.ordno) from {1} p with(nolock)  where p.itemc = c.itemc and p.acno = c.acno),0) from  {0} c with(nolock) where c.trntype = 'SB';
                                    Update c set c.OrderItems = isnull((select Count(f.Vno) from {2} f where f.itemc = c.itemc and f.acno = c.acno),0) from {0} c with(nolock) where c.trntype = 'SB' and OrderItems = 0;
                                    Update c set c.IssueItems = isnull((select Count(s.vtype) from {3} s with(nolock) where s.itemc = c.itemc and s.acno = c.acno),0) from {0} c with(nolock);
                                    Update c set c.SkuFillRate = case when OrderItems =0 then 0 else (cast(((IssueItems/OrderItems)*100)+0.99 as int)) end,c.ValueFillRate = case when Ordervalue =0 then 0 else (cast(((Netvalue/Ordervalue)*100)+0.99 as int)) end  from  {0} c with(nolock) where c.trntype = 'SB'", mTableName, strMonthPendingOrder, strMonthFtp, strMonthSalePur);
                    // OrderItems counts pending-order lines and falls back to FTP lines only when
                    // that count is 0. Fill rates add 0.99 before truncating, so 2 issued of 3
                    // ordered gives 66.67 plus 0.99, stored as 67.
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    mQry = string.Format(@"Update c set c.Pin = ae.pin,c.custcat = ae.custcat from {0} c with(nolock) inner join [{1}].dbo.AcmExtra ae  with (nolock) on ae.Code = c.acno;
                                    Update c set c.CustType = case when a.slcd <> 'CL' then 'Others' when a.panel = 'A' and a.status='ROP' then 'Apollo Hospital' when a.panel = 'A' then 'Apollo SAP' when a.WR='I' then 'Hospital' else 'Trade' end,PartyAlterCode = a.Altercode ,PartyName = a.name,Sman = a.Sman from {0} c inner join [{1}].dbo.Acm a with (nolock) on a.Code = c.acno;
                                    Update c set c.RopCode = i.RopCode,c.ItemCat = i.itemcat,c.CompName =Co.Name,c.CompCode = i.Compcode,c.ItemName = i.name,c.ItemType = i.miscSettings,c.Clqty = i.opqty,c.cost = i.Costrate,c.srate=i.srate,c.mrp=i.mrp from {0} c inner join [{1}].dbo.Item i with (nolock) on i.Code = c.Itemc inner join [{1}].dbo.Company Co with (nolock) on co.Code = i.Compcode;
                                    Update c set c.ItemCatName = isnull(m.name,'') from {0} c inner join [{1}].dbo.Master m  with (nolock) on c.ItemCat = m.Code where m.Slcd = 'IC';
                                    Update c set c.SmanAlterCode = isnull(m.altercode,''),c.SmanName = isnull(m.name,'') from {0} c inner join [{1}].dbo.Master m  with (nolock) on c.sman = m.Code where m.Slcd = 'SM';
                                    Update c set c.ClQty= c.ClQty + isnull((select sum(s.qty) from [{1}].dbo.Stockmst s with (nolock) where s.vdt <= '" + mTo.ToString(mDateFormat) + "'  and c.itemc = s.itemc),0) from {0} c with(nolock);\r\n                                    Update c set c.ClValue= c.ClQty * c.cost from {0} c with(nolock);", mTableName, SyncSettings.gDBaseName);
                    // Order matters: ItemCatName needs ItemCat and SmanName needs Sman from the
                    // earlier updates, and ClValue uses the ClQty just computed as opening
                    // quantity plus stock movements up to mTo. CustType is chosen by the first
                    // matching case, so a non-CL account is Others before any panel check.
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    mQry = "";
                    if (isApollo)
                    {
                        foreach (string ordType in lstOrdTypes)
                        {
                            // Fills each column added earlier with the count of pending orders for
                            // the item and account whose uid equals that order type.
                            mQry = mQry + string.Format(@"Update c set c.{0}= isnull((select Count(p.ordno) from {1} p  where p.itemc = c.itemc and p.acno = c.acno and p.uid ='{0}'),0) 
                            from {2} c where c.trntype = 'SB';", ordType, strMonthPendingOrder, mTableName);
                        }
                        if (mQry != "")
                            lib.ExecuteQuery(mQry, CommandType.Text);
                    }
                    // FTPData holds the number of FTP lines for the item and account, on SB rows
                    // only.
                    mQry = string.Format(@"Update c set c.FTPData = isnull((select Count(f.Vno) from {0} f where f.itemc = c.itemc and f.acno = c.acno),0) from {1} c where c.trntype = 'SB'", strMonthFtp, mTableName);
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    // Any existing sync table is dropped first, which is how the overwrite
                    // answered earlier takes effect, and SELECT INTO then recreates it with the
                    // report's columns.
                    lib.DropTable(SyncSettings.gSyncDBName + ".dbo." + mSyncTableName);
                    mQry = string.Format("select * into [{0}].dbo.{1} from {2}", SyncSettings.gSyncDBName, mSyncTableName, mTableName);
                    lib.ExecuteQuery(mQry, CommandType.Text);

                    OnUiThread(() => MessageBox.Show(this, "Data Generated Successfully.", "DorreTra", MessageBoxButtons.OK, MessageBoxIcon.Asterisk));
                }
                else
                {
                    mDataReader.Close();
                    OnUiThread(() => MessageBox.Show("No Record Available.", "DorreTra", MessageBoxButtons.OK, MessageBoxIcon.Asterisk));
                }
            }
            catch (SqlException ex)
            {
                // SQL errors are logged with the last query text, which identifies the failing
                // step, and then the form is closed.
                lib.CreateErroLog(ex.ToString() + Environment.NewLine + mQry, "ErrLogGenTable.txt");
                OnUiThread(() => MessageBox.Show(this, ex.ToString(), "DorreTra", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                OnUiThread(() => this.Close());
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex);
                OnUiThread(() => MessageBox.Show(this, ex.ToString(), "DorreTra", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                OnUiThread(() => this.Close());
            }
            finally
            {
                // Runs on every path; after a successful run the report survives only as the copy
                // in the sync database.
                lib.DropTable(strMonthSalePur);
                lib.DropTable(strMonthFtp);
                lib.DropTable(strMonthPendingOrder);
                lib.DropTable(strMonthPendingOrderSL);
                lib.DropTable(mTableName);
                OnUiThread(EnableBtn);
            }
        }

        //Sending generated data for CIM report
        private void SyncData()
        {
            // Runs on the worker thread: copies the unsent rows of the month's CIM table into a
            // working table numbered by srno, posts them in batches of up to mMaxRow rows, and
            // marks as 'Y' the rows whose keys the service returns. A failed batch is logged and
            // its rows stay unsent, so a later run picks them up again.
            string rTableName = "", mStrFileData = "", strMonth = "";
            string mTableName = "", mQry = "", mJsonData;
            string mUploadURi = mUrl + "report/createcimreport";
            DataTable mCIMDataTable = new DataTable();
            JObject mJresulttoken = new JObject();
            SqlTransaction objTran;
            // mMaxSrNo carries the last srno already sent, so each page starts after it; mMinSrNo
            // holds the previous page's end.
            int mStart = 0, mEnd = 0, mLoops = 0, mMaxRow = 50000, mMaxSrNo = 0, mMinSrNo = 0;

            strMonth = (mMonth < 10) ? "0" + mMonth.ToString() : mMonth.ToString();
            // rTableName is the table GenerateData wrote; mTableName is the working copy, dropped
            // in the finally block.
            rTableName = string.Format("[{0}].dbo.CIM_{1}_{2}_{3}", SyncSettings.gSyncDBName, mPartnerCode, mYear, strMonth);
            mTableName = string.Format("[{0}].dbo.zzTmpCIM_{1}_{2}_{3}", SyncSettings.gSyncDBName, mPartnerCode, mYear, strMonth);
            try
            {
                // OBJECT_ID with type 'U' returns 1 only when the table exists as a user table.
                mQry = string.Format("IF OBJECT_ID('{0}', 'U') IS NOT NULL BEGIN SELECT 1 END ELSE BEGIN SELECT 0 END", rTableName);
                int mRecCount = lib.RecordCount(mQry);
                if (mRecCount == 1)
                {
                    // Runs at most twice: a pass with unsent rows syncs and breaks, and a pass
                    // with none asks whether to reset every row and go round again.
                    while (true)
                    {
                        // A null, empty or 'N' Generated value all count as unsent.
                        mStart = lib.RecordCount(string.Format("SELECT count(*) as [srno] from {0} where Generated is null or Generated='' or Generated='N'", rTableName));
                        if (mStart > 0)
                        {
                            OnUiThread(() => lblMsg.Text = "Syncing Data Please Wait...");
                            lib.DropTable(mTableName);
                            mQry = string.Format("select * into {1} from {0} with(nolock) where Generated is null or Generated='' or Generated='N' order by acno,Itemc", rTableName, mTableName);
                            // Only unsent rows are copied, ordered by account and item.
                            lib.ExecuteQuery(mQry, CommandType.Text);

                            // The identity column numbers the copied rows from 1 for keyset
                            // paging, and Generated is dropped so it is not uploaded.
                            mQry = string.Format("Alter table {0} add [srno] int identity(1,1)", mTableName);
                            lib.ExecuteQuery(mQry, CommandType.Text);
                            lib.ExecuteQuery(string.Format("Alter table {0} drop column Generated", mTableName), CommandType.Text);

                            // Rounds the batch count up: 120000 rows give 2 by integer division, 2
                            // is below 2.4, so 3 batches are sent.
                            mEnd = mStart / mMaxRow;
                            if (mEnd < (double)mStart / mMaxRow)
                            {
                                mEnd++;
                            }
                            // The row count is reported here, and ProgressChanged treats any value
                            // above 100 as 1.
                            backgroundWorker1.ReportProgress(mStart);
                            for (mLoops = 1; mLoops <= mEnd; mLoops++)
                            {
                                // Each batch gets its own key table, zzTmpCim1, zzTmpCim2 and so
                                // on, in the sync database.
                                mStrFileData = string.Format("[{0}].dbo.zzTmpCim" + mLoops, SyncSettings.gSyncDBName);
                                // 100 is divided by the batch count before multiplying, so 3
                                // batches report 33, 66 and 99.
                                backgroundWorker1.ReportProgress(100 / mEnd * mLoops);

                                // Pages by srno rather than by offset, taking the next mMaxRow
                                // rows after the last srno sent.
                                mQry = string.Format("select top {2} * from {0} where srno>{1} order by srno", mTableName, mMaxSrNo, mMaxRow);
                                mCIMDataTable = lib.ExecuteDataTable(mQry, CommandType.Text);
                                // Reads the last row's srno before the column is removed. An empty
                                // page would throw here, so the batch count must not exceed the
                                // rows actually copied.
                                // This batch holds the srno above mMinSrNo up to mMaxSrNo.
                                mMinSrNo = mMaxSrNo;
                                mMaxSrNo = Convert.ToInt32(mCIMDataTable.Rows[mCIMDataTable.Rows.Count - 1]["srno"].ToString());
                                mCIMDataTable.Columns.Remove("srno"); // remove extra column
                                // The table is serialized to JSON and compressed by the library
                                // before posting.
                                mJsonData = JsonConvert.SerializeObject(mCIMDataTable);
                                mJsonData = lib.CompressString(mJsonData);

                                // Passes only the part after the last dot of the table name, so
                                // "[db].dbo.CIM_123_<year>_03" is sent as "CIM_123_<year>_03".
                                SyncSettings.mStrResponse = lib.PostRequest(mUploadURi, mJsonData, rTableName.Substring(rTableName.LastIndexOf('.') + 1));
                                // On failure the response is logged to a per-batch file and
                                // nothing is marked, so those rows remain unsent.
                                if (lib.CheckStatusErr() || SyncSettings.mStatusCode != 200)
                                {
                                    lib.CreateErroLog(SyncSettings.mStrResponse, "ErrLogSyncData" + mLoops.ToString() + ".txt");
                                }
                                else
                                {
                                    mCIMDataTable.Dispose();
                                    // The response's Result value is read back as a table holding
                                    // the Trntype, Acno and Itemc of the rows the service took.
                                    mJresulttoken = JObject.Parse(SyncSettings.mStrResponse);
                                    SyncSettings.mStrResponse = "";
                                    mJsonData = mJresulttoken.GetValue("Result").ToString();
                                    mCIMDataTable = JsonConvert.DeserializeObject<DataTable>(mJsonData);
                                    if (mCIMDataTable.Rows.Count > 0)
                                    {
                                        lib.DropTable(mStrFileData);
                                        // The filter matches no row, so this creates an empty
                                        // Trntype/Acno/Itemc table with the report table's column
                                        // types.
                                        lib.ExecuteQuery(string.Format("select top 1 Trntype,Acno,Itemc into {0} from {1} with(nolock) where acno=-9999 and Itemc=-9999 and Trntype='xx'", mStrFileData, rTableName), CommandType.Text);
                                        // The same impossible filter is passed so the
                                        // bulk insert can take its column layout from the empty
                                        // key table.
                                        lib.SqlBulkInsert(mCIMDataTable, mStrFileData, string.Format("select top 1 Trntype,Acno,Itemc from {0} with(nolock) where acno=-9999 and Itemc=-9999 and Trntype='xx'", rTableName));
                                        // The previous batch closes the shared connection, so it
                                        // is reopened before a transaction is started on it.
                                        if (SyncSettings.Connection.State == ConnectionState.Closed) lib.Connect();
                                        using (objTran = SyncSettings.Connection.BeginTransaction())
                                        {
                                            try
                                            {
                                                // Rows are matched on the Trntype, Acno and Itemc
                                                // that the service returns, and only the rows of
                                                // this batch, told apart by Vtype, are marked 'Y'.
                                                mQry = string.Format("update t set t.Generated='Y' from {0} t inner join {1} zz on (t.Trntype=zz.Trntype and t.Acno=zz.Acno and t.Itemc=zz.Itemc) inner join {2} w on (w.Trntype=t.Trntype and w.Vtype=t.Vtype and w.Acno=t.Acno and w.Itemc=t.Itemc) where w.srno>{3} and w.srno<={4}", rTableName, mStrFileData, mTableName, mMinSrNo, mMaxSrNo);
                                                lib.ExecuteQuery(mQry, ref objTran, 0L);

                                                // The connection is closed after commit as well as
                                                // after rollback, which is why it is reopened per
                                                // batch.
                                                objTran.Commit();
                                                SyncSettings.Connection.Close();
                                            }
                                            catch (Exception ex)
                                            {
                                                lib.WriteErroLog(ex);
                                                // A failed update is logged and rolled back, and the
                                                // loop goes on to the next batch.
                                                objTran.Rollback();
                                                SyncSettings.Connection.Close();
                                            }

                                        }
                                        // The key table is dropped after each batch, so the next
                                        // batch can reuse the same name on a later run.
                                        lib.DropTable(mStrFileData);
                                    }
                                    mCIMDataTable.Dispose();
                                }
                            }
                            // Reports mStart, the number of unsent rows counted before the batches
                            // ran.
                            OnUiThread(() => MessageBox.Show(this, string.Format("{0} Data {1} Sync Successfully.", rTableName, mStart), "DorreTra"));
                            break;
                        }
                        else
                        {
                            DialogResult buttonPopup = OnUiThread(() => MessageBox.Show("Data already Sync.\nDo you want to re-upload it?", "DorreTra", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk));
                            if (buttonPopup == DialogResult.Yes)
                            {
                                // Resetting every row to 'N' makes the next pass of the loop
                                // resend the whole table.
                                lib.ExecuteQuery(string.Format("Update {0} set Generated='N'", rTableName), CommandType.Text);
                            }
                            else { break; }
                        }
                    }
                }
                else
                {
                    OnUiThread(() => MessageBox.Show("Table " + rTableName + " does not exists.", "DorreTra", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                }
            }
            catch (SqlException ex)
            {
                lib.CreateErroLog(ex.ToString(), "ErrLogUpData.txt");
                OnUiThread(() => MessageBox.Show(this, ex.ToString(), "DorreTra", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex);
                OnUiThread(() => MessageBox.Show(this, ex.ToString(), "DorreTra", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            }
            finally
            {
                // Runs on every path: the working table is dropped and the buttons re-enabled on
                // the form's thread.
                lib.DropTable(mTableName);
                mCIMDataTable.Dispose();
                SyncSettings.mStrResponse = "";
                OnUiThread(EnableBtn);
            }
        }

        //A background thread for data generating process
        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Runs on the worker thread; the form's controls are changed only through OnUiThread,
            // first to block another start while work runs.
            OnUiThread(() =>
            {
                this.Cursor = Cursors.WaitCursor;
                lblMsg.Text = "";
                btnGenTbl.Enabled = false;
                btnSyncData.Enabled = false;
            });

            // mEvent is compared in lower case, and any other value only re-enables the buttons.
            if (mEvent.ToLower() == "gen")
            {
                OnUiThread(() => lblMsg.Visible = true);
                GenerateData(); //generatting the data for the CIM report
            }
            else if (mEvent.ToLower() == "sync")
            {
                OnUiThread(() => lblMsg.Visible = true);
                SyncData();//sending gennerated data to the sync service
            }
            else
            {
                OnUiThread(EnableBtn);
            }
            // Restores the buttons and cursor once the chosen method has returned, whichever path
            // it took.
            OnUiThread(() =>
            {
                lblMsg.Text = "";
                btnGenTbl.Enabled = true;
                btnSyncData.Enabled = true;
                this.Cursor = Cursors.Default;
            });
        }

        /// <summary>
        /// Raised on the form's thread, so the progress bar can be changed directly here.
        /// </summary>
        private void backgroundWorker1_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage > 0)
            {
                progressBar1.Visible = true;
            }
            // The bar keeps its default range of 0 to 100, so larger values, such as the row count
            // SyncData reports first, are shown as 1 instead of being assigned.
            if (e.ProgressPercentage > 100)
                progressBar1.Value = 1;
            else
                progressBar1.Value = e.ProgressPercentage;
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Hides the progress bar and status label once DoWork has finished.
            progressBar1.Visible = false;
            lblMsg.Visible = false;
            lblMsg.Text = "";
        }


        private void btnExit_Click(object sender, EventArgs e)
        {
            // btnExit is also the form's CancelButton, so Escape reaches this check too.
            if (backgroundWorker1.IsBusy)
            {
                DialogResult buttonPopup = MessageBox.Show("Background process is running..\nDo you want to close?", "DorreTra", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
                if (buttonPopup == DialogResult.Yes)
                {
                    // CancelAsync only sets the worker's cancellation request before the form is
                    // closed.
                    backgroundWorker1.CancelAsync();
                    this.Close();
                }
            }
            else
                this.Close();
        }

        // Selecting month value
        private void cmbMonth_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Works because the month list is bound in calendar order, so index 0 is month 1.
            mMonth = cmbMonth.SelectedIndex + 1;
        }

        // Selecting year value
        private void cmbYear_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The item text is the four-digit year added by BindYear.
            mYear = Convert.ToInt32(cmbYear.SelectedItem.ToString());
        }

        /// <summary>
        /// Wired to FormClosing in the designer; it does nothing, so closing is never held back
        /// here.
        /// </summary>
        private void SolviLix_FormClosing(object sender, FormClosingEventArgs e)
        {
        }
    }
}
