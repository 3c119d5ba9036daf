/*
 * Requests the site's pages directly and checks what they render: the bare booking page, the
 * BookTest form that forwards text to a URL, the hotel lists on TestPage, a refusal for an unknown
 * hotel code, and the log entry left when a table the booking needs has been renamed away.
 */
using System.Net;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ChannelManagerPortal.Tests;

[Collection("site")]
public class PageTests(SiteFixture site)
{
    [Fact]
    public async Task Booking_without_a_body_answers_the_welcome()
    {
        Assert.StartsWith("Welcome to PriraDor Booking Portal . . .", await site.Http.GetStringAsync(SiteFixture.Site + "Booking.aspx"));
    }

    [Fact]
    public async Task BookTest_posts_its_text_to_the_url_and_shows_the_answer_but_not_without_a_listed_url()
    {
        string rq = "<OTA_HotelAvailNotifRQ EchoToken=\"BT1\" Version=\"1.0\"><POS><Source><RequestorID ID=\"sthuser\" MessagePassword=\"sthpass\"/></Source></POS>" +
            "<AvailStatusMessages HotelCode=\"STH01\"/></OTA_HotelAvailNotifRQ>";
        string page = null;
        var sent = await site.Received(site.Inbox, async () =>
            page = await site.Submit("BookTest.aspx", ("txtPostUrl", "http://127.0.0.1:8090/"), ("txtData", rq), ("btnPost", "Post")));
        // The form forwards the text unchanged, as the only captured message.
        Assert.Equal(rq, Assert.Single(sent));
        // The answer appears HTML-encoded in the page, so the expected start is encoded before the
        // check.
        Assert.Contains(WebUtility.HtmlEncode("<OTA_HotelAvailNotifRS Version=\"1.0\""), page);
        Assert.Contains("EchoToken=&quot;BT1&quot;&gt;&lt;Success /&gt;", page);

        // An empty URL and one on port 8091 must forward nothing, and the page still shows the
        // request text.
        foreach (string url in new[] { "", "http://127.0.0.1:8091/" })
        {
            sent = await site.Received(site.Inbox, async () =>
                page = await site.Submit("BookTest.aspx", ("txtPostUrl", url), ("txtData", rq), ("btnPost", "Post")));
            Assert.Empty(sent);
            Assert.Contains(WebUtility.HtmlEncode(rq), page);
        }
    }

    [Fact]
    public async Task TestPage_lists_the_hotels_of_the_company_in_both_lists()
    {
        string page = await site.Http.GetStringAsync(SiteFixture.Site + "TestPage.aspx");
        foreach (string list in new[] { "ddlHCode", "ddlHCodeRate" })
        {
            // Cutting from the select's opening tag to its closing tag keeps each option check
            // within one list.
            string select = page[page.IndexOf("<select name=\"" + list + "\"")..];
            select = select[..select.IndexOf("</select>")];
            Assert.Contains("<option value=\"STH01\">Sea Breeze Resort - H001 - STH01 - STH</option>", select);
            Assert.Contains("<option value=\"AXR01\">Hill Top Inn - H002 - AXR01 - AXR</option>", select);
        }
    }

    [Fact]
    public async Task Booking_for_an_unknown_hotel_code_is_refused()
    {
        Assert.StartsWith("Error:- Invalid Hotel Code!", await site.PostBooking(SiteFixture.Sth("X" + site.Tag, hotel: "NOSUCH")));
    }

    [Fact]
    public async Task A_failing_statement_raises_SqlException_through_clsDbUtil()
    {
        string log = Path.Combine(site.Root, "src", "LogFile", "InvSyncLog.txt");
        // Only text appended after this length is checked, so earlier log entries can't satisfy
        // the assertions.
        long seen = File.Exists(log) ? new FileInfo(log).Length : 0;
        // Renaming FO_CONT makes the site's query fail; the finally block renames it back even if
        // the post throws.
        site.Hotel("ALTER TABLE FO_CONT RENAME TO FO_CONT_AWAY");
        try
        {
            await site.PostBooking(SiteFixture.Sth("Q" + site.Tag));
        }
        finally
        {
            site.Hotel("ALTER TABLE FO_CONT_AWAY RENAME TO FO_CONT");
        }
        // Log text past the recorded length must name the exception type, the missing table and
        // the method it passed through.
        string added = File.ReadAllText(log)[(int)seen..];
        Assert.Contains("System.Data.SqlClient.SqlException", added);
        Assert.Contains("no such table: FO_CONT", added);
        Assert.Contains("clsDbUtil.wsGetVal", added);
    }
}
