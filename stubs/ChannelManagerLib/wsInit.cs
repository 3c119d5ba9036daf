// Stand-in for the wsInit library (HTTP posting and hotel local time), which can't be had here.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;

namespace wsInit
{
    public class cHttpPost
    {
        public static string wHttpRespCode = "";
        public static string wHttpRespMessage = "";

        public static string wHttpPost(string wUrl, string wData)
        {
            HttpWebRequest wReq = (HttpWebRequest)WebRequest.Create(wUrl);
            wReq.Method = "POST";
            wReq.ContentType = "text/xml";
            byte[] wBody = Encoding.UTF8.GetBytes(wData ?? "");
            try
            {
                using (Stream wStream = wReq.GetRequestStream())
                    wStream.Write(wBody, 0, wBody.Length);
                using (HttpWebResponse wResp = (HttpWebResponse)wReq.GetResponse())
                    return wReadAnswer(wResp);
            }
            catch (WebException we)
            {
                HttpWebResponse wResp = we.Response as HttpWebResponse;
                if (wResp == null)
                {
                    wHttpRespCode = "";
                    wHttpRespMessage = we.Message;
                    return we.Message;
                }
                using (wResp)
                    return wReadAnswer(wResp);
            }
        }

        private static string wReadAnswer(HttpWebResponse wResp)
        {
            wHttpRespCode = ((int)wResp.StatusCode).ToString();
            wHttpRespMessage = wResp.StatusDescription;
            using (StreamReader wReader = new StreamReader(wResp.GetResponseStream()))
                return wReader.ReadToEnd();
        }
    }

    public class GreenwichMeanTime
    {
        public enum wGMT { DateTime, Date }

        // Offset of the hotel from GMT in minutes, kept in its PMS database.
        public string fnGetGMTTime(string wCompanyID, string wConString, string wType)
        {
            using (SqlConnection wCon = new SqlConnection(wConString))
            using (SqlCommand wCmd = new SqlCommand("SELECT GMT_OFFSET FROM PMS_HOTEL WHERE COMPANY_ID=@CompanyID", wCon))
            {
                wCmd.Parameters.AddWithValue("@CompanyID", wCompanyID);
                wCon.Open();
                return Convert.ToString(wCmd.ExecuteScalar());
            }
        }

        // An SQL expression (a quoted literal) for the hotel's local date-time or date.
        public string fnGetGMT(wGMT wKind, string wOffset, ref string wLocal)
        {
            int wMinutes = 0;
            int.TryParse(wOffset, out wMinutes);
            DateTime wNow = DateTime.UtcNow.AddMinutes(wMinutes);
            wLocal = wKind == wGMT.Date ? wNow.ToString("yyyy/MM/dd") : wNow.ToString("yyyy/MM/dd HH:mm:ss");
            return "'" + wLocal + "'";
        }
    }
}
