// Stand-in for the ChannelManagerLib library, which can't be had here: books channel reservations
// into the PMS tables of the hotel database (stubs/data/Pms.sql), records the GDS log and posts
// inventory and rates to the channel manager.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Net.Mail;
using System.Text;
using System.Xml;
using wsInit;

namespace ChannelManagerLib
{
    #region "PMS database"
    public class clsPmsDb
    {
        public string crConString { get; set; }

        // Runs wSql with @p0, @p1, ... bound to wArgs and returns the first result set.
        protected DataTable fnRows(string wSql, params object[] wArgs)
        {
            using (SqlConnection wCon = new SqlConnection(crConString))
            using (SqlCommand wCmd = fnCommand(wCon, wSql, wArgs))
            {
                wCon.Open();
                DataTable wTbl = new DataTable();
                using (SqlDataReader wRedr = wCmd.ExecuteReader())
                    wTbl.Load(wRedr);
                return wTbl;
            }
        }

        protected string fnValue(string wSql, params object[] wArgs)
        {
            DataTable wTbl = fnRows(wSql, wArgs);
            return wTbl.Rows.Count > 0 ? Convert.ToString(wTbl.Rows[0][0]).Trim() : "";
        }

        protected int fnExec(string wSql, params object[] wArgs)
        {
            using (SqlConnection wCon = new SqlConnection(crConString))
            using (SqlCommand wCmd = fnCommand(wCon, wSql, wArgs))
            {
                wCon.Open();
                return wCmd.ExecuteNonQuery();
            }
        }

        private static SqlCommand fnCommand(SqlConnection wCon, string wSql, object[] wArgs)
        {
            SqlCommand wCmd = new SqlCommand(wSql, wCon);
            for (int i = 0; i < wArgs.Length; i++)
                wCmd.Parameters.AddWithValue("@p" + i, wArgs[i] ?? DBNull.Value);
            return wCmd;
        }

        protected static string fnDate(string wText)
        {
            return Convert.ToDateTime(wText, CultureInfo.InvariantCulture).ToString("yyyy/MM/dd");
        }

        protected static string fnNow()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        protected static XmlElement fnAdd(XmlElement wParent, string wName, params string[] wAttrs)
        {
            XmlElement wEle = wParent.OwnerDocument.CreateElement(wName);
            for (int i = 0; i + 1 < wAttrs.Length; i += 2)
                wEle.SetAttribute(wAttrs[i], wAttrs[i + 1]);
            wParent.AppendChild(wEle);
            return wEle;
        }
    }
    #endregion

    #region "GDS log"
    public class clsGDSInterSTH : clsPmsDb
    {
        public void UpdateGDSData(string wCompID, string wCmID, string wHotelCd, string wLogDt, int wSNo, int wSts, string wMsg, string wUId, bool wPosted, int wCount, int wGdsSNo, string wUniqueId, int wRetry)
        {
            fnExec("UPDATE YYINTT0100 SET STS_IND=@p0, STS_MSG=@p1, U_BY=@p2 WHERE COMPANY_ID=@p3 AND INT_HOTEL_ID=@p4 AND CM_ID=@p5 AND LOG_DT=@p6 AND S_NO=@p7",
                wSts, wMsg, wUId, wCompID, wHotelCd, wCmID, wLogDt, wSNo);
        }

        public void UpdateGDSLog(string wCompID, string wCmID, string wHotelCd, string wLogDt, int wSts, string wRespCde, string wMsg, int wGdsSNo, string wUniqueId)
        {
            fnExec("INSERT INTO YYINTT0101 (COMPANY_ID,CM_ID,INT_HOTEL_ID,LOG_DT,S_NO,STS_IND,RESP_CDE,STS_MSG,WEBREF_1) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)",
                wCompID, wCmID, wHotelCd, wLogDt, wGdsSNo, wSts, wRespCde, wMsg, wUniqueId);
        }
    }

    public class clsGDSInterCHMGR : clsGDSInterSTH
    {
    }
    #endregion

