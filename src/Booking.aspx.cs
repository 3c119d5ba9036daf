/*
 * Receives a reservation message posted as raw XML, reads the hotel code from its
 * BasicPropertyInfo element, and passes control to fnCreateGDSData. That method looks up the hotel
 * in a main database and builds a per-hotel connection string from it. It loads mail settings,
 * archives the incoming XML to a monthly folder and to YYINTT0100, then branches on the CM_ID
 * value found for the hotel. Each branch runs the message through an interface object and inspects
 * the response XML for an Error element, whose ShortText picks the status sent to UpdateGDSData
 * and UpdateGDSLog and whether a failure mail goes out. Page fields such as guest name, room type,
 * dates and mail settings are filled during processing and read later by fnBuildFailureMail and
 * SendMail, so they must be set before those run.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using CDO;
using ChannelManagerLib;
using CommonFunction;
using wsInit;
using WinMail;
using System.Configuration;

namespace ChannelManagerPortal
{
    public partial class Booking : System.Web.UI.Page
    {

        /// <summary>
        /// Passed as crCompanyID to clsInterCHMGR in the second branch, in place of the CompID read
        /// from YYINTM0105.
        /// </summary>
        private string strCompID = "WS";
        /// <summary>
        /// Used only as the connection string of the GetInventorySTH object in the second branch;
        /// every other object receives objDb.wsConString instead.
        /// </summary>
        private string sCon = System.Configuration.ConfigurationManager.ConnectionStrings["ConStr"].ToString();
        /// <summary>
        /// Opened in the second branch when still closed, and closed in the finally block of
        /// fnCreateGDSData.
        /// </summary>
        private  SqlConnection sqlCon = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["ConStr"].ToString());
        /// <summary>
        /// Replaced by a new SqlCommand on objDb.wsCon for each YYINTT0100 insert, so no parameters
        /// carry over between inserts.
        /// </summary>
        private SqlCommand sqlCmd = new SqlCommand();
        /// <summary>
        /// Shared SQL text buffer, reassigned before every query in fnCreateGDSData.
        /// </summary>
        private string strSql = string.Empty;
        /// <summary>
        /// Loaded by fnResponseSts and then replaced by a fresh document before each response file
        /// is saved, so its content after a call depends on which method ran last.
        /// </summary>
        private XmlDocument xmlResponse = new XmlDocument();
        /// <summary>
        /// Root node of the last response parsed by fnResponseSts; it is only reassigned when that
        /// method gets non-empty XML, otherwise the earlier node stays.
        /// </summary>
        private XmlNode  ndEcho = null;
        clsDbUtil objDb = new clsDbUtil();
        /// <summary>
        /// Mail settings below are filled from the first FO_CONTROL row of the hotel's company;
        /// when no row exists they keep these empty or zero values.
        /// </summary>
        string SMTPIP = "";
        int SMTPPort = 0;
        string AuthUserID = "";
        /// <summary>
        /// Set from NW1_IND; a value of 1 turns on SSL in the CDO mail path.
        /// </summary>
        int  SSLInd = 0;
        string  AuthPwd = "";
        /// <summary>
        /// 1 when ML_AT holds a user name, else 0; it drives mailAuth.
        /// </summary>
        int authenInd = 0;
        string  FromEmailID = "";
        string ToEmailID = "";
        string CC1 = "";
        string BCC= "";
        bool mailAuth = false;
        /// <summary>
        /// Reservation details below are copied out of the request XML and placed in the failure
        /// mail body.
        /// </summary>
        String gstNm = "";
        string isTls = "";
        string chnlMgrCRSNo = "";
        string rmType = "";
        string rtType = "";
        string chkIn = "";
        string chkOut = "";
        string HotelName = "";
        string rtPlanCode = "";
        string lcResSts = "";
        /// <summary>
        /// Result of fnResponseSts: 1 for a Success element, 2 when Error nodes were found, 9 for a
        /// non-200 HTTP code; it stays 0 when none of these apply.
        /// </summary>
        private int ResponseSts = 0;
        /// <summary>
        /// Error text is appended here by fnResponseSts and is never cleared within a request.
        /// </summary>
        private String ResResponse = string.Empty;
        /// <summary>
        /// Static, so one value is shared by every instance of the page in the application domain,
        /// and each Page_Load overwrites it from the current culture.
        /// </summary>
        public static bool isDBool = false;
        /// <summary>
        /// Raw request body, read once in Page_Load and reused by both branches of fnCreateGDSData.
        /// </summary>
        private string sData = "";
        /// <summary>
        /// C when the first branch sees ResStatus Cancel, else the mode from crFindMode;
        /// fnBuildFailureMail uses it to pick the mail subject.
        /// </summary>
        private string resMode = "";
        private string OTAVocNo = "";
        /// <summary>
        /// Holds U1_IND for the hotel; the string 1 together with a cancel request stops processing
        /// with status 7.
        /// </summary>
        private string IsCancelAvl = "";
        /// <summary>
        /// Filled from the first UniqueID row in the first branch and printed as the reservation
        /// number in the failure mail.
        /// </summary>
        private string StaahCRSNo = "";

         /// <summary>
         /// Set from the first UniqueID in the second branch and passed as the unique id to
         /// UpdateGDSData; crFindResDetail clears and refills it from the response.
         /// </summary>
         string CRSNo = String.Empty;
        string ResUniqueId = String.Empty;
        /// <summary>
        /// Used only by the second branch of fnCreateGDSData, after its connection string is set
        /// there.
        /// </summary>
        clsGDSInterCHMGR objGds = new clsGDSInterCHMGR();

        /// <summary>
        /// Entry point for each request: reads the body, stores the hotel code and starts
        /// processing; an empty body gets only a welcome text.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
           // ServicePointManager is process-wide, so this protocol set applies to every outgoing
           // connection in the application, including the later HTTP post and SMTP send.
           ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Accepts a server certificate only when the platform reports no SslPolicyErrors for
            // it; this callback is also global to the process.
            ServicePointManager.ServerCertificateValidationCallback = (sender1, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
            // Only the first letter of the short date pattern is checked: a pattern like M/d/yyyy
            // gives false and dd/MM/yyyy gives true, while a year-first pattern leaves the static
            // value from an earlier request untouched.
            string pattern = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
            if (pattern.Substring(0, 1).ToUpper() == "M") isDBool = false;
            else if (pattern.Substring(0, 1).ToUpper() == "D") isDBool = true;


            // Reading below uses Request.InputStream directly, so the body is taken as XML
            // whatever the client sent as its content type.
            Page.Request.ContentType = "text/xml";
            StreamReader sRV = new StreamReader(Page.Request.InputStream);
            // The whole body is read into the shared sData field before any parsing.
            sData = sRV.ReadToEnd();
            string HotelCode = "";
            string dbPath = "";
            DataTable dt2 = new DataTable();

            // A body of only whitespace counts as empty and is answered with the welcome text.
            if (sData.Trim() != "")
            {
                XmlDocument xmlRequest1 = new XmlDocument();
                // With no resolver set, external resources that the document refers to are not
                // fetched while loading.
                xmlRequest1.XmlResolver = null;
                // Malformed XML throws here, outside any try block, so the request fails before
                // fnCreateGDSData is reached.
                xmlRequest1.LoadXml(sData);
                // The first six characters of yyyyMMdd are the year and month, so all messages of
                // one month share one RES_ folder.
                string Mon_Yr = System.DateTime.Now.ToString("yyyyMMdd").Substring(0, 6);
                dbPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr;
                // The folder is created on first use; the branches in fnCreateGDSData repeat this
                // check before writing.
                if (!Directory.Exists(dbPath))
                {
                    Directory.CreateDirectory(dbPath);
                }
                StringReader theReader1 = new StringReader(sData);
                DataSet theDataSet1 = new DataSet();
                // ReadXml infers tables from element names, which is why the code below can look
                // up tables like BasicPropertyInfo by name.
                theDataSet1.ReadXml(theReader1);
                try
                {
                    // When BasicPropertyInfo is missing the lookup yields null, the Rows access
                    // throws, the empty catch swallows it and HotelCode stays empty.
                    dt2 = theDataSet1.Tables["BasicPropertyInfo"];
                    if (dt2.Rows.Count > 0)
                    {
                        HotelCode = dt2.Rows[0]["HotelCode"].ToString().Trim();
                    }
                }
                catch (Exception)
                {
                }
                // Writes a marker into the shared log file before processing starts.
                LogFileErr(Environment.NewLine + "Step A:-");
                string strfile = "";

                strfile = crFindMode(theDataSet1.Tables[0].TableName, false);

                // All further work, including every write to the response, happens inside this
                // call.
                fnCreateGDSData(HotelCode);
            }
            else
            {
                Response.Write("Welcome to PriraDor Booking Portal . . .");
            }
        }



       

        /// <summary>
        /// Finds the hotel and its database, loads mail settings, computes GMT-based times, then
        /// runs one of two processing branches chosen by CM_ID. Every exception from this method is
        /// caught and logged at its end, and sqlCon is closed in every case.
        /// </summary>
        private void fnCreateGDSData(string strHotelCd)
        {
            string dbPath = "";
            string LOC_UID = "";

            Int32 intSNo = 0;

            string uniqueId = "";
            string createdatetime = "";
            string GDS_Data = string.Empty;
            string CompID = "";
            string Cmpy_ID = "";
            string strLogDt = "";
            string strPostData = "";
            string strURL = "";
            string curDtTme = "";
            string strConString = "";
            // Doubling each single quote lets the hotel code sit inside the quoted SQL literals
            // below; for example O'Hara becomes O''Hara, and null becomes an empty string.
            string strHotelCdSql = (strHotelCd ?? "").Replace("'", "''");

            try
            {
                GreenwichMeanTime Gmt = new GreenwichMeanTime();
                // A missing CompID app setting makes Trim throw a NullReferenceException, which
                // the outer catch logs.
                string CompID1 = System.Configuration.ConfigurationManager.AppSettings["CompID"].Trim();
                // Only rows with A_IND=1 count; when several match, only the first row is used
                // below.
                strSql = "SELECT SR_N,DB_N,US_ID,US_PS,CM_ID FROM YYINTM0100 WHERE COMPANY_ID='" + CompID1 + "' AND CM_HOTEL_ID='" + strHotelCdSql + "' AND A_IND=1";
                // The main connection is opened only for this lookup and closed right after it;
                // later queries go through wsOpenConnection.
                objDb.wsOpenConnectionMain();
                DataTable dt = objDb.wsGetRowsMain(strSql);
                objDb.wsCloseConnectionMain();
                if (dt.Rows.Count > 0)
                {
                    // The per-hotel connection string is built from the SR_N, DB_N, US_ID and
                    // US_PS columns, adding pooling, a 900 second connect timeout and MARS.
                    strConString = "Server=" + dt.Rows[0]["SR_N"].ToString().Trim() + ";" + "Database=" + dt.Rows[0]["DB_N"].ToString().Trim() + ";" +
                                "UID =" + dt.Rows[0]["US_ID"].ToString().Trim() + "; " + "Pwd=" + dt.Rows[0]["US_PS"].ToString().Trim() + ";Max pool size=100;Pooling=yes;Connection Timeout=900;MultipleActiveResultSets=true;";
                    // Stored on objDb and later read back as objDb.wsConString by the processing
                    // and inventory objects.
                    objDb.wsConString = strConString;
                    Cmpy_ID = dt.Rows[0]["CM_ID"].ToString().Trim();
                }
                else
                {
                    // An unknown or inactive hotel ends the request with this text; the finally
                    // block still runs.
                    Response.Write("Error:- Invalid Hotel Code!");
                    return;
                }
                // CompID is the company code inside the hotel's own database and is used in every
                // later query and update.
                strSql = "SELECT COMPANY_ID FROM YYINTM0105 WHERE A_ID='" + strHotelCdSql + "' AND CM_ID='" + Cmpy_ID + "' AND A_IND=1";
                objDb.wsOpenConnection();
                CompID = objDb.wsGetVal(strSql);
                // Mail settings for that company; without a row every mail field keeps its
                // default.
                string strSql2 = "SELECT SM_ID,SM_PR, ML_AT,ML_PS,DF_BC,DF_FR,NW1_IND FROM FO_CONTROL WHERE COMPANY_ID='" + CompID + "'";
                DataTable dt2 = objDb.wsGetRows(strSql2);
                if (dt2.Rows.Count > 0)
                {
                    SMTPIP = dt2.Rows[0]["SM_ID"].ToString().Trim();
                    // An empty SM_PR falls back to port 26; a non-numeric value or one above 32767
                    // makes Convert.ToInt16 throw, ending the request in the outer catch.
                    if (dt2.Rows[0]["SM_PR"].ToString().Trim().Length > 0)
                        SMTPPort = Convert.ToInt16(dt2.Rows[0]["SM_PR"]);
                    else
                        SMTPPort = 26;

                    AuthUserID = dt2.Rows[0]["ML_AT"].ToString().Trim();
                    AuthPwd = dt2.Rows[0]["ML_PS"].ToString().Trim();
                    authenInd = AuthUserID.Length > 0 ? 1 : 0;
                    FromEmailID = dt2.Rows[0]["DF_FR"].ToString().Trim();
                    // The DF_BC column supplies the recipient address for every failure mail.
                    ToEmailID = dt2.Rows[0]["DF_BC"].ToString().Trim();

                    // An empty NW1_IND leaves SSLInd at 0; a non-numeric value throws.
                    if (dt2.Rows[0]["NW1_IND"].ToString().Trim() != "")
                        SSLInd = Convert.ToInt32(dt2.Rows[0]["NW1_IND"].ToString().Trim());

                    // S16_IND selects the mail route in SendMail: 2 uses SmtpClient, any other
                    // value uses CDO or the plain mail helper.
                    strSql = "SELECT S16_IND FROM FO_CONT WHERE COMPANY_ID='" + CompID + "'";
                    isTls = objDb.wsGetVal(strSql);
                    if (authenInd == 1)
                        mailAuth = true;
                }
                strSql = "SELECT SM_ID,SM_PR, ML_AT,ML_PS,DF_BC,DF_FR,NW1_IND FROM FO_CONTROL " +
                            "WHERE COMPANY_ID='" + CompID + "'";

                // GMT offset for the company, fetched through the per-hotel connection string.
                string lcGmtTime = Gmt.fnGetGMTTime(CompID, strConString, "1");

                string lcGmtTime1 = "";
                // fnGetGMT returns a SQL expression, not a value; each SELECT built from it is run
                // on the hotel database to get the current time, and lcGmtTime1 is filled by
                // reference.
                string lcGmtDateTime = Gmt.fnGetGMT(GreenwichMeanTime.wGMT.DateTime, lcGmtTime, ref lcGmtTime1);
                strSql = "SELECT " + lcGmtDateTime + "";
                string curDateTime = objDb.wsGetVal(strSql);
                // Slashes are removed and spaces and colons become dots so the time can be part of
                // the RES_ file names saved below.
                curDateTime = curDateTime.Replace("/", "");
                curDateTime = curDateTime.Replace(" ", ".");
                curDateTime = curDateTime.Replace(":", ".");

                curDtTme = "";

                // First branch: each OTA_HotelResNotifRQ node is stored, then the last stored node
                // is processed with ClsInterSTH.
                if (Cmpy_ID == "STH" || Cmpy_ID == "STHMX")
                {
                    if (sData.Trim() != "")
                    {
                        try
                        {
                            XmlDocument xmlRequest1 = new XmlDocument();
                            xmlRequest1.XmlResolver = null;
                            xmlRequest1.LoadXml(sData);
                            string Mon_Yr = System.DateTime.Now.ToString("yyyyMMdd").Substring(0, 6);
                            dbPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr;
                            if (!Directory.Exists(dbPath))
                            {
                                Directory.CreateDirectory(dbPath);
                            }
                            // The raw request is archived only when its text holds
                            // OTA_HotelResNotifRQ.
                            if (sData.Trim().Contains("OTA_HotelResNotifRQ"))
                            {
                                xmlRequest1.Save(System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr + "\\RES_" + Cmpy_ID + "_" + strHotelCd + "_" + CompID + "_" + curDateTime.Trim() + ".xml");
                            }
                            XmlNodeList xList1 = xmlRequest1.GetElementsByTagName("OTA_HotelResNotifRQ");

                            if (xList1.Count > 0)
                            {
                                for (Int32 index0 = 0; index0 < xList1.Count; index0++)
                                {
                                    // strLogDt takes the date part, used as LOG_DT and for the
                                    // sequence number.
                                    string lcGmtTime2 = Gmt.fnGetGMT(GreenwichMeanTime.wGMT.Date, lcGmtTime, ref lcGmtTime1);
                                    strSql = "SELECT " + lcGmtTime2 + "";
                                    strLogDt = objDb.wsGetVal(strSql);
                                    // The next S_NO is the highest one for this company, hotel,
                                    // CM_ID and log date plus one; with no rows ISNULL makes it 1,
                                    // and with rows 1 to 3 it is 4.
                                    strSql = "SELECT ISNULL(MAX(S_NO),0) + 1 FROM YYINTT0100 WHERE COMPANY_ID='" + CompID + "' " +
                                        " AND INT_HOTEL_ID='" + strHotelCdSql + "' AND CM_ID='" + Cmpy_ID + "' AND LOG_DT='" + strLogDt + "'";
                                    intSNo = objDb.wsGetInt(strSql);
                                    // The id is the first attribute of the node's
                                    // great-grandchild, so it relies on element order; a missing
                                    // level throws and the catch below ends this loop.
                                    uniqueId = xList1[index0].FirstChild.FirstChild.FirstChild.Attributes[0].Value;
                                    createdatetime = xList1[index0].FirstChild.FirstChild.Attributes["CreateDateTime"].Value;

                                    // These variables are overwritten on each pass, so after the
                                    // loop they hold the last node's data, and only that node is
                                    // processed below.
                                    GDS_Data = xList1[index0].OuterXml;
                                    // DATA1 is stored as UTF-8 bytes of the node's outer XML.
                                    byte[] BFile = System.Text.Encoding.UTF8.GetBytes(GDS_Data);
                                    strSql = "SELECT " + lcGmtDateTime + "";
                                    curDtTme = objDb.wsGetVal(strSql);
                                    // Parameterised insert on objDb.wsCon; XML_UTC_TIME receives
                                    // the CreateDateTime attribute.
                                    sqlCmd = new System.Data.SqlClient.SqlCommand("INSERT INTO YYINTT0100 (COMPANY_ID,INT_HOTEL_ID,LOG_DT,S_NO,DATA1,C_BY,C_DT,WEBREF_1,CM_ID,XML_UTC_TIME) VALUES(@CompanyID,@INT_HOTEL_ID,@LogDt,@SNo,@Data1,@CBy,@CDt,@UniqueId,@CM_ID,@XML_UTC_TIME)", objDb.wsCon);
                                    sqlCmd.Parameters.Add("@CompanyID", CompID);
                                    sqlCmd.Parameters.Add("@INT_HOTEL_ID", strHotelCd);
                                    sqlCmd.Parameters.Add("@LogDt", strLogDt);
                                    sqlCmd.Parameters.Add("@SNo", intSNo);
                                    sqlCmd.Parameters.Add("@Data1", BFile);
                                    sqlCmd.Parameters.Add("@CBy", Cmpy_ID);
                                    sqlCmd.Parameters.Add("@CDt", curDtTme);
                                    sqlCmd.Parameters.Add("@UniqueId", uniqueId.Trim());
                                    sqlCmd.Parameters.Add("@CM_ID", Cmpy_ID);
                                    sqlCmd.Parameters.Add("@XML_UTC_TIME", createdatetime);
                                    // A failed insert is only logged, and processing still goes on
                                    // with the same S_NO.
                                    try
                                    {
                                        sqlCmd.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        LogFileErr(Environment.NewLine + ex.Message);
                                    }
                                }
                            }

                        }
                        catch (Exception ex2)
                        {
                            // Any failure while parsing or storing is logged and processing still
                            // continues with whatever values were set before it.
                            LogFileErr("New Catch Block" + ex2.ToString());
                        }
                    }
                    else
                    {
                        LogFileErr("sData1 Value is empty");
                    }
                    // Both interface objects get the per-hotel connection string and the three
                    // language-related app settings; a missing setting throws and is logged by the
                    // catch below.
                    ClsInterSTH ObjXml = new ClsInterSTH();
                    clsGDSInterSTH objGDs = new clsGDSInterSTH();
                    ObjXml.crConString = objDb.ConString;
                    ObjXml.crCompanyID = CompID;
                    objGDs.crConString = objDb.ConString;
                    ObjXml.strGdsCode = Cmpy_ID;
                    ObjXml.rosettApiKey = System.Configuration.ConfigurationManager.AppSettings["ROSETTEAPIKEY"].Trim();
                    ObjXml.detectLangKey = System.Configuration.ConfigurationManager.AppSettings["DETECTLANGKEY"].Trim();
                    ObjXml.othLang = System.Configuration.ConfigurationManager.AppSettings["OTHLANG"].Trim();
                    try
                    {
                        // The log date and S_NO tie the processing result back to the row just
                        // inserted.
                        ObjXml.crGdsDataDt = strLogDt;
                        ObjXml.crGdsDataSNo = intSNo;
                        ObjXml.crIntrLocOffline = "0";
                        ObjXml.crIntrXmlUtc = createdatetime;
                        // count is incremented once, so it is always 1 when tested below and the
                        // HTTP post in the error path runs exactly once.
                        int count = 0;
                        string uId1 = uniqueId;

                            ObjXml.crHotelCode = strHotelCd;
                            string loginResponse = string.Empty;
                            count++;

                            DataSet theDataSet = new DataSet();
                            StringReader theReader = new StringReader(GDS_Data);
                            theDataSet.ReadXml(theReader);
                            DataTable dtMessage = new DataTable();
                            // Mode from the root table name: N, A, C or empty for an unknown root.
                            string strType = crFindMode(theDataSet.Tables[0].TableName, false);

                            try
                            {
                                dtMessage = theDataSet.Tables["OTA_HotelResNotifRQ"];

                                // A Cancel ResStatus overrides the mode, so a cancel sent as a
                                // notification is handled as C.
                                if (dtMessage.Rows[0]["ResStatus"].ToString().Trim() == "Cancel")
                                    resMode = "C";
                                else
                                    resMode = strType;

                                strSql = "SELECT ISNULL(U1_IND,0) AS U1_IND FROM YYINTM0105 WHERE A_ID='" + strHotelCdSql + "' AND CM_ID='" + Cmpy_ID + "' AND A_IND=1";
                                objDb.wsOpenConnection();
                                IsCancelAvl = objDb.wsGetVal(strSql);
                                // For a cancel when U1_IND is 1, the row gets status 7 and the
                                // request ends without processing or a response body.
                                if (resMode == "C" && IsCancelAvl == "1")
                                {
                                    LogFileErr("Cancel Feature Not Available Hotel Code ID=" + strHotelCd + " Company ID=" + CompID);
                                    objGDs.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, ObjXml.crGdsDataSNo, 7, "Cancel Feature Not available ", Cmpy_ID, true, 0, ObjXml.crGdsDataSNo, uId1, 0);
                                    objGDs.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, 7, "", "Cancel Feature Not available ", ObjXml.crGdsDataSNo, uId1);
                                    return;
                                }

                                // The first PersonName row supplies the guest name; a missing
                                // table or column throws into the catch below, which ends the
                                // request.
                                dtMessage = theDataSet.Tables["PersonName"];
                                gstNm = dtMessage.Rows[0]["GivenName"].ToString().Trim() + " " + dtMessage.Rows[0]["SurName"].ToString().Trim();


                                dtMessage = theDataSet.Tables["UniqueID"];
                                StaahCRSNo = dtMessage.Rows[0]["ID"].ToString().Trim();
                                // RoomDescription Name is preferred over RoomType RoomTypeCode;
                                // when neither table exists rmType stays as it was.
                                if (theDataSet.Tables["RoomDescription"] != null)
                                {
                                    dtMessage = theDataSet.Tables["RoomDescription"];
                                    rmType = dtMessage.Rows[0]["Name"].ToString().Trim();
                                }
                                else
                                {
                                    if (theDataSet.Tables["RoomType"] != null)
                                    {
                                        dtMessage = theDataSet.Tables["RoomType"];
                                        rmType = dtMessage.Rows[0]["RoomTypeCode"].ToString().Trim();
                                    }

                                }
                                if (theDataSet.Tables["Package"] != null)
                                {
                                    dtMessage = theDataSet.Tables["Package"];
                                    rtType = dtMessage.Rows[0]["PackageCode"].ToString().Trim();
                                }
                                if (theDataSet.Tables["BasicPropertyInfo"] != null)
                                {
                                    dtMessage = theDataSet.Tables["BasicPropertyInfo"];
                                    HotelName = dtMessage.Rows[0]["HotelName"].ToString().Trim();
                                }
                                if (theDataSet.Tables["TimeSpan"] != null)
                                {
                                    dtMessage = theDataSet.Tables["TimeSpan"];
                                    chkIn = dtMessage.Rows[0]["Start"].ToString().Trim();
                                    chkOut = dtMessage.Rows[0]["End"].ToString().Trim();
                                    // Dates are parsed with the current culture and rewritten as
                                    // dd/MM/yyyy for the mail body; an unparsable date throws and
                                    // ends the request.
                                    DateTime Checkin = Convert.ToDateTime(chkIn);
                                    DateTime Checkout = Convert.ToDateTime(chkOut);
                                    chkIn = Checkin.ToString("dd/MM/yyyy");
                                    chkOut = Checkout.ToString("dd/MM/yyyy");
                                }
                                // Cleared first so that a missing Portal element leaves no voucher
                                // number in the mail.
                                OTAVocNo = "";
                                if (theDataSet.Tables["Portal"] != null)
                                {
                                    dtMessage = theDataSet.Tables["Portal"];
                                    OTAVocNo = dtMessage.Rows[0]["PortalBookingId"].ToString().Trim();
                                }

                            }
                            catch (Exception ex3)
                            {
                                // Every parsing failure in this block is logged under this label
                                // and returns without writing a response.
                                LogFileErr("OnElapsedTime Error=" + ex3.ToString());
                                return;
                            }

                            // Nothing is processed when the root is not a known request or the
                            // stored XML is empty.
                            if (strType != "" && GDS_Data != "")
                            {
                                // A false result takes the error path below, and true takes the
                                // posting path in the else.
                                if (!ObjXml.crProcessBooking(GDS_Data.Trim()))
                                {
                                    if (ObjXml.crGDSCde != null && ObjXml.crPropID != null && ObjXml.crLogDt != null)
                                    {
                                        // A response that reports missing RoomStays skips posting,
                                        // status updates and mail in this path.
                                        if (ObjXml.crData.Trim().Contains("Element Missing - RoomStays"))
                                        {
                                        }
                                        else
                                        {
                                            strPostData = ObjXml.crData;
                                            strURL = ObjXml.crPostURL;

                                            loginResponse = "";

                                            // The error response is posted to crPostURL; the reply
                                            // is not read further.
                                            if (count == 1)
                                                loginResponse = wsInit.cHttpPost.wHttpPost(strURL, strPostData.Trim());

                                            DataSet theDataSet1 = new DataSet();
                                            StringReader theReader1 = new StringReader(ObjXml.crData);
                                            theDataSet1.ReadXml(theReader1);
                                            string strResError1 = "";
                                            // Without a break the ShortText of the last Error
                                            // table wins, whereas the success path keeps the
                                            // first.
                                            foreach (DataTable dt1 in theDataSet1.Tables)
                                            {
                                                dtMessage = dt1;
                                                if (dtMessage.TableName.Trim() == "Error")
                                                {
                                                    strResError1 = dtMessage.Rows[0]["ShortText"].ToString().Trim();

                                                }

                                            }
                                            // Matching is by substring on the upper-cased text, in
                                            // three groups: data errors, connection or timeout
                                            // errors, and everything else; the same groups appear
                                            // again in the second branch, so edits should keep
                                            // them in step.
                                            if (strResError1.Trim().ToUpper().Contains("ELEMENT MISSING") || strResError1.Trim().ToUpper().Contains("TARIFF NOT AVAILABLE") || strResError1.Trim().ToUpper().Contains("RESERVATION:") || strResError1.Trim().ToUpper().Contains("THIS DOCUMENT ALREADY HAS"))
                                            {
                                                objGDs.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, ObjXml.crGdsDataSNo, 9, strResError1, ObjXml.crUId, true, count, 0, uId1, 0);
                                                objGDs.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, 9, "", strResError1, ObjXml.crGdsSNo, uId1);
                                            }
                                            else if (strResError1.Trim().ToUpper().Contains("PMS PROPERTY CONNECTION FAILED") || strResError1.Trim().ToUpper().Contains("TIMEOUT EXPIRED") || strResError1.Trim().ToUpper().Contains("DEADLOCKED ON LOCK RESOURCES") || strResError1.Trim().ToUpper().Contains("THE UNDERLYING CONNECTION WAS CLOSED") || strResError1.Trim().ToUpper().Contains("THE OPERATION HAS TIMED OUT"))
                                            {
                                                // The connection and timeout group is the only one
                                                // here that passes 0 as the status and 1 as the last
                                                // argument.
                                                objGDs.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, ObjXml.crGdsDataSNo, 0, strResError1, ObjXml.crUId, true, count, ObjXml.crGdsSNo, uId1, 1);
                                                objGDs.UpdateGDSLog(CompID.Trim(), Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, 0, "", strResError1, ObjXml.crGdsSNo, uId1);
                                            }
                                            else
                                            {
                                                objGDs.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, ObjXml.crGdsDataSNo, 9, strResError1, ObjXml.crUId, true, 0, ObjXml.crGdsSNo, uId1, 0);
                                                objGDs.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, 9, "", strResError1, ObjXml.crGdsSNo, uId1);
                                            }
                                            // Any error except the exact duplicate-booking text
                                            // sends a failure mail with the full response XML as
                                            // its body.
                                            if (strResError1 != "" && strResError1 != "Cannot create Duplicate Booking")
                                            {
                                                SendMail("CHMGR Reservation Sync", ObjXml.crData);
                                            }

                                            string Mon_Yr = System.DateTime.Now.ToString("yyyyMMdd").Substring(0, 6);
                                            dbPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr;
                                            // Without an error the response is parsed and archived
                                            // by crFindResDetail; with an error it is saved as an
                                            // ERR_RESPOST file.
                                            if (strResError1 == "")
                                                crFindResDetail(strPostData, CompID, Cmpy_ID, strHotelCd, curDtTme);
                                            else
                                            {
                                                if (!Directory.Exists(dbPath))
                                                {
                                                    Directory.CreateDirectory(dbPath);
                                                }
                                                XmlDocument errXml = new XmlDocument();
                                                errXml.LoadXml(strPostData);
                                                // fnFileNamePart replaces characters that are not
                                                // allowed in file names in the hotel code and id.
                                                errXml.Save(System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr + "\\ERR_RESPOST_" + Cmpy_ID + "_" + fnFileNamePart(strHotelCd) + "_" + CompID + "_" + fnFileNamePart(uId1) + ".xml");
                                            }

                                            // The response XML is returned to the caller as the
                                            // page output.
                                            Response.Write(strPostData);
                                        }

                                    }
                                    // This check runs whether or not the block above ran, so this
                                    // text can add a second status update.
                                    if (ObjXml.crData.Trim().Contains("Mandatory information missing in request XML"))
                                    {
                                        objGDs.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, ObjXml.crGdsDataSNo, 9, "Mandatory information missing in request XML", ObjXml.crUId, true, 0, ObjXml.crGdsDataSNo, uId1.Trim(), 0);
                                    }

                                }
                                else
                                {
                                    if (ObjXml.crData != null)
                                    {
                                        if (ObjXml.crData.Trim().Contains("Element Missing - RoomStays"))
                                        {
                                        }
                                        else
                                        {
                                            strPostData = ObjXml.crData;
                                            strURL = ObjXml.crPostURL;
                                            loginResponse = "";

                                            // The response is posted first, because fnResponseSts
                                            // reads the HTTP code of this post.
                                            loginResponse = wsInit.cHttpPost.wHttpPost(strURL, strPostData);
                                            // Returns 1 for a Success element, 2 for Error nodes,
                                            // 9 for a non-200 code, or the earlier ResponseSts
                                            // otherwise.
                                            int intStatus = fnResponseSts(strPostData, ObjXml.crResMode);

                                            DataSet theDataSet1 = new DataSet();
                                            StringReader theReader1 = new StringReader(strPostData);
                                            theDataSet1.ReadXml(theReader1);
                                            string strResError1 = "";
                                            // Stops at the first Error table, so its ShortText is
                                            // the one used.
                                            foreach (DataTable dt1 in theDataSet1.Tables)
                                            {
                                                dtMessage = dt1;
                                                if (dtMessage.TableName.Trim() == "Error")
                                                {
                                                    strResError1 = dtMessage.Rows[0]["ShortText"].ToString().Trim();
                                                    break;
                                                }
                                            }

                                            // Status 1 or 0 from fnResponseSts lands here; 2 and 9
                                            // go to the else.
                                            if (intStatus != 9 && intStatus != 2)
                                            {
                                                // The connection-failure test here is case-sensitive
                                                // while the others are upper-cased; when none of the
                                                // listed texts match, the row gets status 5 with the
                                                // HTTP code and message.
                                                if (!strResError1.Trim().Contains("PMS Property Connection failed") && !strResError1.Trim().ToUpper().Contains("TIMEOUT EXPIRED") && !strResError1.Trim().ToUpper().Contains("CONNECTION WAS CLOSED") && !strResError1.Trim().ToUpper().Contains("TIMED OUT") && !strResError1.Trim().ToUpper().Contains("DEADLOCKED ON LOCK RESOURCES") && !strResError1.Trim().ToUpper().Contains("THIS DOCUMENT ALREADY HAS"))
                                                {
                                                    objGDs.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, ObjXml.crGdsDataSNo, 5, wsInit.cHttpPost.wHttpRespCode + "-" + wsInit.cHttpPost.wHttpRespMessage, ObjXml.crUId, true, 0, ObjXml.crGdsDataSNo, uId1, 0);
                                                    objGDs.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, 5, wsInit.cHttpPost.wHttpRespCode, "", ObjXml.crGdsSNo, uId1);
                                                }
                                                else
                                                {
                                                    // A listed connection or timeout text gives status 1
                                                    // with 1 as the last argument.
                                                    objGDs.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, ObjXml.crGdsDataSNo, 1, strResError1, ObjXml.crUId, true, 0, ObjXml.crGdsDataSNo, uId1, 1);
                                                    objGDs.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, intStatus, wsInit.cHttpPost.wHttpRespCode, strResError1.Trim(), ObjXml.crGdsSNo, uId1);

                                                }

                                            }
                                            else
                                            {
                                                // For status 2 or 9, listed connection or timeout
                                                // texts give status 0 and the last argument 1; any
                                                // other text gives status 9.
                                                if (strResError1.Trim().ToUpper().Contains("PMS PROPERTY CONNECTION FAILED") || strResError1.Trim().ToUpper().Contains("TIMEOUT EXPIRED") || strResError1.Trim().ToUpper().Contains("CONNECTION WAS CLOSED") || strResError1.Trim().ToUpper().Contains("TIMED OUT") || strResError1.Trim().ToUpper().Contains("DEADLOCKED ON LOCK RESOURCES") || strResError1.Trim().ToUpper().Contains("THIS DOCUMENT ALREADY HAS"))
                                                {
                                                    objGDs.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, ObjXml.crGdsDataSNo, 0, strResError1, ObjXml.crUId, true, 0, ObjXml.crGdsDataSNo, uId1, 1);
                                                }
                                                else
                                                {
                                                    objGDs.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, ObjXml.crGdsDataSNo, 9, strResError1, ObjXml.crUId, true, 0, ObjXml.crGdsDataSNo, uId1, 0);
                                                }
                                                objGDs.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, ObjXml.crGdsDataDt, intStatus, wsInit.cHttpPost.wHttpRespCode, strResError1.Trim(), ObjXml.crGdsSNo, uId1);
                                            }

                                            // Only a Success response (ResponseSts 1) is archived
                                            // through crFindResDetail.
                                            if (ResponseSts == 1)
                                                crFindResDetail(strPostData, CompID, Cmpy_ID, strHotelCd, curDtTme);
                                            if (strResError1 != "")
                                            {
                                                SendMail("CHMGR Reservation Sync", ObjXml.crData);
                                            }
                                        }
                                        // The response is saved and written back outside the
                                        // RoomStays test, so these steps also follow that case.
                                        string Mon_Yr = System.DateTime.Now.ToString("yyyyMMdd").Substring(0, 6);
                                        xmlResponse = new XmlDocument();
                                        xmlResponse.LoadXml(strPostData);
                                        xmlResponse.Save(System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr + "\\RESPOST_" + Cmpy_ID + "_" + fnFileNamePart(strHotelCd) + "_" + strType + "_" + fnFileNamePart(uId1) + ".xml");
                                        Response.Write(strPostData);

                                        // After a response is handled, a partial inventory run is
                                        // started for the hotel with the per-hotel connection
                                        // string.
                                        GetInventorySTH objGetInv = new GetInventorySTH();
                                        objGetInv.crConString = objDb.wsConString;
                                        
                                        objGetInv.crInvSTHPartial(CompID, Cmpy_ID, strHotelCd);
                                    }
                                }
                            }

                    }
                    catch (Exception ex)
                    {
                        // Logs both the exception text and its stack trace.
                        LogFileErr(Environment.NewLine + ex.ToString() + "~" + ex.StackTrace);
                    }
                }
                else if (Cmpy_ID == "AXR" || Cmpy_ID == "BSY" || Cmpy_ID == "EASRM" || Cmpy_ID == "MXM" || Cmpy_ID == "RESAV" || Cmpy_ID == "REZX" || Cmpy_ID == "RTG" || Cmpy_ID == "YHB" || Cmpy_ID == "ZNP")
                {
                    // Second branch, for the listed CM_ID values: the whole body is treated as one
                    // message and processed with clsInterCHMGR.
                    string strError = string.Empty;
                    if (sData.Trim() != "")
                    {
                        XmlDocument xmlRequest1 = new XmlDocument();
                        xmlRequest1.XmlResolver = null;
                        xmlRequest1.LoadXml(sData);

                        string Mon_Yr = System.DateTime.Now.ToString("yyyyMMdd").Substring(0, 6);
                        dbPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr;
                        if (!Directory.Exists(dbPath))
                        {
                            Directory.CreateDirectory(dbPath);
                        }
                        StringReader theReader1 = new StringReader(sData);
                        DataSet theDataSet1 = new DataSet();
                        theDataSet1.ReadXml(theReader1);
                        // strfile is N, A or C from the root table name, or empty for an unknown
                        // root.
                        string strfile = crFindMode(theDataSet1.Tables[0].TableName, false);
                        XmlNodeList xList1 = null;

                        if (strfile != "C")
                            xList1 = xmlRequest1.GetElementsByTagName("BasicPropertyInfo");

                        DataTable dtMessage1 = new DataTable();

                        // PersonName and UniqueID are required; a missing table throws and ends
                        // the request in the outer catch.
                        dtMessage1 = theDataSet1.Tables["PersonName"];
                        gstNm = dtMessage1.Rows[0]["GivenName"].ToString().Trim() + " " + dtMessage1.Rows[0]["SurName"].ToString().Trim();

                        dtMessage1 = theDataSet1.Tables["UniqueID"];
                        chnlMgrCRSNo = dtMessage1.Rows[0]["ID"].ToString().Trim();
                        // CRSNo is used as the unique id in every status update of this branch.
                        CRSNo = chnlMgrCRSNo;

                        // Room, rate, hotel and date details are read only for new and modified
                        // bookings.
                        if (strfile != "C")
                        {
                            if (theDataSet1.Tables["RoomDescription"] != null)
                            {
                                dtMessage1 = theDataSet1.Tables["RoomDescription"];
                                rmType = dtMessage1.Rows[0]["Name"].ToString().Trim();
                            }
                            else
                            {
                                if (theDataSet1.Tables["RoomType"] != null)
                                {
                                    dtMessage1 = theDataSet1.Tables["RoomType"];
                                    rmType = dtMessage1.Rows[0]["RoomTypeCode"].ToString().Trim();
                                }
                            }
                            if (theDataSet1.Tables["RatePlan"] != null)
                            {
                                dtMessage1 = theDataSet1.Tables["RatePlan"];
                                rtPlanCode = dtMessage1.Rows[0]["RatePlanCode"].ToString().Trim();
                                // The DataRow indexer throws for an unknown column, so this try
                                // only guards a missing RatePlanName.
                                try
                                {
                                    if (dtMessage1.Rows[0]["RatePlanName"] != null)
                                    {
                                        rtType = dtMessage1.Rows[0]["RatePlanName"].ToString().Trim();
                                    }

                                }
                                catch (Exception)
                                {
                                }
                                // RatePlanCode was already read above, so this check passes and
                                // rtType ends up as the code, replacing any RatePlanName.
                                if (dtMessage1.Rows[0]["RatePlanCode"] != null)
                                {
                                    rtType = dtMessage1.Rows[0]["RatePlanCode"].ToString().Trim();
                                }

                            }
                            if (theDataSet1.Tables["BasicPropertyInfo"] != null)
                            {
                                dtMessage1 = theDataSet1.Tables["BasicPropertyInfo"];
                                // In this branch the mail's hotel field receives the HotelCode
                                // attribute.
                                HotelName = dtMessage1.Rows[0]["HotelCode"].ToString().Trim();
                            }

                            if (theDataSet1.Tables["TimeSpan"] != null)
                            {
                                dtMessage1 = theDataSet1.Tables["TimeSpan"];
                                chkIn = dtMessage1.Rows[0]["Start"].ToString().Trim();
                                chkOut = dtMessage1.Rows[0]["End"].ToString().Trim();
                                DateTime Checkin = Convert.ToDateTime(chkIn);
                                DateTime Checkout = Convert.ToDateTime(chkOut);
                                chkIn = Checkin.ToString("dd/MM/yyyy");
                                chkOut = Checkout.ToString("dd/MM/yyyy");
                            }

                        }

                        // The raw request is archived for every mode in this branch.
                        xmlRequest1.Save(System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr + "\\RES_" + Cmpy_ID + "_" + strHotelCd + "_" + CompID + "_" + curDateTime.Trim() + ".xml");
                        if (sqlCon.State == ConnectionState.Closed) sqlCon.Open();

                        // N and A pick their request element; any other mode, including an empty
                        // one, looks for OTA_CancelRQ.
                        if (strfile == "N")
                            xList1 = xmlRequest1.GetElementsByTagName("OTA_HotelResNotifRQ");
                        else if (strfile == "A")
                            xList1 = xmlRequest1.GetElementsByTagName("OTA_HotelResModifyNotifRQ");
                        else
                            xList1 = xmlRequest1.GetElementsByTagName("OTA_CancelRQ");

                        // XmlNodeList returns null for a missing index, so a body without the
                        // expected element throws here.
                        string strPostData11 = xList1[0].OuterXml;
                        string strPostData21 = "";
                        StringReader theReader2 = new StringReader(xmlRequest1.OuterXml);
                        DataSet theDataSet2 = new DataSet();
                        theDataSet2.ReadXml(theReader2);
                        DataTable dtMessage2 = new DataTable();
                        dtMessage2 = theDataSet2.Tables["RequestorID"];
                        if (dtMessage2.Rows.Count > 0)
                        {
                            strPostData21 = dtMessage2.Rows[0]["ID"].ToString();
                        }

                        // uId1 is the L_UID for this company and CM_ID and is passed to the
                        // interface object as crUId.
                        strSql = "SELECT L_UID FROM YYINTM0101 WHERE COMPANY_ID='" + CompID + "' AND CM_ID='" + Cmpy_ID + "' AND A_IND=1";
                        string uId1 = objDb.wsGetVal(strSql);

                        intSNo = 0;
                        // In this branch DATA1 holds the full request body, not a single node.
                        byte[] BFile = System.Text.Encoding.UTF8.GetBytes(sData);
                        strSql = "SELECT " + lcGmtDateTime + "";
                        // Unlike the first branch, strLogDt here holds the full date-time used for
                        // C_DT, while curDtTme below holds the date part used for LOG_DT and S_NO.
                        strLogDt = objDb.wsGetVal(strSql);
                        try
                        {
                            string lcGmtTime4 = Gmt.fnGetGMT(GreenwichMeanTime.wGMT.Date, lcGmtTime, ref lcGmtTime1);
                            strSql = "SELECT " + lcGmtTime4 + "";
                            curDtTme = objDb.wsGetVal(strSql);
                            // Same MAX plus one sequence as in the first branch, keyed on the date
                            // in curDtTme.
                            strSql = "SELECT ISNULL(MAX(S_NO),0) + 1 FROM YYINTT0100 WHERE COMPANY_ID='" + CompID + "' " +
                                " AND INT_HOTEL_ID='" + strHotelCdSql + "' AND CM_ID='" + Cmpy_ID + "' AND LOG_DT='" + curDtTme + "'";
                            intSNo = objDb.wsGetInt(strSql);
                            sqlCmd = new System.Data.SqlClient.SqlCommand("INSERT INTO YYINTT0100 (COMPANY_ID,INT_HOTEL_ID,LOG_DT,S_NO,DATA1,C_BY,C_DT,WEBREF_1,CM_ID) VALUES(@CompanyID,@INT_HOTEL_ID,@LogDt,@SNo,@Data1,@CBy,@CDt,@UniqueId,@CM_ID)", objDb.wsCon);
                            sqlCmd.Parameters.Add("@CompanyID", CompID);
                            sqlCmd.Parameters.Add("@INT_HOTEL_ID", strHotelCd);
                            sqlCmd.Parameters.Add("@LogDt", curDtTme);
                            sqlCmd.Parameters.Add("@SNo", intSNo);
                            sqlCmd.Parameters.Add("@Data1", BFile);
                            sqlCmd.Parameters.Add("@CBy", Cmpy_ID);
                            sqlCmd.Parameters.Add("@CDt", strLogDt);
                            sqlCmd.Parameters.Add("@UniqueId", chnlMgrCRSNo);
                            sqlCmd.Parameters.Add("@CM_ID", Cmpy_ID);
                            try
                            {
                                sqlCmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                LogFileErr(Environment.NewLine + ex.Message);
                            }
                            // lcResSts is set after the insert attempt even when the insert failed
                            // and was only logged.
                            lcResSts = "2";
                        }
                        catch (Exception ex)
                        {
                            LogFileErr("INSERT GDS DATA ERROR" + ex.Message);
                        }

                        clsInterCHMGR ObjXml = new clsInterCHMGR();
                        ObjXml.crCompanyID = strCompID;
                        ObjXml.crConString = objDb.wsConString;

                        objGds.crConString = objDb.wsConString;
                        ObjXml.crGdsDataSNo = intSNo;
                        ObjXml.crUId = uId1;
                        ObjXml.strGdsCode = Cmpy_ID;
                        ObjXml.crGDSCde = Cmpy_ID;
                        ObjXml.rosettApiKey = System.Configuration.ConfigurationManager.AppSettings["ROSETTEAPIKEY"].Trim();
                        ObjXml.detectLangKey = System.Configuration.ConfigurationManager.AppSettings["DETECTLANGKEY"].Trim();
                        ObjXml.othLang = System.Configuration.ConfigurationManager.AppSettings["OTHLANG"].Trim();
                        // LOC_UID is still empty here, so isLangconvert receives an empty string.
                        ObjXml.isLangconvert = LOC_UID;
                        // Day-first cultures pass today's short date through csDate.wFormatDate;
                        // month-first ones use it as is; both are replaced by strLogDt before any
                        // status update.
                        if (isDBool)
                            ObjXml.crGdsDataDt =

                              csDate.wFormatDate((DateTime.Now.ToShortDateString()), csDate.wDateFormat.DateTime);

                        else
                            ObjXml.crGdsDataDt = DateTime.Now.ToShortDateString();

                        string strLogPostData = "";
                        string loginResponse = string.Empty;
                        // False takes the error path; true takes the response path in the else.
                        if (!ObjXml.crProcessBooking(strPostData11))
                        {
                            if (ObjXml.crGDSCde != null && ObjXml.crLogDt != null)
                            {
                                strPostData = ObjXml.crData;
                                strURL = ObjXml.crPostURL;

                                loginResponse = "";

                                DataSet theResDataSet = new DataSet();
                                string strResError1 = "";
                                if (strPostData != null)
                                {
                                    // The CRS number set here is replaced at once by the formatted
                                    // curDtTme, so the file name suffix comes from the date.
                                    strLogPostData = chnlMgrCRSNo;
                                    if (chnlMgrCRSNo.Contains("/"))
                                    {
                                        strLogPostData = strLogPostData.Replace("/", "-");
                                    }
                                    DateTime dtime = Convert.ToDateTime(curDtTme);
                                    strLogPostData = dtime.ToString("yyyyMMddHHmmss");
                                    
                                    StringReader theResposta = new StringReader(strPostData);
                                    theResDataSet.ReadXml(theResposta);
                                    // WriteXml saves the DataSet form of the response, which may
                                    // differ in layout from the XML text received.
                                    theResDataSet.WriteXml(System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr + "\\RESPOST_" + Cmpy_ID + "_" + strHotelCd + "_" + strfile + "_" + strLogPostData + ".xml");
                                }
                                // Without a break the last Error table's ShortText is kept.
                                foreach (DataTable dt1 in theResDataSet.Tables)
                                {
                                    dtMessage1 = dt1;
                                    if (dtMessage1.TableName.Trim() == "Error")
                                    {
                                        strResError1 = dtMessage1.Rows[0]["ShortText"].ToString().Trim();
                                    }
                                }
                                lcResSts = "9";
                                ObjXml.crGdsDataDt = strLogDt;

                                // Same three text groups as in the first branch, with curDtTme as
                                // the log date and CRSNo as the unique id.
                                if (strResError1.Trim().ToUpper().Contains("ELEMENT MISSING") || strResError1.Trim().ToUpper().Contains("TARIFF NOT AVAILABLE") || strResError1.Trim().ToUpper().Contains("RESERVATION:") || strResError1.Trim().ToUpper().Contains("THIS DOCUMENT ALREADY HAS"))
                                {
                                    objGds.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, curDtTme, ObjXml.crGdsDataSNo, 9, strResError1, ObjXml.crUId, true, 0, 0, CRSNo, 0);
                                    objGds.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, curDtTme, 9, "", strResError1, ObjXml.crGdsSNo, CRSNo);
                                }
                                else if (strResError1.Trim().ToUpper().Contains("PMS PROPERTY CONNECTION FAILED") || strResError1.Trim().ToUpper().Contains("TIMEOUT EXPIRED") || strResError1.Trim().ToUpper().Contains("DEADLOCKED ON LOCK RESOURCES") || strResError1.Trim().ToUpper().Contains("THE UNDERLYING CONNECTION WAS CLOSED") || strResError1.Trim().ToUpper().Contains("THE OPERATION HAS TIMED OUT"))
                                {
                                    objGds.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, curDtTme, ObjXml.crGdsDataSNo, 0, strResError1, ObjXml.crUId, true, 1, ObjXml.crGdsSNo, CRSNo, 1);
                                    objGds.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, curDtTme, 0, wsInit.cHttpPost.wHttpRespCode, "", ObjXml.crGdsSNo, CRSNo);
                                }
                                else
                                {
                                    objGds.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, curDtTme, ObjXml.crGdsDataSNo, 9, strResError1, ObjXml.crUId, true, 0, ObjXml.crGdsSNo, CRSNo, 1);
                                    objGds.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, curDtTme, 9, "", strResError1, ObjXml.crGdsSNo, CRSNo);
                                    // Mail is sent only for the last group, through
                                    // ObjXml.SendMail with the page's mail settings and
                                    // reservation details.
                                    if (authenInd == 1)
                                        mailAuth = true;

                                    // The exact duplicate-booking text is excluded from mail.
                                    if (strResError1 != "" && strResError1 != "Cannot create Duplicate Booking")
                                    {
                                        ObjXml.smResSts = lcResSts;
                                        ObjXml.smgstNm = gstNm;
                                        ObjXml.smChnlCRSNo = chnlMgrCRSNo;
                                        ObjXml.smrmType = rmType;
                                        ObjXml.smrtType = rtType;
                                        ObjXml.smchkIn = chkIn;
                                        ObjXml.smchkOut = chkOut;
                                        ObjXml.smHotelNm = HotelName;
                                        ObjXml.SendMail(strResError1, "", SMTPIP, SMTPPort, mailAuth, AuthUserID, AuthPwd, FromEmailID, ToEmailID, CC1, BCC, SSLInd, strfile, isTls);
                                    }
                                }
                            }
                            // After the error path the interface object's error is what gets
                            // written to the response.
                            strError = ObjXml.crError.ToString();
                        }
                        else
                        {
                            if (ObjXml.crData != null)
                            {
                                strPostData = ObjXml.crData;
                                strURL = ObjXml.crPostURL;
                                loginResponse = "";
                                int intStatus = 0;

                                DataSet theResDataSet = new DataSet();
                                StringReader theResReader = new StringReader(strPostData);
                                theResDataSet.ReadXml(theResReader);
                                string strResError1 = "";
                                DataTable dt1 = new DataTable();
                                // intStatus becomes 9 and stops at the first Error table, and
                                // becomes 5 after any other table; with no tables it stays 0. For
                                // example tables Success then Error give 9, and a Success table
                                // alone gives 5.
                                foreach (DataTable dt3 in theResDataSet.Tables)
                                {
                                    dt1 = dt3;
                                    if (dt1.TableName.Trim() == "Error")
                                    {
                                        intStatus = 9;
                                        strResError1 = dt1.Rows[0]["ShortText"].ToString().Trim();

                                        break;
                                    }
                                    intStatus = 5;
                                }
                                ObjXml.crGdsDataDt = strLogDt;
                                lcResSts = intStatus.ToString();
                                // When intStatus is not 9 no Error table was seen, so strResError1
                                // is empty and the status 5 update always runs.
                                if (intStatus != 9)
                                {
                                    if (!strResError1.Trim().Contains("PMS Property Connection failed"))
                                        objGds.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, curDtTme, ObjXml.crGdsDataSNo, 5, wsInit.cHttpPost.wHttpRespCode + "-" + wsInit.cHttpPost.wHttpRespMessage, ObjXml.crUId, true, 0, ObjXml.crGdsDataSNo, CRSNo, 0);
                                    objGds.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, curDtTme, 5, wsInit.cHttpPost.wHttpRespCode, "", ObjXml.crGdsSNo, CRSNo);
                                }
                                else
                                {
                                    if (ObjXml.crGDSCde != null)
                                    {
                                        if (strResError1.Trim().ToUpper().Contains("ELEMENT MISSING") || strResError1.Trim().ToUpper().Contains("TARIFF NOT AVAILABLE") || strResError1.Trim().ToUpper().Contains("RESERVATION:") || strResError1.Trim().ToUpper().Contains("THIS DOCUMENT ALREADY HAS"))
                                            objGds.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, curDtTme, ObjXml.crGdsDataSNo, 9, strResError1, ObjXml.crUId, true, 0, ObjXml.crGdsSNo, CRSNo, 1);
                                        else if (strResError1.Trim().ToUpper().Contains("PMS PROPERTY CONNECTION FAILED") || strResError1.Trim().ToUpper().Contains("TIMEOUT EXPIRED") || strResError1.Trim().ToUpper().Contains("DEADLOCKED ON LOCK RESOURCES") || strResError1.Trim().ToUpper().Contains("THE UNDERLYING CONNECTION WAS CLOSED") || strResError1.Trim().ToUpper().Contains("THE OPERATION HAS TIMED OUT"))
                                            objGds.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, curDtTme, ObjXml.crGdsDataSNo, 0, strResError1, ObjXml.crUId, true, 1, ObjXml.crGdsSNo, CRSNo, 1);
                                        else
                                            objGds.UpdateGDSData(CompID, Cmpy_ID, strHotelCd, curDtTme, ObjXml.crGdsDataSNo, 9, strResError1, ObjXml.crUId, true, 0, ObjXml.crGdsSNo, CRSNo, 1);
                                        objGds.UpdateGDSLog(CompID, Cmpy_ID, strHotelCd, curDtTme, intStatus, wsInit.cHttpPost.wHttpRespCode, strResError1.Trim(), ObjXml.crGdsSNo, CRSNo);
                                    }
                                }
                                // A connection failure clears lcResSts, which
                                // fnBuildFailureMail-style mails use to mark the booking as
                                // pending.
                                if (strResError1.Trim().Contains("PMS Property Connection failed"))
                                    lcResSts = "";

                                // These three exact texts and an empty text do not trigger a mail.
                                if (strResError1 != "" && strResError1 != "Reservation Already Cancelled" && strResError1 != "Reservation does not exist" && strResError1 != "Arrival Date should be greater than or equal to Account Date")
                                {
                                    ObjXml.smResSts = lcResSts;
                                    ObjXml.smgstNm = gstNm;
                                    ObjXml.smChnlCRSNo = chnlMgrCRSNo;
                                    ObjXml.smrmType = rmType;
                                    ObjXml.smrtType = rtType;
                                    ObjXml.smchkIn = chkIn;
                                    ObjXml.smchkOut = chkOut;
                                    ObjXml.smHotelNm = HotelName;
                                    ObjXml.SendMail(strResError1, "", SMTPIP, SMTPPort, mailAuth, AuthUserID, AuthPwd, FromEmailID, ToEmailID, CC1, BCC, SSLInd, strfile, isTls);
                                }
                                if (intStatus == 5)
                                {
                                    // For a clean response crFindResDetail_Sth archives it and
                                    // returns the XML that becomes the page output.
                                    strError = crFindResDetail_Sth(strPostData, Cmpy_ID, strHotelCd, curDtTme, CompID);

                                    GetInventorySTH objGetInv = new GetInventorySTH();
                                    objGetInv.crConString = sCon;
                                    if (Cmpy_ID == "STH" || Cmpy_ID == "STHMX")
                                        objGetInv.crInvSTH(CompID, Cmpy_ID, strHotelCd, "");
                                }

                                // With an error text, the raw response replaces strError as the
                                // output.
                                if (strResError1 != "")
                                    strError = strPostData;
                            }
                        }


                        // Writes the chosen output; it is empty when crData was null in the
                        // success path.
                        Response.Write(strError);
                        GetInventoryCHMGR objInv = new GetInventoryCHMGR();
                        objInv.crConString = objDb.wsConString;
                        // A partial inventory run follows every processed message in this branch.
                        objInv.crInvCHMGRPartial(CompID, Cmpy_ID, strHotelCd);
                    }
                    else
                    {
                        Response.Write("Welcome to PriraDor Booking Portal . . .");
                    }
                }
                else if (Cmpy_ID == "CHMGRXXXXXXX")
                {
                }
            }
            catch (Exception ex)
            {
                LogFileErr(ex.ToString());
            }
            finally
            {
                // Close does nothing on a connection that was never opened, so early returns also
                // pass through here without error.
                sqlCon.Close();
            }
        }
        /// <summary>
        /// Maps a root element name to a mode letter: blnMFlag false reads request names and true
        /// reads response names. For example OTA_HotelResModifyNotifRQ with false gives A, and
        /// OTA_CancelRS with true gives C; any other name gives an empty string.
        /// </summary>
        private string crFindMode(string crTblName, bool blnMFlag)
        {
            string strRetVal = string.Empty;
            if (blnMFlag == false)
            {
                switch (crTblName)
                {
                    case "OTA_HotelResNotifRQ":
                        strRetVal = "N"; break;
                    case "OTA_HotelResModifyNotifRQ":
                        strRetVal = "A"; break;
                    case "OTA_CancelRQ":
                        strRetVal = "C"; break;
                    default:
                        strRetVal = "";
                        break;
                }
            }
            else
            {
                switch (crTblName)
                {
                    case "OTA_HotelResNotifRS":
                        strRetVal = "N"; break;
                    case "OTA_HotelResModifyNotifRS":
                        strRetVal = "A"; break;
                    case "OTA_CancelRS":
                        strRetVal = "C"; break;
                    default:
                        strRetVal = "";
                        break;
                }
            }
            return strRetVal;
        }

        /// <summary>
        /// Parses a response, takes the reservation numbers from it into CRSNo and ResUniqueId, and
        /// saves the parsed response as a RESPOST file. A missing HotelReservationID or UniqueID
        /// table throws to the caller.
        /// </summary>
        private void crFindResDetail(string resXML, string LocCompID, string CHMGRType, string HotelCode, string curDateTime)
        {

            CRSNo = "";
            ResUniqueId = "";
            StringReader theReader = new StringReader(resXML);
            DataSet theDataSet = new DataSet();
            theDataSet.ReadXml(theReader);

            // The response flag is used because resXML is a response document.
            string strType = crFindMode(theDataSet.Tables[0].TableName, true);

            if (strType != "C")
            {
                // Rows with ResID_Type 3 fill CRSNo and rows with type 8 fill ResUniqueId; a later
                // row of the same type overwrites an earlier one.
                if (theDataSet.Tables["HotelReservationID"].Rows.Count != 0)
                {
                    for (int i = 0; i < theDataSet.Tables["HotelReservationID"].Rows.Count; i++)
                    {
                        if (theDataSet.Tables["HotelReservationID"].Rows[i]["ResID_Type"].ToString().Trim() == "3")
                            CRSNo = theDataSet.Tables["HotelReservationID"].Rows[i]["ResID_Value"].ToString().Trim();
                        if (theDataSet.Tables["HotelReservationID"].Rows[i]["ResID_Type"].ToString().Trim() == "8")
                            ResUniqueId = theDataSet.Tables["HotelReservationID"].Rows[i]["ResID_Value"].ToString().Trim();
                    }
                }
            }
            else
            {
                // For a cancel response UniqueID Type 10 fills CRSNo and Type 14 fills
                // ResUniqueId.
                if (theDataSet.Tables["UniqueID"].Rows.Count != 0)
                {
                    for (int i = 0; i < theDataSet.Tables["UniqueID"].Rows.Count; i++)
                    {
                        if (theDataSet.Tables["UniqueID"].Rows[i]["Type"].ToString().Trim() == "10")
                            CRSNo = theDataSet.Tables["UniqueID"].Rows[i]["ID"].ToString().Trim();
                        if (theDataSet.Tables["UniqueID"].Rows[i]["Type"].ToString().Trim() == "14")
                            ResUniqueId = theDataSet.Tables["UniqueID"].Rows[i]["ID"].ToString().Trim();
                    }
                }
            }

            string Mon_Yr = System.DateTime.Now.ToString("yyyyMMdd").Substring(0, 6);
            string dbPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr;
            // The time parts are not zero-padded, so 9:05:07 adds 957; this value is used only
            // when curDateTime is empty.
            string strLogPostData = System.DateTime.Now.ToString("yyyyMMdd") + System.DateTime.Now.Hour.ToString() + System.DateTime.Now.Minute.ToString() + System.DateTime.Now.Second.ToString();
            if (curDateTime != "")
            {
                // Convert.ToDateTime uses the current culture and throws on a value it cannot
                // parse.
                DateTime dtime = Convert.ToDateTime(curDateTime);
                strLogPostData = dtime.ToString("yyyyMMddHHmmss");
            }

            if (!Directory.Exists(dbPath))
            {
                Directory.CreateDirectory(dbPath);
            }
            // The file name joins CM type, hotel, company, mode, reservation id and time, with
            // invalid file name characters replaced.
            theDataSet.WriteXml(System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr + "\\RESPOST_" + CHMGRType + "_" + fnFileNamePart(HotelCode) + "_" + LocCompID + "_" + strType + "_" + fnFileNamePart(ResUniqueId) + "_" + strLogPostData + ".xml");
        }
        /// <summary>
        /// Reads the result of a posted response from its root node and the HTTP code left by the
        /// last cHttpPost call, storing the outcome in ResponseSts and ResResponse.
        /// </summary>
        private int fnResponseSts(string ResData, string Mode)
        {
            if (ResData != "")
            {
                // Uses the shared xmlResponse; malformed text throws to the caller.
                xmlResponse.LoadXml(ResData);
                // The unprefixed XPath names here match only elements without a namespace, so a
                // namespaced response leaves ndEcho null.
                if (Mode == "N")
                    ndEcho = xmlResponse.SelectSingleNode("OTA_HotelResNotifRS");
                else if (Mode == "A")
                    ndEcho = xmlResponse.SelectSingleNode("OTA_HotelResModifyNotifRS");
                else
                    ndEcho = xmlResponse.SelectSingleNode("OTA_CancelRS");
            }
            // The HTTP code is a static value of cHttpPost, so it reflects the most recent post
            // made through it.
            if (wsInit.cHttpPost.wHttpRespCode == "200")
            {
                if (ndEcho != null)
                {
                    // A Success child takes priority over any Error nodes.
                    if (ndEcho.SelectSingleNode("Success") != null)
                    {
                        ResResponse = "SUCCESS:";
                        ResponseSts = 1;
                    }
                    else
                    {
                        XmlNodeList xList1;
                        if (Mode == "N")
                            xList1 = xmlResponse.SelectNodes("OTA_HotelResNotifRS/Errors/Error");
                        else if (Mode == "A")
                            xList1 = xmlResponse.SelectNodes("OTA_HotelResModifyNotifRS/Errors/Error");
                        else
                            xList1 = xmlResponse.SelectNodes("OTA_CancelRS/Errors/Error");

                        // Each Error node sets the status to 2 and appends its Code, Type,
                        // RecordID, Status and ShortText attributes when present; without Error
                        // nodes ResponseSts keeps its earlier value.
                        foreach (XmlNode o in xList1)
                        {
                            ResponseSts = 2;
                            if (o.Attributes.GetNamedItem("Code") != null)
                                ResResponse = ResResponse + "ERROR Code:" + o.Attributes.GetNamedItem("Code").InnerText;
                            if (o.Attributes.GetNamedItem("Type") != null)
                                ResResponse = ResResponse + "ERROR Type:" + o.Attributes.GetNamedItem("Type").InnerText;
                            if (o.Attributes.GetNamedItem("RecordID") != null)
                                ResResponse = ResResponse + "ERROR Record Id:" + o.Attributes.GetNamedItem("RecordID").InnerText;
                            if (o.Attributes.GetNamedItem("Status") != null)
                                ResResponse = ResResponse + "ERROR Status:" + o.Attributes.GetNamedItem("Status").InnerText;
                            if (o.Attributes.GetNamedItem("ShortText") != null)
                                ResResponse = ResResponse + "ERROR Text:" + o.Attributes.GetNamedItem("ShortText").InnerText;
                        }
                    }
                }
            }
            else
                ResponseSts = 9;

            // With code 200 but no matching root, the status stays as set by an earlier call,
            // which is 0 on a fresh page.
            return ResponseSts;

        }

        /// <summary>
        /// Sends a failure mail using the mail settings loaded by fnCreateGDSData and the
        /// reservation fields read from the request. The route depends on isTls and AuthUserID, and
        /// any exception is logged rather than raised.
        /// </summary>
        private void SendMail(string ErrMsg, string WPosting)
        {
            try
            {
                WinMail.ClsMail ObjMail = new WinMail.ClsMail();
                string failedBkgDetail = "";
                string strSub;

                // A non-empty WPosting replaces the error message, so callers passing the response
                // XML get it as the failure reason.
                if (WPosting.Trim().Length > 0)
                {
                    ErrMsg = WPosting;
                }
                failedBkgDetail = ErrMsg;
                strSub = "STAAH Reservation failed to create in PMS";
                // Any isTls other than 2 uses CDO when a user name is set and the plain mail
                // helper otherwise.
                if (isTls != "2")
                {
                    if (AuthUserID.Trim().Length > 0)
                    {
                        mailAuth = false;
                        if (authenInd == 1)
                            mailAuth = true;
                        // CDO configuration fields are set by their schema names; smtpauthenticate
                        // gets the mailAuth flag derived from authenInd.
                        CDO.Configuration objPagerConfig = new CDO.Configuration();
                        objPagerConfig.Fields["http://schemas.microsoft.com/cdo/configuration/smtpserver"].Value = SMTPIP;
                        objPagerConfig.Fields["http://schemas.microsoft.com/cdo/configuration/sendusing"].Value = 2;
                        objPagerConfig.Fields["http://schemas.microsoft.com/cdo/configuration/smtpserverport"].Value = SMTPPort;
                        objPagerConfig.Fields["http://schemas.microsoft.com/cdo/configuration/sendusername"].Value = AuthUserID;
                        objPagerConfig.Fields["http://schemas.microsoft.com/cdo/configuration/sendpassword"].Value = AuthPwd;
                        objPagerConfig.Fields["http://schemas.microsoft.com/cdo/configuration/smtpauthenticate"].Value = mailAuth;
                        if (SSLInd == 1)
                            objPagerConfig.Fields["http://schemas.microsoft.com/cdo/configuration/smtpusessl"].Value = true;
                        else
                            objPagerConfig.Fields["http://schemas.microsoft.com/cdo/configuration/smtpusessl"].Value = false;
                        // Walks every field and assigns the same values again by name; fields not
                        // named in the switch are left unchanged.
                        var c = objPagerConfig.Fields.Count;
                        for (int i = 0; i < c; i++)
                        {
                            switch (objPagerConfig.Fields[i].Name)
                            {
                                case "http://schemas.microsoft.com/cdo/configuration/smtpserver":
                                    objPagerConfig.Fields[i].Value = SMTPIP;
                                    break;
                                case "http://schemas.microsoft.com/cdo/configuration/sendusing":
                                    objPagerConfig.Fields[i].Value = 2;
                                    break;
                                case "http://schemas.microsoft.com/cdo/configuration/sendusername":
                                    objPagerConfig.Fields[i].Value = AuthUserID;
                                    break;
                                case "http://schemas.microsoft.com/cdo/configuration/sendpassword":
                                    objPagerConfig.Fields[i].Value = AuthPwd;
                                    break;
                                case "http://schemas.microsoft.com/cdo/configuration/smtpserverport":
                                    objPagerConfig.Fields[i].Value = SMTPPort;
                                    break;
                                case "http://schemas.microsoft.com/cdo/configuration/smtpusessl":
                                    if (SSLInd == 1)
                                        objPagerConfig.Fields[i].Value = true;
                                    else
                                        objPagerConfig.Fields[i].Value = false;
                                    break;
                            }
                        }

                        // Update commits the field changes before the configuration is attached to
                        // the message.
                        objPagerConfig.Fields.Update();
                        Message objMessage = new Message();
                        objMessage.Configuration = objPagerConfig;
                        objMessage.MimeFormatted = true;


                        objMessage.From = FromEmailID;
                        objMessage.To = ToEmailID;
                        objMessage.Subject = strSub;
                        // The HTML body comes from fnBuildFailureMail, which also resets lcResSts
                        // as a side effect.
                        objMessage.HTMLBody = fnBuildFailureMail(failedBkgDetail, resMode);

                        objMessage.Send();
                    }
                    else
                    {

                        // Without a user name the message is logged first and then sent as plain
                        // text.
                        LogFileErr(Environment.NewLine + "MAIN ELSE ERROR MESSAGE" + ErrMsg);
                        // Since failedBkgDetail already holds the message, the body contains it,
                        // then Error: and a newline, then the message again.
                        failedBkgDetail = failedBkgDetail + "Error:" + Environment.NewLine + ErrMsg;

                        // No mail is sent when there is no recipient address.
                        if (ToEmailID.Trim().Length > 0)
                        {
                            
                            ObjMail.wMail(SMTPIP.Trim(), SMTPPort, FromEmailID, ToEmailID, "STAAH Reservation failed to create in PMS", failedBkgDetail.Trim());
                        }

                    }

                }
                else
                {
                    // The isTls value 2 uses SmtpClient; an empty or malformed address makes the
                    // MailMessage constructor throw into the catch below.
                    var bodyss = fnBuildFailureMail(failedBkgDetail, resMode);
                    MailMessage mail = new MailMessage(FromEmailID, ToEmailID);


                    mail.Subject = strSub;
                    mail.IsBodyHtml = true;

                    //Create a version of your mail in HTML
                    AlternateView av = AlternateView.CreateAlternateViewFromString(bodyss, null, "text/html");
                    mail.AlternateViews.Add(av);

                    SmtpClient smtp = new SmtpClient(SMTPIP.Trim(), SMTPPort);
                    smtp.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                    // Credentials are set even when the user name is empty, and SSL is enabled
                    // regardless of SSLInd.
                    smtp.Credentials = new NetworkCredential(AuthUserID, AuthPwd);
                    smtp.EnableSsl = true;
                    // The process-wide protocol and certificate callback are set again before
                    // sending.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };

                    smtp.Send(mail);
                    smtp.Dispose();
                    mail.Dispose();
                }
            }
            catch (Exception ex)
            {

                // The log label depends on isTls being exactly 1, even though this route was
                // chosen by the value 2.
                if (isTls == "1")
                    LogFileErr("Error in TLS MAIL:" + ex.Message);
                else
                LogFileErr("Error in CDO MAILLOG:" + ex.Message);

            }
        }


        /// <summary>
        /// Builds the HTML body of the failure mail from the reason and the reservation fields
        /// stored on the page. It also sets the lcResSts field, and on any exception it returns
        /// what was built so far.
        /// </summary>
        public string fnBuildFailureMail(string failedRsn, string strMode)
        {


            StringBuilder strMessageTxt = new StringBuilder();
            string strSubj = "";
            try
            {
                // Two known internal texts are replaced by short messages before being shown.
                if (failedRsn.Contains("Reservation Error:CR_RES table doesn't have a row in wsCrsBooking method at"))
                    failedRsn = "Reservation Error.";
                else if(failedRsn.Contains("Block Rooms not available"))
                    failedRsn = "Block Rooms not available in TA";

                // C gives the cancel subject; every other mode gives the create subject.
                if (strMode == "C")
                    strSubj = "Staah Reservation failed to cancel in PMS";
                else
                    strSubj = "Staah Reservation failed to create in PMS";

                // Connection and timeout reasons clear lcResSts, which adds the Additional Info
                // row saying the booking will be processed later; any other reason sets it to 1.
                if (failedRsn.Trim().ToUpper().Contains("PMS PROPERTY CONNECTION FAILED") || failedRsn.Trim().ToUpper().Contains("TIMEOUT EXPIRED") || failedRsn.Trim().ToUpper().Contains("DEADLOCKED ON LOCK RESOURCES") || failedRsn.Trim().ToUpper().Contains("THE UNDERLYING CONNECTION WAS CLOSED") || failedRsn.Trim().ToUpper().Contains("THE OPERATION HAS TIMED OUT"))
                    lcResSts = "";
                else
                    lcResSts = "1";
                // The body is a 600 pixel table: a header block with message and reason, then
                // five-column rows of reservation details.
                strMessageTxt
                    .Append("<table style='width:600px;font-size:13px;'>" +
                    "<tr>" +
                    "<td colspan='5' style='padding-bottom:20px'>" +
                    "<table style='width:100%;font-size:13px;text-align:left;'>" +
                    "<tr>" +
                    "<td style='font-weight:bold'>Message: </td>" +
                    "<td>" + strSubj + "</td></tr>" +
                    "<tr><td style='font-weight:bold'>Failure reason: </td>" +
                    "<td>" + failedRsn + ".</td></tr>");
                if (lcResSts == "")
                    strMessageTxt
                        .Append("<tr><td style='font-weight:bold'>Additional Info: </td>" +
                        "<td>The system will process the booking in PMS when the issue is resolved</td></tr>");

                // The guest name and reservation number come from page fields set while parsing
                // the request.
                strMessageTxt
                    .Append("</table>" +
                    "</td></tr>" +
                    "<tr><td colspan='5' style='font-weight:bold;padding-bottom:20px;text-align:center;'>Reservation Details</td></tr>" +
                    "<tr>" +
                    "<td style='font-weight:bold'>Guest Name:</td>" +
                    "<td colspan='4'>" + gstNm + "</td>" +
                    "</tr>" +
                    "<tr>" +
                    "<td style='font-weight:bold'>Staah Res. No.:</td>" +
                    "<td>" + StaahCRSNo + "</td>");

                strMessageTxt
                    .Append("<td style='width=30px;'></td>");
                strMessageTxt.Append("<td style='font-weight:bold;padding-left:10px;'>OTA Voucher No.:</td>" +
                    "<td> " + OTAVocNo + "</td>" +
                    "</tr>");
                strMessageTxt.Append("<tr>" +
                    "<td style='font-weight:bold'>Room Type:</td>" +
                    "<td>" + rmType + "</td>" +
                    "<td style='width=30px;'></td>" +
                    "<td style='font-weight:bold;padding-left:10px;'>Rate Type: </td>" +
                    "<td>" + rtType + "</td>" +
                    "</tr>");

                strMessageTxt.Append("<tr>" +
                    "<td style='font-weight:bold'>Check-in: </td>" +
                    "<td>" + chkIn + "</td>" +
                    "<td style='width=30px;'></td>" +
                    "<td style='font-weight:bold;padding-left:10px;'>Check-Out:</td>" +
                    "<td>" + chkOut + "</td>" +
                    "</tr>");

                strMessageTxt.Append("<tr>" +
                    "<td style='font-weight:bold'>Hotel Code/Name:</td>" +
                    "<td>" + HotelName + "</td>" +
                    "<td style='width=30px;'></td>" +
                    "<td style='font-weight:bold;padding-left:10px;'>Booking Recd. On:</td>" +
                    "<td>" + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss") + "</td>" +
                    "</tr>");

                strMessageTxt.Append("<tr><td colspan='5' style='padding-top:40px'>" + "Note: This is a system generated email " + "</td></tr>" + " </table>");
            }
            catch (Exception)
            {
            }
            return strMessageTxt.ToString();
        }



        /// <summary>
        /// Builds the reply XML for a processed reservation, saves it as a RESPOST file and returns
        /// it. For new or modified bookings it creates a Success response carrying both reservation
        /// ids, and for cancels it returns the response unchanged. On any exception it logs and
        /// returns whatever reply text was set by then.
        /// </summary>
        private string crFindResDetail_Sth(string resXML, string CHMGRType, string HotelCode, string curDateTime, string LocCompID)
        {
            string EchoToken = "";
            string crsNo = "";
            string chnlMgrCRSNo = "";
            StringReader theReader = new StringReader(resXML);
            DataSet theDataSet = new DataSet();
            theDataSet.ReadXml(theReader);

            string strType = crFindMode(theDataSet.Tables[0].TableName, true);
            string strResRS = "";
            string Rstimestamp = "";
            // The time parts are not zero-padded; this fallback is replaced when curDateTime is
            // not empty.
            string strLogPostData = System.DateTime.Now.ToString("yyyyMMdd") + System.DateTime.Now.Hour.ToString() + System.DateTime.Now.Minute.ToString() + System.DateTime.Now.Second.ToString(); ;

            try
            {
                // The root table must have EchoToken and TimeStamp columns; otherwise the indexer
                // throws, the catch logs it and an empty string is returned.
                EchoToken = theDataSet.Tables[0].Rows[0]["EchoToken"].ToString().Trim();
                Rstimestamp = theDataSet.Tables[0].Rows[0]["TimeStamp"].ToString().Trim();
                if (strType != "C")
                {
                    // Without HotelReservationID rows strResRS stays empty, the later LoadXml
                    // throws and an empty string is returned.
                    if (theDataSet.Tables["HotelReservationID"].Rows.Count != 0)
                    {
                        for (int i = 0; i < theDataSet.Tables["HotelReservationID"].Rows.Count; i++)
                        {
                            if (theDataSet.Tables["HotelReservationID"].Rows[i]["ResID_Type"].ToString().Trim() == "3")
                                crsNo = theDataSet.Tables["HotelReservationID"].Rows[i]["ResID_Value"].ToString().Trim();
                            if (theDataSet.Tables["HotelReservationID"].Rows[i]["ResID_Type"].ToString().Trim() == "8")
                                chnlMgrCRSNo = theDataSet.Tables["HotelReservationID"].Rows[i]["ResID_Value"].ToString().Trim();
                        }
                        XmlDocument xmlreqst = new XmlDocument();
                        // With no child nodes yet the reference node is null, and InsertBefore
                        // then adds the declaration at the end, which makes it the first node.
                        XmlProcessingInstruction pi = xmlreqst.CreateProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                        xmlreqst.InsertBefore(pi, xmlreqst.ChildNodes[0]);

                        // The root is always OTA_HotelResNotifRS, also when the mode is A.
                        XmlElement bodyNode = xmlreqst.CreateElement("OTA_HotelResNotifRS");
                        bodyNode.SetAttribute("ResResponseType", "Committed");
                        bodyNode.SetAttribute("EchoToken", EchoToken);
                        bodyNode.SetAttribute("TimeStamp", Rstimestamp);
                        bodyNode.SetAttribute("Target", "Production");
                        bodyNode.SetAttribute("Version", "1.000");
                        xmlreqst.AppendChild(bodyNode);

                        XmlElement Successnode = xmlreqst.CreateElement("Success");
                        bodyNode.AppendChild(Successnode);

                        XmlElement input2 = xmlreqst.CreateElement("HotelReservations");
                        bodyNode.AppendChild(input2);

                        XmlElement input3 = xmlreqst.CreateElement("HotelReservation");
                        input2.AppendChild(input3);

                        XmlElement input4 = xmlreqst.CreateElement("ResGlobalInfo");
                        input3.AppendChild(input4);

                        XmlElement ResIDsnode = xmlreqst.CreateElement("HotelReservationIDs");
                        input4.AppendChild(ResIDsnode);

                        // The type 8 id is written before the type 3 id, using the values taken
                        // from the response rows above.
                        XmlElement ResIDnode = xmlreqst.CreateElement("HotelReservationID");
                        ResIDnode.SetAttribute("ResID_Type", "8");
                        ResIDnode.SetAttribute("ResID_Value", chnlMgrCRSNo);
                        ResIDsnode.AppendChild(ResIDnode);

                        ResIDnode = xmlreqst.CreateElement("HotelReservationID");
                        ResIDnode.SetAttribute("ResID_Type", "3");
                        ResIDnode.SetAttribute("ResID_Value", crsNo);
                        ResIDsnode.AppendChild(ResIDnode);

                        // InnerXml of the document includes the declaration, so the returned text
                        // starts with it.
                        strResRS = xmlreqst.InnerXml;

                    }
                }
                else if (strType == "C")
                {
                    // The cancel response is returned as received; the catch below still returns
                    // it if reading the ids fails.
                    strResRS = resXML;
                    if (theDataSet.Tables["UniqueID"].Rows.Count != 0)
                    {
                        // Only rows 0 and 1 are checked, so a cancel response with a single
                        // UniqueID row throws on the second lookup.
                        if (theDataSet.Tables["UniqueID"].Rows[0]["Type"].ToString().Trim() == "14")
                            chnlMgrCRSNo = theDataSet.Tables["UniqueID"].Rows[0]["ID"].ToString().Trim();
                        if (theDataSet.Tables["UniqueID"].Rows[1]["Type"].ToString().Trim() == "10")
                            crsNo = theDataSet.Tables["UniqueID"].Rows[1]["ID"].ToString().Trim();
                    }
                }
                else
                {
                    if (theDataSet.Tables["UniqueID"].Rows.Count != 0)
                    {
                        for (int i = 0; i < theDataSet.Tables["UniqueID"].Rows.Count; i++)
                        {
                            if (theDataSet.Tables["UniqueID"].Rows[i]["Type"].ToString().Trim() == "10")
                                crsNo = theDataSet.Tables["UniqueID"].Rows[i]["ID"].ToString().Trim();
                            if (theDataSet.Tables["UniqueID"].Rows[i]["Type"].ToString().Trim() == "14")
                                chnlMgrCRSNo = theDataSet.Tables["UniqueID"].Rows[i]["ID"].ToString().Trim();
                        }
                    }
                }

                if (curDateTime != "")
                {
                    DateTime dtime = Convert.ToDateTime(curDateTime);
                    strLogPostData = dtime.ToString("yyyyMMddHHmmss");
                }

                // Slashes in the id become dashes before it goes into the file name.
                if (chnlMgrCRSNo.Contains("/"))
                {
                    chnlMgrCRSNo = chnlMgrCRSNo.Replace("/", "-");
                }

                string Mon_Yr = System.DateTime.Now.ToString("yyyyMMdd").Substring(0, 6);
                xmlResponse = new XmlDocument();
                // An empty strResRS throws here and ends in the catch, so no file is written for
                // it.
                xmlResponse.LoadXml(strResRS);
                xmlResponse.Save(System.AppDomain.CurrentDomain.BaseDirectory + "\\XmlFiles\\ReservationXml\\RES_" + Mon_Yr + "\\RESPOST_" + CHMGRType + "_" + fnFileNamePart(HotelCode) + "_" + LocCompID + "_" + strType + "_" + fnFileNamePart(chnlMgrCRSNo) + "_" + strLogPostData + ".xml");
            }
            catch (Exception e)
            {
                LogFileErr("Resp Error:-" + e.ToString());
            }
            return strResRS;
        }

        /// <summary>
        /// Replaces each character that the platform forbids in file names with a dash; for example
        /// on Windows AB/12:3 becomes AB-12-3. Null and empty values are returned unchanged.
        /// </summary>
        private static string fnFileNamePart(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            foreach (char c in Path.GetInvalidFileNameChars())
                value = value.Replace(c, '-');
            return value;
        }

        //Flush data in file
        public void LogFileErr(string Logerrors)
        {
            // Every message goes to one file, InvSyncLog.txt, under LogFile in the application
            // base folder.
            string LogPath = System.AppDomain.CurrentDomain.BaseDirectory + "/LogFile";
            string LogFilePath = System.AppDomain.CurrentDomain.BaseDirectory + "/LogFile/InvSyncLog.txt";
            try
            {
                // Locking on the interned path string makes all callers in the process that use
                // this path write one at a time.
                lock (String.Intern(LogPath))
                {
                    if (Directory.Exists(LogPath) == false)
                    {
                        Directory.CreateDirectory(LogPath);
                    }
                    if (!File.Exists(LogFilePath))
                    {
                        // A new file starts with a header of its own write time and path, followed
                        // by the message.
                        using (StreamWriter sw = File.CreateText(LogFilePath))
                        {
                            sw.WriteLine(File.GetLastWriteTime(LogFilePath) + Environment.NewLine + LogFilePath + Environment.NewLine + Logerrors);
                        }
                    }
                    else
                        File.AppendAllText(LogFilePath, "Date :" + DateTime.Now.ToString() + Environment.NewLine + Logerrors);
                }

            }
            catch (Exception)
            {

            }
        }




    }
}
