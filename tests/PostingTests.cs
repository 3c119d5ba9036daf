/*
 * Drives the posting buttons on TestPage.aspx against the running site, then checks the page's
 * alert and the one message file each post drops into the inbox. Each test first sets CHG_IND
 * flags in the hotel database so that only one date (for rates, one date and room type) counts as
 * changed. It then compares a full post of 180 messages with a partial post that sends only the
 * flagged rows. Finally it checks whether the flags were cleared.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ChannelManagerPortal.Tests;

/// <summary>
/// Shares one running site and database with every class in the "site" collection, and xUnit runs a
/// collection's tests one at a time, so the table updates below never race.
/// </summary>
[Collection("site")]
public class PostingTests(SiteFixture site)
{
    /// <summary>
    /// Posts the form as if button were clicked with hotel chosen in list, and adds the checkbox
    /// field only when full because browsers leave unchecked boxes out. SingleOrDefault gives null
    /// when nothing arrived and throws when several files did.
    /// </summary>
    private async Task<(string Page, string Sent)> Click(string list, string hotel, string box, bool full, string button, string label)
    {
        // Set inside the lambda, because Received returns only the new files.
        string page = null;
        var fields = new List<(string, string)> { (list, hotel), (button, label) };
        if (full) fields.Add((box, "on"));
        var sent = await site.Received(site.Inbox, async () => page = await site.Submit("TestPage.aspx", fields.ToArray()));
        return (page, sent.SingleOrDefault());
    }

    [Theory]
    [InlineData("STH01", "H001", true)]
    [InlineData("STH01", "H001", false)]
    [InlineData("AXR01", "H002", true)]
    [InlineData("AXR01", "H002", false)]
    public async Task TestPage_posts_inventory_all_or_only_what_changed(string hotel, string company, bool full)
    {
        site.Hotel("UPDATE PMS_INV SET CHG_IND = CASE WHEN INV_DT='2027/03/20' THEN 1 ELSE 0 END WHERE COMPANY_ID=@p0", company);
        var (page, sent) = await Click("ddlHCode", hotel, "chkFullInv", full, "btnPartialInvPost", "Post Inventory");

        Assert.Contains("alert('Inventory Posted Successfully');", page);
        Assert.StartsWith("<OTA_HotelAvailNotifRQ", sent);
        Assert.Contains($"<AvailStatusMessages HotelCode=\"{hotel}\">", sent);
        var nights = Regex.Matches(sent, "<AvailStatusMessage BookingLimit=\"(-?\\d+)\"><StatusApplicationControl Start=\"([^\"]+)\"");
        // A partial post sends only the flagged date, and two messages are expected for it, each
        // starting 2027-03-20.
        Assert.Equal(full ? 180 : 2, nights.Count);
        if (!full) Assert.All(nights, m => Assert.Equal("2027-03-20", m.Groups[2].Value));
        // A successful post clears every flag for the company, so the sum falls back to zero.
        Assert.Equal(0L, site.Hotel("SELECT SUM(CHG_IND) FROM PMS_INV WHERE COMPANY_ID=@p0", company));
    }

    [Theory]
    [InlineData("STH01", "H001", true)]
    [InlineData("STH01", "H001", false)]
    [InlineData("AXR01", "H002", true)]
    [InlineData("AXR01", "H002", false)]
    public async Task TestPage_posts_rates_all_or_only_what_changed(string hotel, string company, bool full)
    {
        site.Hotel("UPDATE PMS_RATE SET CHG_IND = CASE WHEN RATE_DT='2027/03/21' AND ROOM_TYPE='DLX' THEN 1 ELSE 0 END WHERE COMPANY_ID=@p0", company);
        var (page, sent) = await Click("ddlHCodeRate", hotel, "chkFullRate", full, "btnRateMsg", "Post Rates");

        Assert.Contains("alert('Rate Message Posted Successfully');", page);
        Assert.StartsWith("<OTA_HotelRateAmountNotifRQ", sent);
        Assert.Contains($"<RateAmountMessages HotelCode=\"{hotel}\">", sent);
        Assert.Equal(full ? 180 : 1, Regex.Matches(sent, "<RateAmountMessage>").Count);
        Assert.Contains("<StatusApplicationControl Start=\"2027-03-21\" End=\"2027-03-21\" InvTypeCode=\"DLX\" RatePlanCode=\"BAR\" /><Rates><Rate><BaseByGuestAmts>" +
            "<BaseByGuestAmt AmountAfterTax=\"120.00\" />", sent);
        Assert.Equal(0L, site.Hotel("SELECT SUM(CHG_IND) FROM PMS_RATE WHERE COMPANY_ID=@p0", company));
    }

    [Fact]
    public async Task TestPage_shows_the_channel_refusal_and_keeps_the_changes()
    {
        site.Hotel("UPDATE PMS_INV SET CHG_IND = CASE WHEN INV_DT='2027/03/22' THEN 1 ELSE 0 END WHERE COMPANY_ID='H002'");
        site.Hotel("UPDATE PMS_CHANNEL SET USER_PWD='wrong' WHERE COMPANY_ID='H002'");
        (string Page, string Sent) result;
        try
        {
            result = await Click("ddlHCode", "AXR01", "chkFullInv", false, "btnPartialInvPost", "Post Inventory");
        }
        finally
        {
            // Restored in finally so that a throwing post cannot leave the wrong value for later
            // tests that share this database.
            site.Hotel("UPDATE PMS_CHANNEL SET USER_PWD='axrpass' WHERE COMPANY_ID='H002'");
        }
        Assert.Contains("MessagePassword=\"wrong\"", result.Sent);
        Assert.Contains("alert('Authentication failed for hotel AXR01');", result.Page);
        // Two rows carry the flagged date, so a refused post leaves the sum at 2 instead of
        // clearing it.
        Assert.Equal(2L, site.Hotel("SELECT SUM(CHG_IND) FROM PMS_INV WHERE COMPANY_ID='H002'"));
    }
}