    #region "Reservation"
    public abstract class clsInterBooking : clsPmsDb
    {
        public string crCompanyID { get; set; }
        public string strGdsCode { get; set; }
        public string rosettApiKey { get; set; }
        public string detectLangKey { get; set; }
        public string othLang { get; set; }
        public string crGdsDataDt { get; set; }
        public int crGdsDataSNo { get; set; }
        public string crUId { get; set; }
        public string crGDSCde { get; set; }
        public string crPropID { get; set; }
        public string crLogDt { get; set; }
        public int crGdsSNo { get; set; }
        public string crData { get; set; }
        public string crPostURL { get; set; }
        public string crResMode { get; set; }
        public string crError { get; set; }

        private class clsRefusal : Exception
        {
            public clsRefusal(string wReason) : base(wReason) { }
        }

        // N new, A modify, C cancel.
        protected abstract string fnMode(XmlDocument wDoc);

        // Root of the answer and the kind fnResponseSts reads it as.
        protected abstract string fnAnswerMode(string wMode);

        public bool crProcessBooking(string wXml)
        {
            XmlDocument wDoc = new XmlDocument();
            wDoc.XmlResolver = null;
            wDoc.LoadXml(wXml);
            string wMode = fnMode(wDoc);
            crResMode = fnAnswerMode(wMode);
            crGDSCde = strGdsCode;
            crPropID = fnAttr(wDoc, "BasicPropertyInfo", "HotelCode");
            crLogDt = string.IsNullOrEmpty(crGdsDataDt) ? DateTime.Now.ToString("yyyy/MM/dd") : crGdsDataDt;
            crGdsSNo = crGdsDataSNo;
            crError = "";
            string wChnlId = fnAttr(wDoc, "UniqueID", "ID");
            try
            {
                string wCompID = fnValue("SELECT COMPANY_ID FROM YYINTM0105 WHERE A_ID=@p0 AND CM_ID=@p1 AND A_IND=1", crPropID, strGdsCode);
                if (string.IsNullOrEmpty(crUId))
                    crUId = fnValue("SELECT L_UID FROM YYINTM0101 WHERE COMPANY_ID=@p0 AND CM_ID=@p1 AND A_IND=1", wCompID, strGdsCode);
                crPostURL = fnValue("SELECT POST_URL FROM PMS_CHANNEL WHERE COMPANY_ID=@p0 AND CM_ID=@p1", wCompID, strGdsCode);
                if (wChnlId == "" || wCompID == "" || wMode == "")
                    throw new clsRefusal("Mandatory information missing in request XML");
                string wPmsNo = fnBook(wDoc, wMode, wCompID, wChnlId);
                crData = fnAnswer(wDoc, wChnlId, wPmsNo, "");
                return true;
            }
            catch (Exception ex)
            {
                crError = ex is clsRefusal ? ex.Message : "PMS Property Connection failed - " + ex.Message;
                crData = fnAnswer(wDoc, wChnlId, "", crError);
                return false;
            }
        }

