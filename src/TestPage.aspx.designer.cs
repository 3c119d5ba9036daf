namespace ChannelManagerPortal
{
    public partial class TestPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.DropDownList ddlHCode;

        protected global::System.Web.UI.WebControls.CheckBox chkFullInv;

        protected global::System.Web.UI.WebControls.Button btnPartialInvPost;

        protected global::System.Web.UI.WebControls.DropDownList ddlHCodeRate;

        protected global::System.Web.UI.WebControls.CheckBox chkFullRate;

        protected global::System.Web.UI.WebControls.Button btnRateMsg;
    }
}
