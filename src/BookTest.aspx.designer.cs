namespace ChannelManagerPortal
{
    public partial class BookTest
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.TextBox txtPostUrl;

        protected global::System.Web.UI.WebControls.TextBox txtData;

        protected global::System.Web.UI.WebControls.Button btnPost;
    }
}