        private string fnBook(XmlDocument wDoc, string wMode, string wCompID, string wChnlId)
        {
            DataTable wOld = fnRows("SELECT PMS_RES_NO,ROOM_TYPE,ARR_DT,DEP_DT,ROOMS,RES_STS FROM PMS_RES WHERE COMPANY_ID=@p0 AND CM_ID=@p1 AND CM_RES_ID=@p2", wCompID, strGdsCode, wChnlId);
            if (wMode == "N" && wOld.Rows.Count > 0)
                throw new clsRefusal("Cannot create Duplicate Booking");
            if (wMode != "N" && wOld.Rows.Count == 0)
                throw new clsRefusal("Reservation does not exist");
            if (wMode != "N" && wOld.Rows[0]["RES_STS"].ToString() == "C")
                throw new clsRefusal("Reservation Already Cancelled");

            string wRoom = "", wPlan = "", wArr = "", wDep = "", wGuest = "";
            int wRooms = 1;
            if (wMode != "C")
            {
                if (wDoc.GetElementsByTagName("RoomStays").Count == 0)
                    throw new clsRefusal("Element Missing - RoomStays");
                wRoom = fnAttr(wDoc, "RoomType", "RoomTypeCode");
                wPlan = fnAttr(wDoc, "RatePlan", "RatePlanCode");
                wGuest = (fnText(wDoc, "GivenName") + " " + fnText(wDoc, "Surname")).Trim();
                if (wRoom == "" || wPlan == "" || wGuest == "" || fnAttr(wDoc, "TimeSpan", "Start") == "" || fnAttr(wDoc, "TimeSpan", "End") == "")
                    throw new clsRefusal("Mandatory information missing in request XML");
                wArr = fnDate(fnAttr(wDoc, "TimeSpan", "Start"));
                wDep = fnDate(fnAttr(wDoc, "TimeSpan", "End"));
                int.TryParse(fnAttr(wDoc, "RoomType", "NumberOfUnits"), out wRooms);
                wRooms = Math.Max(wRooms, 1);
                if (string.CompareOrdinal(wArr, fnValue("SELECT ACC_DT FROM PMS_HOTEL WHERE COMPANY_ID=@p0", wCompID)) < 0)
                    throw new clsRefusal("Arrival Date should be greater than or equal to Account Date");
                int wNights = (int)(Convert.ToDateTime(wDep, CultureInfo.InvariantCulture) - Convert.ToDateTime(wArr, CultureInfo.InvariantCulture)).TotalDays;
                string wRated = fnValue("SELECT COUNT(*) FROM PMS_RATE WHERE COMPANY_ID=@p0 AND ROOM_TYPE=@p1 AND RATE_PLAN=@p2 AND RATE_DT>=@p3 AND RATE_DT<@p4", wCompID, wRoom, wPlan, wArr, wDep);
                if (wNights < 1 || wRated != wNights.ToString())
                    throw new clsRefusal("Tariff Not Available");
            }

            string wPmsNo;
            if (wMode == "N")
            {
                wPmsNo = fnValue("UPDATE PMS_HOTEL SET LAST_RES_NO=LAST_RES_NO+1 WHERE COMPANY_ID=@p0; SELECT LAST_RES_NO FROM PMS_HOTEL WHERE COMPANY_ID=@p0", wCompID);
                fnExec("INSERT INTO PMS_RES (COMPANY_ID,CM_ID,CM_RES_ID,PMS_RES_NO,GUEST_NM,ROOM_TYPE,RATE_PLAN,ARR_DT,DEP_DT,ROOMS,RES_STS) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,'N')",
                    wCompID, strGdsCode, wChnlId, Convert.ToInt32(wPmsNo), wGuest, wRoom, wPlan, wArr, wDep, wRooms);
            }
            else
            {
                DataRow wRow = wOld.Rows[0];
                wPmsNo = wRow["PMS_RES_NO"].ToString();
                fnInventory(wCompID, wRow["ROOM_TYPE"].ToString(), wRow["ARR_DT"].ToString(), wRow["DEP_DT"].ToString(), Convert.ToInt32(wRow["ROOMS"]));
                if (wMode == "C")
                    fnExec("UPDATE PMS_RES SET RES_STS='C' WHERE COMPANY_ID=@p0 AND PMS_RES_NO=@p1", wCompID, Convert.ToInt32(wPmsNo));
                else
                    fnExec("UPDATE PMS_RES SET GUEST_NM=@p0,ROOM_TYPE=@p1,RATE_PLAN=@p2,ARR_DT=@p3,DEP_DT=@p4,ROOMS=@p5,RES_STS='A' WHERE COMPANY_ID=@p6 AND PMS_RES_NO=@p7",
                        wGuest, wRoom, wPlan, wArr, wDep, wRooms, wCompID, Convert.ToInt32(wPmsNo));
            }
            if (wMode != "C")
                fnInventory(wCompID, wRoom, wArr, wDep, -wRooms);
            return wPmsNo;
        }

