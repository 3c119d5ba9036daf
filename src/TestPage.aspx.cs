/*
 * Lets an operator push inventory or rate messages for one hotel of the configured company. On
 * first load both drop-downs are filled from YYINTM0100 rows for CompID. Each button handler takes
 * the selected CM_HOTEL_ID, reads that hotel's active row through the main connection, builds a
 * connection string from its columns, and passes it with WIN_PROP_ID, CM_ID and the hotel id to a
 * class chosen by CM_ID. An empty returned string is reported as success, and any other text is
 * shown in a browser alert, with LogFileErr recording step markers to a text file along the way.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;
using System.IO;

using System.Configuration;

using System.Security.Cryptography;
using System.Net.Mail;

using wsInit;
using ChannelManagerLib;

using System.Xml.Serialization;



namespace ChannelManagerPortal
{
    public partial class TestPage : System.Web.UI.Page
    {
        #region "Page Load"
        protected void Page_Load(object sender, EventArgs e)
        {
            clsDbUtil dbUtil;
            string compID;
            string CrPid;
            DataTable dtPid;

            dbUtil = new clsDbUtil();
            // This read happens before the try block, so a missing CompID key throws from here
            // rather than being logged.
            compID = ConfigurationManager.AppSettings["CompID"].Trim();

            #region "Default Value Fill"
            try
            {
                // Binding only on the first request lets view state keep the lists and their
                // selections; rebinding on postback would replace the choice the click handlers
                // read.
                if (!IsPostBack)
                {
                    dbUtil.wsOpenConnectionMain();

                    // The constant first SELECT adds a placeholder row with an empty PID, which
                    // the handlers treat as no hotel chosen; each real entry reads like Name - W1
                    // - H7 - STH, built from COMPANY_NM, WIN_PROP_ID, CM_HOTEL_ID and CM_ID.
                    CrPid = "SELECT '' AS PID, '<-SELECT-> ' AS PNM UNION SELECT CM_HOTEL_ID AS PID, RTRIM(COMPANY_NM) + ' - ' + WIN_PROP_ID + ' - ' + RTRIM(CM_HOTEL_ID) + ' - ' +  CM_ID AS PNM  FROM YYINTM0100 WHERE COMPANY_ID=@CompID ";
                    dtPid = dbUtil.wsGetRowsMain(CrPid, new SqlParameter("@CompID", compID));

                    dbUtil.wsCloseConnectionMain();

                    // Because of the placeholder row, this count is at least one whenever the
                    // query succeeds.
                    if (dtPid.Rows.Count > 0)
                    {
                        ddlHCode.DataSource = dtPid;
                        ddlHCode.DataValueField = dtPid.Columns[0].ToString();
                        ddlHCode.DataTextField = dtPid.Columns[1].ToString();
                        ddlHCode.DataBind();

                        // The rate list is bound to the same table, so both sections offer the
                        // same hotels.
                        ddlHCodeRate.DataSource = dtPid;
                        ddlHCodeRate.DataValueField = dtPid.Columns[0].ToString();
                        ddlHCodeRate.DataTextField = dtPid.Columns[1].ToString();
                        ddlHCodeRate.DataBind();

                    }
                }

            }
            catch (Exception exc)
            {
                // Closing here releases the main connection if the query fails after opening; the
                // error is logged and the page renders with unfilled lists.
                dbUtil.wsCloseConnectionMain();
                LogFileErr(exc.ToString());
            }
            #endregion
        }
        #endregion

        protected void btnPartialInvPost_Click(object sender, EventArgs e)
        {
            try
            {
                #region "Variable"
                string strHotelCd = "";
                string strCnMgr = "";
                string strWinHC = "";

                string sSql;

                clsDbUtil dbUtil = new clsDbUtil();
                string compID = ConfigurationManager.AppSettings["CompID"].Trim();
                #endregion

                #region "Logic"
                // An empty value means the placeholder is selected, and the handler then ends
                // without any message.
                strHotelCd = ddlHCode.SelectedValue.Trim();

                LogFileErr("Step 1:strHotelCd:-" + strHotelCd);
                if (strHotelCd != "")
                {
                    // A_IND=1 restricts the lookup to active rows; if several rows match, only the
                    // first one returned is used.
                    sSql = "SELECT SR_N,DB_N,US_ID,US_PS,CM_ID,WIN_PROP_ID FROM YYINTM0100 WHERE COMPANY_ID=@CompID AND CM_HOTEL_ID=@HotelCd AND A_IND=1";

                    dbUtil.wsOpenConnectionMain();
                    DataTable dtXml = dbUtil.wsGetRowsMain(sSql, new SqlParameter("@CompID", compID), new SqlParameter("@HotelCd", strHotelCd));
                    
                    LogFileErr("Step2:crSql:-" + sSql); 
                    // The main connection is finished with here; the push itself works from the
                    // per-hotel string that is set in wsConString below.
                    dbUtil.wsCloseConnectionMain();

                    if (dtXml.Rows.Count > 0)
                    {
                        // For SR_N srv1 and DB_N hdb this yields Server=srv1;Database=hdb;UID
                        // =...;Pwd=... followed by pooling, a 900-second connect timeout and MARS,
                        // which permits several open readers on one connection.
                        dbUtil.wsConString = "Server=" + dtXml.Rows[0]["SR_N"].ToString().Trim() + ";Database=" + dtXml.Rows[0]["DB_N"].ToString().Trim() + ";UID =" + dtXml.Rows[0]["US_ID"].ToString().Trim() + "; Pwd=" + dtXml.Rows[0]["US_PS"].ToString().Trim() + ";Max pool size=100;Pooling=yes;Connection Timeout=900;MultipleActiveResultSets=true;";
                        strCnMgr = dtXml.Rows[0]["CM_ID"].ToString().Trim();
                        strWinHC = dtXml.Rows[0]["WIN_PROP_ID"].ToString().Trim();
                    }
                    else
                    {
                        // When there is no active row for this company and hotel, the handler
                        // returns with no alert shown.
                        return;
                    }
                    LogFileErr("Step3:");

                    string result="";

                        // CM_ID picks the route: STH uses the STH classes, STM and SYN are refused
                        // with a message, and every other value goes to the CHMGR classes.
                        if (strCnMgr == "STH")
                        {
                            GetInventorySTH sthInv = new GetInventorySTH();
                            sthInv.crConString = dbUtil.wsConString;
                        LogFileErr("Step4:");

                        // When checked, the full inventory is posted through the method given F;
                        // when unchecked, the separate partial method is called.
                        if (chkFullInv.Checked)
                            result = sthInv.crInvSTH(strWinHC, strCnMgr, strHotelCd, "F");
                        else
                            result = sthInv.crInvSTHPartial(strWinHC, strCnMgr, strHotelCd);

                    }
                        else if (strCnMgr == "STM" || strCnMgr == "SYN")
                        {
                            result = "Inventory is not posted from here for " + strCnMgr;
                        }
                        else
                        {
                            GetInventoryCHMGR chmgInv = new GetInventoryCHMGR();
                            chmgInv.crConString = dbUtil.wsConString;

                        if (chkFullInv.Checked)
                            result = chmgInv.crInvCHMGR(strWinHC, strCnMgr, strHotelCd, "F");
                        else
                            result = chmgInv.crInvCHMGRPartial(strWinHC, strCnMgr, strHotelCd);
                        }
                    // The called methods report success by returning an empty string; any other
                    // text is treated as the message to show.
                    if (result=="")
                    {
                        ScriptManager.RegisterClientScriptBlock(this.btnRateMsg, typeof(string), "alert", "alert('Inventory Posted Successfully');", true);
                    }
                    else
                    {
                        // JavaScriptStringEncode escapes quotes and line breaks, so a message
                        // containing an apostrophe cannot end the alert string early.
                        ScriptManager.RegisterClientScriptBlock(this.btnRateMsg, typeof(string), "alert", "alert('" + HttpUtility.JavaScriptStringEncode(result) + "');", true);

                    }
                }
                    #endregion
            }
            catch (Exception exc)
            {
                // Rethrows with the original exception's full ToString text (type, message and
                // stack) as the new message; the original is not attached as InnerException.
                throw new Exception(exc.ToString());
            }
        }

        #region "Error Log File"
        /// <summary>
        /// Appends a message to LogFile/InvSyncLog.txt under the application base directory,
        /// creating the folder and file on first use; every exception is swallowed so logging never
        /// stops the caller.
        /// </summary>
        public void LogFileErr(string Logerrors)
        {
            string docPath = AppDomain.CurrentDomain.BaseDirectory + "/LogFile";

            string sFile = AppDomain.CurrentDomain.BaseDirectory + "/LogFile/InvSyncLog.txt";

            try
            {
                // String.Intern returns one shared instance for equal text, so every call in the
                // process locks the same object and concurrent requests write one at a time.
                lock (String.Intern(docPath))
                {
                    if (!Directory.Exists(docPath))
                        Directory.CreateDirectory(docPath);

                    if (!File.Exists(sFile))
                    {
                        // The first entry is headed with the new file's write time and its path;
                        // later entries are prefixed with Date : and the current time.
                        using (StreamWriter sw = File.CreateText(sFile))
                            sw.WriteLine(File.GetLastWriteTime(sFile) + Environment.NewLine + sFile + Environment.NewLine + Logerrors);
                    }
                    else
                        File.AppendAllText(sFile, "Date :" + DateTime.Now.ToString() + Environment.NewLine + Logerrors);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        /// <summary>
        /// Follows the same flow as the inventory handler, but is driven by ddlHCodeRate and
        /// chkFullRate and calls the rate message classes instead.
        /// </summary>
        protected void btnRateMsg_Click(object sender, EventArgs e)
        {
            try
            {
                #region "Variable"
                string strHotelCd = "";
                string strCnMgr = "";
                string strWinHC = "";

                string sSql;

                clsDbUtil dbUtil = new clsDbUtil();
                string compID = ConfigurationManager.AppSettings["CompID"].Trim();
                #endregion

                #region "Logic"
                strHotelCd = ddlHCodeRate.SelectedValue.Trim();

                LogFileErr("Step 1:strHotelCd:-" + strHotelCd);

                if (strHotelCd != "")
                {
                    sSql = "SELECT SR_N,DB_N,US_ID,US_PS,CM_ID,WIN_PROP_ID FROM YYINTM0100 WHERE COMPANY_ID=@CompID AND CM_HOTEL_ID=@HotelCd AND A_IND=1";

                    dbUtil.wsOpenConnectionMain();

                    DataTable dtXml = dbUtil.wsGetRowsMain(sSql, new SqlParameter("@CompID", compID), new SqlParameter("@HotelCd", strHotelCd));

                    LogFileErr("Step2:crSql:-" + sSql); 
                    dbUtil.wsCloseConnectionMain();

                    if (dtXml.Rows.Count > 0)
                    {
                        dbUtil.wsConString = "Server=" + dtXml.Rows[0]["SR_N"].ToString().Trim() + ";Database=" + dtXml.Rows[0]["DB_N"].ToString().Trim() + ";UID =" + dtXml.Rows[0]["US_ID"].ToString().Trim() + "; Pwd=" + dtXml.Rows[0]["US_PS"].ToString().Trim() + ";Max pool size=100;Pooling=yes;Connection Timeout=900;MultipleActiveResultSets=true;";
                        strCnMgr = dtXml.Rows[0]["CM_ID"].ToString().Trim();
                        strWinHC = dtXml.Rows[0]["WIN_PROP_ID"].ToString().Trim();
                    }
                    else
                    {
                        return;
                    }
                    LogFileErr("Step3:");

                    string result = "";

                        if (strCnMgr == "STH")
                        {
                            GetRateMsgSTH sthRate = new GetRateMsgSTH();
                            sthRate.crConString = dbUtil.wsConString;

                        LogFileErr("Step4:");
                        // The STH route and the default route each use one method for either mode,
                        // passing F when the box is checked and an empty string otherwise.
                        if (chkFullRate.Checked)
                            result = sthRate.crRateMsgSTH(strWinHC, strCnMgr, strHotelCd,"F");
                        else
                            result = sthRate.crRateMsgSTH(strWinHC, strCnMgr, strHotelCd,"");
                        }
                        else if (strCnMgr == "STM" || strCnMgr=="SYN")
                        {
                            // As with inventory, STM and SYN hotels are reported rather than
                            // posted.
                            result = "Rate Message is not posted from here for " + strCnMgr;
                        }
                        else
                        {
                            GetRateMsgCHMGR chmgRate = new GetRateMsgCHMGR();
                            chmgRate.crConString = dbUtil.wsConString;

                        LogFileErr("Step4:");

                        if (chkFullRate.Checked)
                            result = chmgRate.crRateMsgCHMGR(strWinHC, strCnMgr, strHotelCd,"F");
                        else
                            result = chmgRate.crRateMsgCHMGR(strWinHC, strCnMgr, strHotelCd,"");
                        }

                    if (result == "")
                    {
                        ScriptManager.RegisterClientScriptBlock(this.btnRateMsg, typeof(string), "alert", "alert('Rate Message Posted Successfully');", true);
                    }
                    else
                    {
                        ScriptManager.RegisterClientScriptBlock(this.btnRateMsg, typeof(string), "alert", "alert('" + HttpUtility.JavaScriptStringEncode(result) + "');", true);

                    }
                }
                #endregion

            }
            catch (Exception exc)
            {
        // This is the same rethrow as in the inventory handler: the full original text becomes the
        // message, with no inner exception.
        throw new Exception(exc.ToString());
            }
        }
    }
}
