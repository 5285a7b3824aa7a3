/*
 * Runs as a Windows service that polls remote reservation endpoints for each configured hotel and
 * forwards every non-empty reply to the URL held in objDb.PostURL. OnStart sets up the event log
 * and two timers. On each tick of timer1, OnElapsedTime checks the server settings through
 * clsDbUtil and reads active rows from the master table YYINTM0100. For each row it points objDb
 * at that hotel's own database, reads credential rows and a request URL, builds a request and
 * sends it with wHttpPost. Rows with CM_ID 'STH' or 'STMX' get a plain OTA_FetchBookingsRQ
 * document about once per 60 seconds; rows with CM_ID 'STM' get SOAP OTA_ReadRQ requests about
 * once per 180 seconds. Both passes share objDb, crSql, dtTimeSpan and timer1, and timer1 is
 * switched off while a pass runs.
 */
using System;
using System.Collections;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using System.Xml;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using System.Threading;
using System.Diagnostics;
using System.Configuration;

namespace RennoLio
{
    /// <summary>
    /// A single instance holds all polling state in fields, so the methods below talk to each other
    /// through those fields rather than through return values.
    /// </summary>
    public class Service1 : ServiceBase
    {
        static TimeSpan waitTime = new TimeSpan(0, 0, 20);
        static int intCon = 1;
        /// <summary>
        /// Set on each tick from the first letter of the culture's short date pattern: true for D,
        /// false for M, and left unchanged for any other letter.
        /// </summary>
        static bool IsDBool = false;

        #region "Declarations"
        /// <summary>
        /// Holds the HTTP status of the last wHttpPost call as decimal text, for example "200", or
        /// "999" when no HTTP response came back.
        /// </summary>
        private string wHttpRespCode { get; set; }
        private string wHttpRespMessage { get; set; }
        /// <summary>
        /// Shared buffer for SQL text. Every query builder writes to it, including xmlBuildFetch
        /// and crSelectPostURL, so a statement must be run before any other method that builds SQL
        /// is called.
        /// </summary>
        string crSql = string.Empty;
        /// <summary>
        /// Polling timer with a 10 s interval. System.Timers.Timer raises Elapsed on pool threads,
        /// so the handler switches Enabled off during its work to keep ticks from stacking up.
        /// </summary>
        System.Timers.Timer timer1 = new System.Timers.Timer();
        System.Timers.Timer timer2 = new System.Timers.Timer();
        /// <summary>
        /// One clsDbUtil serves the master database and every hotel database. Its wsConString is
        /// reassigned for each master row, so whatever database it points at depends on where the
        /// tick loop has reached.
        /// </summary>
        clsDbUtil objDb = new clsDbUtil();
        private bool mailAuth = false;
        private string MailErrMessage = "";
        private string SMTPIP = "";
        private string strSeparateDomain = "";
        private int SMTPPort = 0;
        private string AuthUserID = "";
        private int SSLInd = 0;
        private string AuthPwd = "";
        private int authenInd = 0;
        private string FromEmailID = "";
        private string IsCancelAvl = "";
        private string ToEmailID = "";
        private string CC1 = "";
        private string BCC = "";
        /// <summary>
        /// Seconds since local midnight: the current tick (systmr) and the end of the last
        /// 60-second pass (Xsystmr). The Stm fields below play the same roles for the 180-second
        /// pass.
        /// </summary>
        double systmr = 0;
        double Xsystmr = 0;
        double RmRtsystmr = 0;
        double systmrStm = 0;
        double XsystmrStm = 0;
        double RmRtsystmrStm = 0;
        /// <summary>
        /// Set on the first tick and never cleared, so the block guarded by it runs on every tick.
        /// </summary>
        bool bStart;
        bool Rstart;
        bool bStop;
        /// <summary>
        /// True while a full tick pass is under way; cleared at the end of the pass.
        /// </summary>
        bool synStatus;
        bool RmTyPosting = false;
        bool RtTyPosting = false;
        /// <summary>
        /// Guards the first pass. It is set before the master query runs and cleared after the
        /// pass, even when the pass failed.
        /// </summary>
        bool ResPosting = false;
        bool PenResPosting = false;
        string strRequest = string.Empty;
        string strResponse = string.Empty;
        string strEchoTkn = string.Empty;
        int ResSts = 0;
        string crUser = string.Empty;
        string CRSNo = string.Empty;
        string ResUniqueId = string.Empty;
        ArrayList arrProp = new ArrayList();
        XmlDocument xmlResponse = new XmlDocument();
        XmlNode ndEcho = null;
        int ResponseSts = 0;
        string ResEchoTkn = string.Empty;
        string ResResponse = string.Empty;
        /// <summary>
        /// Folder where each hotel's outgoing fetch request is saved as
        /// fetchbooking_&lt;HotelCode&gt;.xml.
        /// </summary>
        string DirPth = AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles";
        string DirResPth = AppDomain.CurrentDomain.BaseDirectory + "XmlFiles\\ReservationXml";

        string gstNm = "";
        string DranoviaCRSNo = "";
        string bookingNo = "";
        string rmType = "";
        string rtType = "";
        string chkIn = "";
        string chkOut = "";
        string HotelName = "";
        string rtPlanCode = "";
        string lcResSts = "";
        string resMode = "";
        string isTls = "";
        string OTAVocNo = "";
        /// <summary>
        /// Database server time read just before the STM requests. xmlBuildFetch_STMDR formats it
        /// into the TimeStamp attribute, so it must be assigned before fnGetXml is called.
        /// </summary>
        DateTime dtTimeSpan = default(DateTime);
        System.Diagnostics.EventLog eventLog1;
        private System.ComponentModel.IContainer components = null;

