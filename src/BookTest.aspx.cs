/*
 * Forwards the text in txtData as a post body to the URL typed in txtPostUrl and replaces that
 * text with the returned string, doing nothing unless the URL is absolute and its origin is listed
 * in the POSTHOSTS setting.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;


using System.Security.Cryptography;
using System.Net.Mail;

using wsInit;
using ChannelManagerLib;

using System.Xml.Serialization;


namespace ChannelManagerPortal
{
    public partial class BookTest : System.Web.UI.Page
    {
        #region "Events"
        #region "Page Load"
        protected void Page_Load(object sender, EventArgs e)
        {
        }
        #endregion

        #region "Send Data to given URL"
        protected void btnPost_Click(object sender, EventArgs e)
        {
            Uri postUri;
            // GetLeftPart(Authority) keeps only scheme, host and any non-default port, with no
            // path or trailing slash, so each comma-separated POSTHOSTS entry must be written that
            // way and without spaces, since entries are not trimmed.
            if (txtPostUrl.Text != "" && Uri.TryCreate(txtPostUrl.Text.Trim(), UriKind.Absolute, out postUri)
                && Array.IndexOf(System.Configuration.ConfigurationManager.AppSettings["POSTHOSTS"].Split(','), postUri.GetLeftPart(UriPartial.Authority)) >= 0)
            {
                string sInputData = txtData.Text.Trim();
                string sRes = cHttpPost.wHttpPost(txtPostUrl.Text.Trim(), sInputData);
                txtData.Text = sRes;
            }
            
        }
        #endregion
        #endregion
    }
}