        // Gives back (wRooms > 0) or takes (wRooms < 0) rooms for the nights from wArr to wDep and marks them changed.
        private void fnInventory(string wCompID, string wRoom, string wArr, string wDep, int wRooms)
        {
            fnExec("UPDATE PMS_INV SET AVAIL=AVAIL+@p0, CHG_IND=1 WHERE COMPANY_ID=@p1 AND ROOM_TYPE=@p2 AND INV_DT>=@p3 AND INV_DT<@p4", wRooms, wCompID, wRoom, wArr, wDep);
        }

        private string fnAnswer(XmlDocument wReq, string wChnlId, string wPmsNo, string wError)
        {
            string wRoot = crResMode == "N" ? "OTA_HotelResNotifRS" : crResMode == "A" ? "OTA_HotelResModifyNotifRS" : "OTA_CancelRS";
            XmlDocument wDoc = new XmlDocument();
            XmlElement wRs = wDoc.CreateElement(wRoot);
            wRs.SetAttribute("EchoToken", wReq.DocumentElement.GetAttribute("EchoToken"));
            wRs.SetAttribute("TimeStamp", wReq.DocumentElement.GetAttribute("TimeStamp"));
            wRs.SetAttribute("Version", "1.0");
            wDoc.AppendChild(wRs);
            if (wError != "")
                fnAdd(fnAdd(wRs, "Errors"), "Error", "Type", "3", "ShortText", wError);
            else if (crResMode == "C")
            {
                fnAdd(wRs, "Success");
                fnAdd(wRs, "UniqueID", "Type", "14", "ID", wChnlId);
                fnAdd(wRs, "UniqueID", "Type", "10", "ID", wPmsNo);
            }
            else
            {
                fnAdd(wRs, "Success");
                XmlElement wIds = fnAdd(fnAdd(fnAdd(fnAdd(wRs, "HotelReservations"), "HotelReservation"), "ResGlobalInfo"), "HotelReservationIDs");
                fnAdd(wIds, "HotelReservationID", "ResID_Type", "8", "ResID_Value", wChnlId);
                fnAdd(wIds, "HotelReservationID", "ResID_Type", "3", "ResID_Value", wPmsNo);
            }
            return wDoc.OuterXml;
        }

        protected static string fnAttr(XmlDocument wDoc, string wTag, string wAttr)
        {
            XmlNodeList wList = wDoc.GetElementsByTagName(wTag);
            return wList.Count > 0 ? ((XmlElement)wList[0]).GetAttribute(wAttr).Trim() : "";
        }

        private static string fnText(XmlDocument wDoc, string wTag)
        {
            XmlNodeList wList = wDoc.GetElementsByTagName(wTag);
            return wList.Count > 0 ? wList[0].InnerText.Trim() : "";
        }
    }

    public class ClsInterSTH : clsInterBooking
    {
        public string crIntrLocOffline { get; set; }
        public string crIntrXmlUtc { get; set; }
        public string crHotelCode { get; set; }

        protected override string fnMode(XmlDocument wDoc)
        {
            switch (wDoc.DocumentElement.GetAttribute("ResStatus"))
            {
                case "Commit": return "N";
                case "Modify": return "A";
                case "Cancel": return "C";
                default: return "";
            }
        }

        // The channel answers every OTA_HotelResNotifRQ with an OTA_HotelResNotifRS.
        protected override string fnAnswerMode(string wMode)
        {
            return "N";
        }
    }

    public class clsInterCHMGR : clsInterBooking
    {
        public string isLangconvert { get; set; }
        public string smResSts { get; set; }
        public string smgstNm { get; set; }
        public string smChnlCRSNo { get; set; }
        public string smrmType { get; set; }
        public string smrtType { get; set; }
        public string smchkIn { get; set; }
        public string smchkOut { get; set; }
        public string smHotelNm { get; set; }

        protected override string fnMode(XmlDocument wDoc)
        {
            switch (wDoc.DocumentElement.Name)
            {
                case "OTA_HotelResNotifRQ": return "N";
                case "OTA_HotelResModifyNotifRQ": return "A";
                case "OTA_CancelRQ": return "C";
                default: return "";
            }
        }