        #endregion


        public Service1()
        {
        
            // Creates eventLog1. This must happen before the Source and Log properties are set
            // below, or those lines would dereference null.
            InitializeComponent();
                       

            // Creating an event source needs administrative rights. The source is bound to
            // RennoLioLog, which must exist before the Source and Log settings below are
            // used.
            if (!System.Diagnostics.EventLog.SourceExists("RennoLio"))
                System.Diagnostics.EventLog.CreateEventSource("RennoLio", "RennoLioLog");
            eventLog1.Source = "RennoLio";
            eventLog1.Log = "RennoLioLog";
        }

        /// <summary>
        /// The timers are enabled before chkServerSetting runs. A failed settings check is only
        /// logged, and polling still starts 10 s later.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Clears the whole RennoLioLog on every start, so entries from earlier runs
            // are lost.
            eventLog1.Clear();
            // Handlers are attached here rather than in the constructor, so they are attached
            // again each time the service starts within one process.
            timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.OnElapsedTime);
            timer2.Elapsed += new System.Timers.ElapsedEventHandler(timer2_Elapsed);
            eventLog1.WriteEntry("Service Started");
            timer1.Interval = 10000;
            timer1.Enabled = true;
            // 180 × 60000 ms = 10,800,000 ms, which is three hours.
            timer2.Interval = 180 * 60000;
            timer2.Enabled = true;
            chkServerSetting();
        }

        protected override void OnStop()
        {
        }

        /// <summary>
        /// Only reports whether objDb.FnGetServerName succeeds. The result is not stored, and each
        /// tick calls FnGetServerName again on its own.
        /// </summary>
        void chkServerSetting()
        {
            try
            {
                if (objDb.FnGetServerName() == false)
                {
                    eventLog1.WriteEntry("Server Setting Problem");
                    return;
                }

                eventLog1.WriteEntry("Basic Requirement Process is finished");
            }

            catch (Exception ex)
            {
                eventLog1.WriteEntry(ex.Message);
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted T-SQL literal; for
        /// example O'Hara becomes O''Hara. Null stays null, and concatenating null into the query
        /// string adds nothing.
        /// </summary>
        private static string SqlEsc(string crValue)
        {
            return crValue == null ? null : crValue.Replace("'", "''");
        }

        /// <summary>
        /// Each tick runs two independent passes, each gated by its own elapsed-seconds check. The
        /// passes only run when FnGetServerName returns true and synStatus is false. Every exit
        /// path switches timer1 back on.
        /// </summary>
        void OnElapsedTime(object sender, ElapsedEventArgs e)
        {

            string compId = "";
            string crGDSCode = "WS";
            string gdsCode = "";
            string dtForm;
            int resFetchGap;
            DataTable dtbl;
            int i;
            DataTable custTbl;
            int j;
            XmlDocument xmlPost;
            try
            {

                dtForm = System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
                if (dtForm.Substring(0, 1).ToUpper() == "M")
                    IsDBool = false;
                else if (dtForm.Substring(0, 1).ToUpper() == "D")
                    IsDBool = true;

                if (bStart == false)
                {
                    bStart = true;
                    synStatus = false;
                }

                // Stops further ticks while this one works. Without this, a slow pass could
                // overlap the next tick, and both would share objDb and crSql.
                timer1.Enabled = false;

                if (bStart == true)
                {
                    // synStatus is set once the settings are read and cleared at the end of a full
                    // pass. A tick that finds it true does nothing except re-enable the timer.
                    if (synStatus == false)
                    {

                        // When the settings check fails, neither pass runs and the handler falls
                        // through to re-enable the timer.
                        if (objDb.FnGetServerName())
                        {
                            synStatus = true;
                            // Sets the allowed protocols and certificate check process-wide.
                            // wHttpPost sets the same values again before each request.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                            // The callback accepts a server certificate only when validation
                            // reported no SslPolicyErrors.
                            ServicePointManager.ServerCertificateValidationCallback = (sender1, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

                            #region "Res Fetching"
                            resFetchGap = 60;

                            systmr = getTimer();

                            // getTimer restarts from 0 at midnight. For example, a last stamp of
                            // 86390 (23:59:50) and a tick at 30 give a difference of 30 − 86390 ≤
                            // 0, so the stamp is reset to 0. The pass then runs once systmr
                            // exceeds 60, i.e. after 00:01:00.
                            if (systmr - Xsystmr <=0)
                                Xsystmr = 0;

                            // Example: a last stamp of 3600 and a tick at 3665 give 65 > 60, so
                            // the fetch runs. A tick at 3640 gives 40, so the fetch is skipped
                            // until a later tick.
                            if (systmr - Xsystmr > resFetchGap)
                            {

                                if (ResPosting == false)
                                {

                                    try
                                    {
                                        eventLog1.WriteEntry("Sync Started");
                                        ResPosting = true;
                                        string strGDSGBLURL = string.Empty;
                                        string HotelCode = "";
                                        // crGDSCode is the constant "WS", so this selects the
                                        // active 'STH' and 'STMX' rows in the master table that
                                        // have no PUSH_METHOD_IND. It runs on whatever connection
                                        // objDb currently holds.
                                        crSql = "SELECT * FROM YYINTM0100 WHERE COMPANY_ID='" + crGDSCode + "' AND CM_ID IN ('STH','STMX') AND A_IND=1 AND PUSH_METHOD_IND IS NULL";

                                        objDb.wsOpenConnection();
                                        dtbl = objDb.wsGetRows(crSql);
                                        objDb.wsCloseConnection();

                                        if (dtbl.Rows.Count > 0)
                                        {
                                            eventLog1.WriteEntry("Reservation Sync Started (Dranovia/DranoviaMax)");
                                            for (i = 0; i < dtbl.Rows.Count; i++)
                                            {
                                                // Builds the hotel database's connection string from
                                                // the row's SR_N, DB_N, US_ID and US_PS columns,
                                                // with pooling enabled and a 900-second connection
                                                // timeout.
                                                string crConnectionString = "Server=" + dtbl.Rows[i]["SR_N"].ToString().Trim() + ";Database=" + dtbl.Rows[i]["DB_N"].ToString().Trim() + ";UID =" + dtbl.Rows[i]["US_ID"].ToString().Trim() +
                                                "; Pwd=" + dtbl.Rows[i]["US_PS"].ToString().Trim() + ";Max pool size=100;Pooling=yes;Connection Timeout=900;";

                                                // From here on, wsOpenConnection and the queries of
                                                // this row go to the hotel database, not the master
                                                // one.
                                                objDb.wsConString = crConnectionString;
                                                gdsCode = dtbl.Rows[i]["CM_ID"].ToString().Trim();
                                                HotelCode = dtbl.Rows[i]["INT_HOTEL_ID"].ToString().Trim();
                                                compId = dtbl.Rows[i]["WIN_PROP_ID"].ToString().Trim();
                                                // The connection stays open for all credential rows
                                                // of this hotel and is closed at the end of the
                                                // row's loop.
                                                objDb.wsOpenConnection();

                                                crSql = "SELECT COMPANY_ID,INT_HOTEL_ID,G_USR,G_PWD,A_ID,CM_ID FROM YYINTM0105 " +
                                                "WHERE COMPANY_ID='" + SqlEsc(compId) + "' AND INT_HOTEL_ID='" + SqlEsc(HotelCode) + "' AND CM_ID ='" + SqlEsc(gdsCode) + "' AND OFF_STATUS IS NULL AND RES_IND = 1";

                                                // Only credential rows that are not switched off
                                                // (OFF_STATUS IS NULL) and have RES_IND = 1 are
                                                // fetched. With none, the hotel is skipped.
                                                custTbl = objDb.wsGetRows(crSql);
                                                if (custTbl.Rows.Count > 0)
                                                {
                                                    for (j = 0; j < custTbl.Rows.Count; j++)
                                                    {
                                                        eventLog1.WriteEntry("Reservation Fetch Start HotelCode:-" + HotelCode);
                                                        // Reads the request URL whose I_METH is 'RS'. If no
                                                        // row matches, the value returned by wsGetVal is
                                                        // posted to as is.
                                                        crSql = "SELECT I_URL FROM YYINTM0102 WHERE COMPANY_ID='" + SqlEsc(compId) + "' AND INT_HOTEL_ID ='" +
                                                                      SqlEsc(HotelCode) + "' AND CM_ID='" + SqlEsc(gdsCode) + "' AND A_IND=1 AND I_METH='RS'";

                                                        strGDSGBLURL = objDb.wsGetVal(crSql);
                                                        // Passing objDb lets xmlBuildFetch query the same
                                                        // open hotel connection for the last booking
                                                        // reference.
                                                        xmlPost = xmlBuildFetch(compId, custTbl.Rows[j]["G_USR"].ToString().Trim(), custTbl.Rows[j]["G_PWD"].ToString().Trim(),
                                                                      custTbl.Rows[j]["A_ID"].ToString().Trim(), gdsCode.Trim(), objDb, HotelCode);

                                                        // The saved copy is overwritten on every pass for
                                                        // the same hotel. Any error writing it is swallowed
                                                        // so the post still goes out.
                                                        try
                                                        {
                                                            if (!System.IO.Directory.Exists(DirPth))
                                                                System.IO.Directory.CreateDirectory(DirPth);

                                                            xmlPost.Save(AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\fetchbooking_" + HotelCode.Trim() + ".xml");
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                        }


                                                        // Posting XML - Start
                                                        eventLog1.WriteEntry("Post URL:-" + strGDSGBLURL);
                                                        // Works on a clone so that masking the password for
                                                        // the event log leaves the document that is actually
                                                        // posted untouched.
                                                        XmlDocument xmlLog = (XmlDocument)xmlPost.Clone();
                                                        XmlNode ndLogPwd = xmlLog.SelectSingleNode("//Password");
                                                        if (ndLogPwd != null)
                                                            ndLogPwd.InnerText = "****";
                                                        eventLog1.WriteEntry("Post XML:-" + xmlLog.OuterXml.Trim());

                                                        crSql = "SELECT CONVERT(VARCHAR,GETDATE(),112) +'.'+ REPLACE(CONVERT(VARCHAR,GETDATE(),108),':','.')";
                                                        string ResTMspRS = objDb.wsGetVal(crSql);

                                                        string retXmlRet = "";
                                                        try
                                                        {
                                                            // If wHttpPost throws, retXmlRet keeps its empty
                                                            // value and the forward step below is skipped.
                                                            retXmlRet = wHttpPost(strGDSGBLURL, xmlPost.OuterXml.Trim());

                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            timer1.Enabled = true;
                                                            eventLog1.WriteEntry("Error New:-" + ex.ToString());
                                                        }
                                                        eventLog1.WriteEntry("sData1 NEW :-" + retXmlRet);
                                                        // wHttpPost returns "" for any non-200 status or web
                                                        // error, so only a real reply body is forwarded.
                                                        if (retXmlRet.Trim() != "")
                                                        {
                                                            try
                                                            {
                                                                // Forwards the fetched reply body unchanged to
                                                                // objDb.PostURL.
                                                                retXmlRet = wHttpPost(objDb.PostURL, retXmlRet);
                                                                eventLog1.WriteEntry("Reservation Fetch End HotelCode:-" + HotelCode);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                timer1.Enabled = true;
                                                                eventLog1.WriteEntry("Error New:-" + ex.ToString());
                                                            }
                                                        }
                                                        else
                                                        {
                                                            eventLog1.WriteEntry("Fetch Data empty NEW :-" + HotelCode);
                                                        }

                                                    }

                                                }
                                                // Closes this hotel's connection before the next
                                                // master row repoints wsConString.
                                                objDb.wsCloseConnection();
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any failure in the pass ends the remaining hotels for
                                        // this tick. The flag is still cleared and the stamp still
                                        // updated below.
                                        timer1.Enabled = true;
                                        eventLog1.WriteEntry("Reservation Fetch:" + ex.Message);
                                    }

                                    ResPosting = false;

                                }

                                // The stamp is taken after the pass ends, so the 60-second gap
                                // counts from the end of the previous fetch, not from its start.
                                Xsystmr = getTimer();

                            }

                            timer1.Enabled = true;

                            #endregion
                            #region "SiteMinder Res Fetching"

                            timer1.Enabled = false;
                            // Gap in seconds for the 'STM' pass. It follows the same midnight
                            // reset rule as the first pass.
                            int stmFetchGap = 180;

                            systmrStm = getTimer();

                            if (systmrStm - XsystmrStm<=0)
                                XsystmrStm = 0;

                            if (systmrStm - XsystmrStm > stmFetchGap)
                            {

                                try
                                {
                                    // Calls FnGetServerName again before the master query of this
                                    // pass. Its result is not checked.
                                    objDb.FnGetServerName();

                                    eventLog1.WriteEntry("Sync Started");
                                    string strGDSGBLURL = string.Empty;
                                    string HotelCode = "";
                                    // Selects active 'STM' rows. Unlike the first pass, there is
                                    // no PUSH_METHOD_IND filter.
                                    crSql = "SELECT * FROM YYINTM0100 WHERE COMPANY_ID='" + crGDSCode + "' AND CM_ID IN ('STM') AND A_IND=1";

                                    objDb.wsOpenConnection();
                                    dtbl = objDb.wsGetRows(crSql);
                                    objDb.wsCloseConnection();

                                    string strFetXmlType = "3";
                                    string crMethod = "";
                                    string ResTMspRS = "";
                                    if (dtbl.Rows.Count > 0)
                                    {
                                        eventLog1.WriteEntry("Reservation Sync Started (SiteMinder)");
                                        for (i = 0; i < dtbl.Rows.Count; i++)
                                        {
                                            // Built the same way as in the first pass, from SR_N,
                                            // DB_N, US_ID and US_PS.
                                            string crConnectionString = "Server=" + dtbl.Rows[i]["SR_N"].ToString().Trim() + ";Database=" + dtbl.Rows[i]["DB_N"].ToString().Trim() + ";UID =" + dtbl.Rows[i]["US_ID"].ToString().Trim() +
                                            "; Pwd=" + dtbl.Rows[i]["US_PS"].ToString().Trim() + ";Max pool size=100;Pooling=yes;Connection Timeout=900;";

                                            objDb.wsConString = crConnectionString;
                                            gdsCode = dtbl.Rows[i]["CM_ID"].ToString().Trim();
                                            HotelCode = dtbl.Rows[i]["INT_HOTEL_ID"].ToString().Trim();
                                            compId = dtbl.Rows[i]["WIN_PROP_ID"].ToString().Trim();
                                            objDb.wsOpenConnection();

                                            crSql = "SELECT COMPANY_ID,INT_HOTEL_ID,G_USR,G_PWD,A_ID,CM_ID FROM YYINTM0105 " +
                                            "WHERE COMPANY_ID='" + SqlEsc(compId) + "' AND INT_HOTEL_ID='" + SqlEsc(HotelCode) + "' AND CM_ID ='" + SqlEsc(gdsCode) + "' AND OFF_STATUS IS NULL AND RES_IND = 1";

                                            custTbl = objDb.wsGetRows(crSql);

                                            //Mode 3 = Undelivered- ALL Book, Modify & Cancel
                                            //Mode 2 = Undelivered- Modify
                                            //Mode 1 = Undelivered- Cancel
                                            //Mode - = Undelivered- Book


                                            if (custTbl.Rows.Count > 0)
                                            {
                                                for (j = 0; j < custTbl.Rows.Count; j++)
                                                {
                                                    // The mode loop below leaves strFetXmlType at "1"
                                                    // after its last call. Without this reset, the next
                                                    // credential row would enter the two-call branch for
                                                    // "1" instead of the three-call branch.
                                                    strFetXmlType = "3";
                                                    eventLog1.WriteEntry("Reservation Fetch Start HotelCode:-" + HotelCode);
                                                    crSql = "SELECT I_URL FROM YYINTM0102 WHERE COMPANY_ID='" + SqlEsc(compId) + "' AND INT_HOTEL_ID ='" +
                                                                  SqlEsc(HotelCode) + "' AND CM_ID='" + SqlEsc(gdsCode) + "' AND A_IND=1 AND I_METH='RS'";

                                                    strGDSGBLURL = objDb.wsGetVal(crSql);
                                                    xmlPost = xmlBuildFetch(compId, custTbl.Rows[j]["G_USR"].ToString().Trim(), custTbl.Rows[j]["G_PWD"].ToString().Trim(),
                                                                  custTbl.Rows[j]["A_ID"].ToString().Trim(), gdsCode.Trim(), objDb, HotelCode);


                                                    // Server time in yyyymmdd.hh.mm.ss form, taken from
                                                    // CONVERT styles 112 and 108 with colons turned into
                                                    // dots.
                                                    crSql = "SELECT CONVERT(VARCHAR,GETDATE(),112) +'.'+ REPLACE(CONVERT(VARCHAR,GETDATE(),108),':','.')";
                                                    ResTMspRS = objDb.wsGetVal(crSql);

                                                    // Removing the dots leaves 14 digits, and the
                                                    // current millisecond is appended unpadded;
                                                    // millisecond 7 adds one digit, 347 adds three. The
                                                    // same token is sent in every call made for this
                                                    // credential row.
                                                    string ResEchoTknRS = ResTMspRS.Replace(".", "") + DateTime.Now.Millisecond.ToString();
                                                    // Style 111 gives yyyy/mm/dd and style 108 gives
                                                    // hh:mi:ss, joined by a dot. The result is parsed
                                                    // with the current culture into dtTimeSpan for the
                                                    // request TimeStamp.
                                                    crSql = "SELECT CONVERT(VARCHAR,GETDATE(),111) +'.'+ CONVERT(VARCHAR,GETDATE(),108)";
                                                    string crSpanTime = objDb.wsGetVal(crSql);

                                                    dtTimeSpan = Convert.ToDateTime(crSpanTime);


                                                    if (strFetXmlType == "")
                                                    {
                                                        crMethod = "Book";
                                                        fnGetXml(custTbl.Rows[j]["G_USR"].ToString().Trim(), custTbl.Rows[j]["G_PWD"].ToString().Trim(), compId.Trim(), custTbl.Rows[j]["A_ID"].ToString().Trim(),
                                                                 strFetXmlType, crMethod, strGDSGBLURL, ResEchoTknRS, gdsCode);
                                                    }
                                                    else if (strFetXmlType == "1")
                                                    {
                                                        // Two calls for this mode: first Book (type ""),
                                                        // then Cancel (type "1").
                                                        for (int x = 0; x < 2; x++)
                                                        {
                                                            if (x == 0)
                                                            {
                                                                strFetXmlType = "";
                                                                crMethod = "Book";

                                                            }
                                                            else if (x == 1)
                                                            {
                                                                strFetXmlType = "1";
                                                                crMethod = "Cancel";
                                                            }

                                                            fnGetXml(custTbl.Rows[j]["G_USR"].ToString().Trim(), custTbl.Rows[j]["G_PWD"].ToString().Trim(), compId.Trim(), custTbl.Rows[j]["A_ID"].ToString().Trim(),
                                                                     strFetXmlType, crMethod, strGDSGBLURL, ResEchoTknRS, gdsCode);
                                                        }
                                                    }
                                                    else if (strFetXmlType == "2")
                                                    {
                                                        // Two calls for this mode: first Book (type ""),
                                                        // then Modify (type "2").
                                                        for (int x = 0; x < 2; x++)
                                                        {
                                                            if (x == 0)
                                                            {
                                                                strFetXmlType = "";
                                                                crMethod = "Book";
                                                            }
                                                            else if (x == 1)
                                                            {
                                                                strFetXmlType = "2";
                                                                crMethod = "Modify";
                                                            }

                                                            fnGetXml(custTbl.Rows[j]["G_USR"].ToString().Trim(), custTbl.Rows[j]["G_PWD"].ToString().Trim(), compId.Trim(), custTbl.Rows[j]["A_ID"].ToString().Trim(),
                                                                     strFetXmlType, crMethod, strGDSGBLURL, ResEchoTknRS, gdsCode);
                                                        }

                                                    }

                                                    else if (strFetXmlType == "3")
                                                    {
                                                        // Three separate requests in the order Book (""),
                                                        // Modify ("2"), Cancel ("1"). Each one posts and
                                                        // forwards on its own through fnGetXml.
                                                        for (int x = 0; x < 3; x++)
                                                        {
                                                            if (x == 0)
                                                            {
                                                                strFetXmlType = "";
                                                                crMethod = "Book";
                                                            }
                                                            else if (x == 1)
                                                            {
                                                                strFetXmlType = "2";
                                                                crMethod = "Modify";
                                                            }
                                                            else if (x == 2)
                                                            {
                                                                strFetXmlType = "1";
                                                                crMethod = "Cancel";
                                                            }

                                                            fnGetXml(custTbl.Rows[j]["G_USR"].ToString().Trim(), custTbl.Rows[j]["G_PWD"].ToString().Trim(), compId.Trim(), custTbl.Rows[j]["A_ID"].ToString().Trim(),
                                                                     strFetXmlType, crMethod, strGDSGBLURL, ResEchoTknRS, gdsCode);

                                                        }
                                                    }

                                                }

                                            }
                                            // Closes the hotel connection before the next master
                                            // row changes wsConString.
                                            objDb.wsCloseConnection();
                                        }


                                    }
                                }
                                catch (Exception ex)
                                {
                                    timer1.Enabled = true;
                                    eventLog1.WriteEntry("Reservation Fetch:" + ex.Message);

                                }
                                // Stamped after the pass, so the 180-second gap runs from the end
                                // of the previous STM fetch.
                                XsystmrStm = getTimer();

                            }

                            timer1.Enabled = true;
                            #endregion


                            // Clearing this lets the next tick read the settings and run the
                            // passes again.
                            synStatus = false;
                            objDb.wsCloseConnection();

                        }
                    }
                }

                timer1.Enabled = true;
            }
            catch (Exception ex)
            {
                timer1.Enabled = true;
                eventLog1.WriteEntry(ex.Message);
            }
        }


        private void timer2_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Returns the seconds elapsed since local midnight, with the fraction; for example,
        /// 01:30:15.5 gives 5415.5. The value falls back to near 0 each midnight, which is why the
        /// callers reset their stored stamps.
        /// </summary>
        private double getTimer()
        {
            DateTime crMyDateTime = DateTime.Now.ToLocalTime();
            DateTime crTodayDate = DateTime.Today.ToLocalTime();
            TimeSpan ts = crMyDateTime - crTodayDate;

            return ts.TotalSeconds;
        }
        private string fnGetConnectionString()
        {
            string crConn = "";
            return crConn;
        }

        /// <summary>
        /// Looks up the active URL of a hotel for the given I_METH. It opens its own connection
        /// from crConString, closes it afterwards, and overwrites crSql.
        /// </summary>
        public string crSelectPostURL(string crCompId, string crGDSCode, string HotelCode, string crResMethod, string crConString)
        {
            crSql = "SELECT I_URL FROM YYINTM0102 WHERE COMPANY_ID='" + SqlEsc(crCompId) + "' AND INT_HOTEL_ID ='" +
                          SqlEsc(HotelCode) + "' AND CM_ID='" + SqlEsc(crGDSCode) + "' AND A_IND=1 AND I_METH='" + SqlEsc(crResMethod) + "'";

            objDb.wsOpenConnection(crConString);
            string crPostURL = objDb.wsGetVal(crSql);
            objDb.wsCloseConnection();

            return crPostURL;
        }
        /// <summary>
        /// Builds the OTA_FetchBookingsRQ document with Username, Password and a Location element.
        /// Under Location goes LastBookingReceived carrying the newest stored WEBREF_1, or
        /// FetchLastBooking when none is stored. The caller must already have objDb open on the
        /// hotel database. On an exception, the error is logged and the partly built document is
        /// returned.
        /// </summary>
        public XmlDocument xmlBuildFetch(string crCompanyID, string fUsr, string fPwd, string fAid, string strGdsCode, clsDbUtil objDb, string strHotelCode)
        {

            XmlDocument doc = new XmlDocument();

            string crUniqueId = string.Empty;
            try
            {
                // The subquery finds the latest C_DT among this hotel's non-empty WEBREF_1 rows
                // for the channel code. The outer query returns every row of the hotel with that
                // C_DT, and only the first one is used.
                crSql = " SELECT WEBREF_1 FROM YYINTT0100 WHERE COMPANY_ID='" + SqlEsc(crCompanyID) + "' AND INT_HOTEL_ID='" + SqlEsc(strHotelCode) + "' AND " +
                            " C_DT IN(  SELECT MAX(C_DT) FROM YYINTT0100 WHERE COMPANY_ID='" + SqlEsc(crCompanyID) + "' " +
                            " AND WEBREF_1 IS NOT NULL AND WEBREF_1 <> '' AND INT_HOTEL_ID='" + SqlEsc(strHotelCode) + "' AND CM_ID ='" + SqlEsc(strGdsCode) + "')";

                DataTable crYYINTT0100 = objDb.wsGetRows(crSql);


                // The document is still empty, so ChildNodes[0] is null and InsertBefore places
                // the declaration as the first node.
                XmlProcessingInstruction xmlProcessing = doc.CreateProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                doc.InsertBefore(xmlProcessing, doc.ChildNodes[0]);

                XmlElement ota_Reservation = doc.CreateElement("OTA_FetchBookingsRQ");
                doc.AppendChild(ota_Reservation);

                XmlElement Authentication = doc.CreateElement("Authentication");
                ota_Reservation.AppendChild(Authentication);

                XmlElement Credential = doc.CreateElement("Username");
                Credential.InnerText = fUsr.Trim();
                Authentication.AppendChild(Credential);

                // The element name Password matters: the tick handler finds it with //Password to
                // mask it before logging.
                Credential = doc.CreateElement("Password");
                Credential.InnerText = fPwd.Trim();
                Authentication.AppendChild(Credential);

                XmlElement Location = doc.CreateElement("Location");
                // A_ID from the credential row becomes LocationId and identifies the hotel to the
                // remote endpoint.
                Location.SetAttribute("LocationId", fAid.Trim());
                ota_Reservation.AppendChild(Location);


                XmlElement BookingsRequest = null;
                if (crYYINTT0100.Rows.Count > 0)
                {
                    crUniqueId = crYYINTT0100.Rows[0]["WEBREF_1"].ToString().Trim();
                    BookingsRequest = doc.CreateElement("LastBookingReceived");
                    BookingsRequest.SetAttribute("UniqueId", crUniqueId);
                    Location.AppendChild(BookingsRequest);

                }
                else
                {
                    BookingsRequest = doc.CreateElement("FetchLastBooking");
                    Location.AppendChild(BookingsRequest);

                }
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry("Reservation Fetch:" + ex.Message);
            }

            return doc;

        }



        /// <summary>
        /// Appends a message to LogFile/iHGDSSyncLogFile.txt under the service folder, creating the
        /// folder and file when they are missing. Any I/O error is swallowed.
        /// </summary>
        public void LogFileErr_2(string Logerrors)
        {
            string pathSplit = AppDomain.CurrentDomain.BaseDirectory + "/LogFile";
            string LogFilePath = AppDomain.CurrentDomain.BaseDirectory + "/LogFile/iHGDSSyncLogFile.txt";
            StreamWriter strLog;
            try
            {
                lock (pathSplit)
                {
                    if (!System.IO.Directory.Exists(pathSplit))
                    {
                        System.IO.Directory.CreateDirectory(pathSplit);
                    }

                    if (!(File.Exists(LogFilePath)))
                    {
                        using (strLog = File.CreateText(LogFilePath))
                        {
                            // A new file starts with a header of its own write time and path,
                            // followed by the message.
                            strLog.WriteLine(File.GetLastWriteTime(LogFilePath) + Environment.NewLine + LogFilePath + Environment.NewLine + Logerrors);
                        }
                    }
                    else
                    {
                        // The stamp written here is the file's last write time before this append,
                        // not the time of the current message.
                        File.AppendAllText(LogFilePath, "Date :" + File.GetLastWriteTime(LogFilePath) + Environment.NewLine + Logerrors);
                    }
                }
            }
            catch (Exception)
            {
            }


        }
        /// <summary>
        /// Builds the SOAP envelope as text. It carries a WS-Security UsernameToken with the
        /// password in plain text and an OTA_ReadRQ for one HotelCode. Username and password pass
        /// through SecurityElement.Escape, so characters such as &amp; and &lt; become entities.
        /// </summary>
        public string xmlBuildFetch_STMDR(string fUsr, string fPwd, string fAid, string strGdsCode, string FetXmlType, string crEchoTkn)
        {

            StringBuilder sbXMLReq = new StringBuilder();

            // Formats dtTimeSpan as, for example, 2-digit fields plus milliseconds and a local
            // offset such as +05:30. A default dtTimeSpan would produce year 0001.
            string TimeStamp = dtTimeSpan.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffzzz");

            try
            {

                sbXMLReq.Append("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">");
                sbXMLReq.Append("<soap:Header>");
                sbXMLReq.Append("<wsse:Security soap:mustUnderstand=\"1\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">");
                sbXMLReq.Append("<wsse:UsernameToken>");
                sbXMLReq.Append("<wsse:Username>" + System.Security.SecurityElement.Escape(fUsr) + "</wsse:Username>");
                sbXMLReq.Append("<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\">" + System.Security.SecurityElement.Escape(fPwd) + "</wsse:Password>");
                sbXMLReq.Append("</wsse:UsernameToken>");
                sbXMLReq.Append("</wsse:Security>");
                sbXMLReq.Append("</soap:Header>");
                sbXMLReq.Append("<soap:Body>");
                sbXMLReq.Append("<OTA_ReadRQ xmlns=\"http://www.opentravel.org/OTA/2003/05\" Version=\"1.0\" TimeStamp=\"" + TimeStamp + "\" EchoToken=\"" + crEchoTkn + "\">");
                sbXMLReq.Append("<POS>");
                sbXMLReq.Append("<Source>");
                sbXMLReq.Append("<RequestorID Type=\"22\" ID=\"VALDETO\"/>");
                sbXMLReq.Append("</Source>");
                sbXMLReq.Append("</POS>");
                sbXMLReq.Append("<ReadRequests>");
                sbXMLReq.Append("<HotelReadRequest HotelCode=\"" + fAid + "\">");

                // Type "" asks for undelivered bookings, "1" for cancellations, "2" for
                // modifications, and "3" for all undelivered messages. Any other value adds no
                // SelectionCriteria element.
                if (FetXmlType == "")
                    sbXMLReq.Append("<SelectionCriteria SelectionType=\"Undelivered\" ResStatus=\"Book\" />");
                else if (FetXmlType == "1")
                    sbXMLReq.Append("<SelectionCriteria SelectionType=\"Undelivered\" ResStatus=\"Cancel\" />");
                else if (FetXmlType == "2")
                    sbXMLReq.Append("<SelectionCriteria SelectionType=\"Undelivered\" ResStatus=\"Modify\" />");
                else if (FetXmlType == "3")
                    sbXMLReq.Append("<SelectionCriteria SelectionType=\"Undelivered\"/>");

                sbXMLReq.Append("</HotelReadRequest>");
                sbXMLReq.Append("</ReadRequests>");
                sbXMLReq.Append("</OTA_ReadRQ>");
                sbXMLReq.Append("</soap:Body>");
                sbXMLReq.Append("</soap:Envelope>");

            }
            catch (Exception ex)
            {
            }

            return sbXMLReq.ToString();
        }

        /// <summary>
        /// Sends one STM read request and forwards the reply to objDb.PostURL only when it mentions
        /// ReservationsList. A reply without that text is dropped without logging.
        /// </summary>
        private void fnGetXml(string User, string Psw, string CompID, string Aid, string fetXmlType, string _Mode, string _postUrl, string EchoToken, string GDSCode)
        {
            XmlDocument xmlPostFet = new XmlDocument();
            string retXmlRet = string.Empty;

            try
            {
                // Parsing the built string checks that it is well-formed XML. A parse failure ends
                // the call silently in the outer catch.
                xmlPostFet.LoadXml(xmlBuildFetch_STMDR(User, Psw, Aid, GDSCode, fetXmlType, EchoToken));

                try
                {
                    retXmlRet = wHttpPost(_postUrl, xmlPostFet.OuterXml.Trim());

                    if (retXmlRet != "")
                    {
                        if (retXmlRet.Contains("ReservationsList"))
                        {
                            retXmlRet = wHttpPost(objDb.PostURL, retXmlRet);
                            eventLog1.WriteEntry("Reservation Fetch End HotelCode:-" + Aid);
                        }
                    }

                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry("Error New:-" + ex.ToString());
                }



            }
            catch (Exception ex)
            {
            }
        }



        /// <summary>
        /// Posts wParam as UTF-8 text/xml and returns the response body on HTTP 200. It returns ""
        /// on any other status or web error, after recording the status in wHttpRespCode and
        /// wHttpRespMessage and logging it.
        /// </summary>
        private string wHttpPost(string wURL, string wParam)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = (sender1, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(wURL);
                // KeepAlive off means each post uses a fresh connection.
                req.KeepAlive = false;
                req.Method = "POST";
                req.ContentType = "text/xml; charset=utf-8";

                try
                {
                    byte[] sentData = Encoding.UTF8.GetBytes(wParam);
                    // The length is the UTF-8 byte count, not the character count; é, for example,
                    // counts as two bytes.
                    req.ContentLength = sentData.Length;
                    Stream sendStream = req.GetRequestStream();
                    sendStream.Write(sentData, 0, sentData.Length);
                    sendStream.Close();

                    //real WebResponse
                    HttpWebResponse res = (HttpWebResponse)req.GetResponse();

                    //prepare Response
                    if (res.StatusCode == HttpStatusCode.OK)
                    {
                        StreamReader sr = new StreamReader(res.GetResponseStream());
                        string Returnvalue = sr.ReadToEnd();
                        sr.Close();
                        // GetHashCode on the HttpStatusCode enum yields its numeric value, so OK
                        // is stored as "200".
                        wHttpRespCode = res.StatusCode.GetHashCode().ToString();
                        wHttpRespMessage = res.StatusCode.ToString();
                        res.Close();
                        return Returnvalue;
                    }
                    else
                    {
                        wHttpRespCode = res.StatusCode.GetHashCode().ToString();
                        wHttpRespMessage = res.StatusCode.ToString();
                        res.Close();
                        eventLog1.WriteEntry("Post Error 1:- Status Not Ok wHttpRespCode =" + wHttpRespCode + " wHttpRespMessage=" + wHttpRespMessage);
                        return "";

                    }
                }
                catch (WebException ex)
                {
                    eventLog1.WriteEntry("Post Error 2:-" + ex.Message + " URL:-" + wURL);
                    // GetBaseException returns the exception itself when there is no inner
                    // exception. So this branch covers a WebException with no inner cause, and the
                    // else branch covers one that wraps another error.
                    if (ex.GetBaseException().GetType().Name == "WebException")
                    {
                        // A response exists for HTTP error statuses such as 404 or 500. In that
                        // case its code is recorded and the response is closed to free the
                        // connection.
                        if (ex.Response != null)
                        {
                            wHttpRespCode = ((HttpWebResponse)ex.Response).StatusCode.GetHashCode().ToString();
                            wHttpRespMessage = ((HttpWebResponse)ex.Response).StatusCode.ToString();
                            eventLog1.WriteEntry("Post Error 3:- wHttpRespCode =" + wHttpRespCode + " wHttpRespMessage=" + wHttpRespMessage);
                            ex.Response.Close();

                        }
                        else
                        {
                            // With no response (for example a timeout or name lookup failure), the
                            // fixed code "999" is used. Quotes are stripped from the message.
                            wHttpRespCode = "999";
                            wHttpRespMessage = ex.Message.Replace("'", "");
                            eventLog1.WriteEntry("Post Error 4:- wHttpRespCode =" + wHttpRespCode + " wHttpRespMessage=" + wHttpRespMessage);
                        }

                        return "";
                    }
                    else
                    {

                        wHttpRespCode = "999";
                        wHttpRespMessage = ex.Message;
                        eventLog1.WriteEntry("Post Error 5:- wHttpRespCode =" + wHttpRespCode + " wHttpRespMessage=" + wHttpRespMessage);
                        return "";
                    }

                }

            }
            catch (WebException ex)
            {
                // Catches a WebException raised outside the inner block. Exceptions of other types
                // propagate to the callers, which wrap every call in their own try.
                wHttpRespCode = "999";
                wHttpRespMessage = ex.Message;
                eventLog1.WriteEntry("Post Error 6:- wHttpRespCode =" + wHttpRespCode + " wHttpRespMessage=" + wHttpRespMessage);
                return "";

            }
        }



        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates eventLog1 and sets the service name to Service1. The constructor depends on this
        /// running first.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // 
            // Service1
            // 
            this.ServiceName = "Service1";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();

        }

    }
}
