namespace ChannelManagerPortal
{
    public partial class Booking
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