        protected override string fnAnswerMode(string wMode)
        {
            return wMode;
        }

        public void SendMail(string ErrMsg, string WPosting, string SMTPIP, int SMTPPort, bool mailAuth, string AuthUserID, string AuthPwd, string FromEmailID, string ToEmailID, string CC1, string BCC, int SSLInd, string strfile, string isTLS)
        {
            StringBuilder wBody = new StringBuilder();
            wBody.AppendLine("Failure reason: " + (WPosting.Trim().Length > 0 ? WPosting : ErrMsg));
            wBody.AppendLine("Status: " + smResSts);
            wBody.AppendLine("Guest Name: " + smgstNm);
            wBody.AppendLine("Channel Res. No.: " + smChnlCRSNo);
            wBody.AppendLine("Room Type: " + smrmType + "   Rate Type: " + smrtType);
            wBody.AppendLine("Check-in: " + smchkIn + "   Check-Out: " + smchkOut);
            wBody.AppendLine("Hotel Code/Name: " + smHotelNm);
            string wSubject = strfile == "C" ? "Reservation failed to cancel in PMS" : "Reservation failed to create in PMS";
            using (SmtpClient wSmtp = new SmtpClient(SMTPIP.Trim(), SMTPPort))
            using (MailMessage wMsg = new MailMessage(FromEmailID, ToEmailID, wSubject, wBody.ToString()))
            {
                if (CC1.Trim().Length > 0)
                    wMsg.CC.Add(CC1);
                if (BCC.Trim().Length > 0)
                    wMsg.Bcc.Add(BCC);
                wSmtp.EnableSsl = SSLInd == 1 || isTLS == "2";
                if (mailAuth)
                    wSmtp.Credentials = new System.Net.NetworkCredential(AuthUserID, AuthPwd);
                wSmtp.Send(wMsg);
            }
        }
    }
    #endregion

    #region "Inventory and rates"
    public class clsPmsPost : clsPmsDb
    {
        // Posts the hotel's inventory ("INV") or rates ("RATE") to its channel: every row for
        // wMode "F", otherwise only the rows changed since the last post. "" on success, else the error.
        protected string fnPost(string wKind, string wCompID, string wCmID, string wHotelCd, string wMode)
        {
            bool wInv = wKind == "INV";
            string wTable = wInv ? "PMS_INV" : "PMS_RATE";
            string wChanged = wMode == "F" ? "" : " AND CHG_IND=1";
            DataTable wRows = wInv
                ? fnRows("SELECT ROOM_TYPE,INV_DT,AVAIL FROM PMS_INV WHERE COMPANY_ID=@p0" + wChanged + " ORDER BY INV_DT,ROOM_TYPE", wCompID)
                : fnRows("SELECT ROOM_TYPE,RATE_PLAN,RATE_DT,AMOUNT FROM PMS_RATE WHERE COMPANY_ID=@p0" + wChanged + " ORDER BY RATE_DT,ROOM_TYPE,RATE_PLAN", wCompID);
            if (wRows.Rows.Count == 0)
                return "";
            DataTable wChnl = fnRows("SELECT POST_URL,USER_ID,USER_PWD FROM PMS_CHANNEL WHERE COMPANY_ID=@p0 AND CM_ID=@p1", wCompID, wCmID);
            if (wChnl.Rows.Count == 0)
                return "Channel " + wCmID + " is not set up for " + wCompID;

            XmlDocument wDoc = new XmlDocument();
            XmlElement wRq = wDoc.CreateElement(wInv ? "OTA_HotelAvailNotifRQ" : "OTA_HotelRateAmountNotifRQ");
            wRq.SetAttribute("EchoToken", Guid.NewGuid().ToString("N"));
            wRq.SetAttribute("TimeStamp", fnNow());
            wRq.SetAttribute("Version", "1.0");
            wDoc.AppendChild(wRq);
            fnAdd(fnAdd(fnAdd(wRq, "POS"), "Source"), "RequestorID",
                "ID", wChnl.Rows[0]["USER_ID"].ToString().Trim(), "MessagePassword", wChnl.Rows[0]["USER_PWD"].ToString().Trim());
            XmlElement wMsgs = fnAdd(wRq, wInv ? "AvailStatusMessages" : "RateAmountMessages", "HotelCode", wHotelCd);
            foreach (DataRow wRow in wRows.Rows)
            {
                string wDt = Convert.ToDateTime(wRow[wInv ? "INV_DT" : "RATE_DT"].ToString(), CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                if (wInv)
                {
                    XmlElement wMsg = fnAdd(wMsgs, "AvailStatusMessage", "BookingLimit", wRow["AVAIL"].ToString());
                    fnAdd(wMsg, "StatusApplicationControl", "Start", wDt, "End", wDt, "InvTypeCode", wRow["ROOM_TYPE"].ToString().Trim());
                }
                else
                {
                    XmlElement wMsg = fnAdd(wMsgs, "RateAmountMessage");
                    fnAdd(wMsg, "StatusApplicationControl", "Start", wDt, "End", wDt, "InvTypeCode", wRow["ROOM_TYPE"].ToString().Trim(), "RatePlanCode", wRow["RATE_PLAN"].ToString().Trim());
                    XmlElement wRate = fnAdd(fnAdd(wMsg, "Rates"), "Rate");
                    fnAdd(fnAdd(wRate, "BaseByGuestAmts"), "BaseByGuestAmt",
                        "AmountAfterTax", Convert.ToDecimal(wRow["AMOUNT"]).ToString("0.00", CultureInfo.InvariantCulture));
                }
            }

            string wAnswer = cHttpPost.wHttpPost(wChnl.Rows[0]["POST_URL"].ToString().Trim(), wDoc.OuterXml);
            XmlDocument wRs = new XmlDocument();
            try
            {
                wRs.LoadXml(wAnswer);
            }
            catch (XmlException)
            {
                return "Channel answered " + cHttpPost.wHttpRespCode + ": " + wAnswer;
            }
            if (wRs.GetElementsByTagName("Success").Count == 0)
            {
                XmlNodeList wErr = wRs.GetElementsByTagName("Error");
                return wErr.Count > 0 ? ((XmlElement)wErr[0]).GetAttribute("ShortText") : wAnswer;
            }
            fnExec("UPDATE " + wTable + " SET CHG_IND=0 WHERE COMPANY_ID=@p0 AND CHG_IND=1", wCompID);
            return "";
        }
    }

    public class GetInventorySTH : clsPmsPost
    {
        public string crInvSTH(string wCompID, string wCmID, string wHotelCd, string wMode)
        {
            return fnPost("INV", wCompID, wCmID, wHotelCd, wMode);
        }

        public string crInvSTHPartial(string wCompID, string wCmID, string wHotelCd)
        {
            return fnPost("INV", wCompID, wCmID, wHotelCd, "");
        }
    }

    public class GetInventoryCHMGR : clsPmsPost
    {
        public string crInvCHMGR(string wCompID, string wCmID, string wHotelCd, string wMode)
        {
            return fnPost("INV", wCompID, wCmID, wHotelCd, wMode);
        }

        public string crInvCHMGRPartial(string wCompID, string wCmID, string wHotelCd)
        {
            return fnPost("INV", wCompID, wCmID, wHotelCd, "");
        }
    }

    public class GetRateMsgSTH : clsPmsPost
    {
        public string crRateMsgSTH(string wCompID, string wCmID, string wHotelCd, string wMode)
        {
            return fnPost("RATE", wCompID, wCmID, wHotelCd, wMode);
        }
    }

    public class GetRateMsgCHMGR : clsPmsPost
    {
        public string crRateMsgCHMGR(string wCompID, string wCmID, string wHotelCd, string wMode)
        {
            return fnPost("RATE", wCompID, wCmID, wHotelCd, wMode);
        }
    }
    #endregion
}
