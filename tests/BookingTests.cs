/*
 * Drives booking posts through the running site and checks their effects in the hotel database,
 * the site's replies, the saved reservation files, and the messages or mails captured while each
 * post runs. Each test builds its channel reservation id from site.Tag so ids stay distinct, then
 * reads the outcome back with SQL through site.Hotel. Status takes the newest YYINTT0100 row for
 * an id: 5 follows an accepted message, 7 a cancel on a hotel without the feature, and 9 a
 * refusal. Tests that change hotel settings restore them in finally blocks, because every class in
 * the site collection shares one fixture.
 */
using Xunit;

namespace ChannelManagerPortal.Tests;

[Collection("site")]
public class BookingTests(SiteFixture site)
{
    /// <summary>
    /// Orders by S_NO descending and keeps one row, so after several messages for the same id only
    /// the newest status counts; the cast expects the query to return a 64-bit integer.
    /// </summary>
    private long Status(string id) => (long)site.Hotel("SELECT STS_IND FROM YYINTT0100 WHERE WEBREF_1=@p0 ORDER BY S_NO DESC LIMIT 1", id);

    /// <summary>
    /// Dates go in the slash form stored in INV_DT, such as 2027/03/02, while the request XML uses
    /// dashes.
    /// </summary>
    private long Avail(string company, string room, string date) =>
        (long)site.Hotel("SELECT AVAIL FROM PMS_INV WHERE COMPANY_ID=@p0 AND ROOM_TYPE=@p1 AND INV_DT=@p2", company, room, date);

    [Fact]
    public async Task Sth_new_booking_is_booked_answered_posted_and_logged()
    {
        string id = "SN" + site.Tag, answer = null;
        // The reply is caught inside the lambda because Received hands back the captured messages
        // rather than the action's result.
        var sent = await site.Received(site.Inbox, async () => answer = await site.PostBooking(SiteFixture.Sth(id)));

        // Only a row with RES_STS 'N' matches, and its PMS_RES_NO must come back as the
        // ResID_Value of the reply.
        object pmsNo = site.Hotel("SELECT PMS_RES_NO FROM PMS_RES WHERE CM_ID='STH' AND CM_RES_ID=@p0 AND RES_STS='N'", id);
        Assert.NotNull(pmsNo);
        Assert.StartsWith("<OTA_HotelResNotifRS EchoToken=\"E" + id + "\"", answer);
        Assert.Contains("<Success />", answer);
        Assert.Contains($"<HotelReservationID ResID_Type=\"3\" ResID_Value=\"{pmsNo}\" />", answer);
        Assert.Equal(5, Status(id));
        Assert.NotNull(site.ReservationFile($"RESPOST_STH_STH01_H001_N_{id}_*.xml"));
        // The first captured message must be the reply text itself, with the availability notices
        // after it.
        Assert.Equal(answer, sent[0]);
        // Each booked night is announced as its own one-day range, so a stay over the 10th and
        // 11th needs two separate Start/End pairs.
        Assert.Contains(sent, m => m.StartsWith("<OTA_HotelAvailNotifRQ") && m.Contains("HotelCode=\"STH01\"")
            && m.Contains("Start=\"2027-01-10\" End=\"2027-01-10\" InvTypeCode=\"DLX\"") && m.Contains("Start=\"2027-01-11\" End=\"2027-01-11\" InvTypeCode=\"DLX\""));
    }

    [Fact]
    public async Task Sth_cancel_on_a_hotel_without_the_cancel_feature_is_marked_7()
    {
        string id = "SC" + site.Tag;
        // Setting U1_IND to 1 on STH01 is what makes the cancel end with status 7; the finally
        // block resets it to 0 even if the post throws.
        site.Hotel("UPDATE YYINTM0105 SET U1_IND=1 WHERE A_ID='STH01'");
        try
        {
            await site.PostBooking(SiteFixture.Sth(id, status: "Cancel"));
        }
        finally
        {
            site.Hotel("UPDATE YYINTM0105 SET U1_IND=0 WHERE A_ID='STH01'");
        }
        Assert.Equal(7, Status(id));
        // The stored message keeps a trailing space, and Equal needs it exactly.
        Assert.Equal("Cancel Feature Not available ", site.Hotel("SELECT STS_MSG FROM YYINTT0100 WHERE WEBREF_1=@p0", id));
    }

    [Theory]
    [InlineData("", "", "0", "Content-Type: text/plain")]                     // WinMail
    [InlineData("mailer", "", "0", "Content-Type: multipart/alternative")]    // CDO
    [InlineData("mailer", "wrong", "1", null)]                                // CDO over SSL signs in: AUTH refused, no mail
    [InlineData("mailer", "mailpass", "2", "Content-Type: text/html")]        // STARTTLS and AUTH as the SMTP stand-in's user
    [InlineData("mailer", "wrong", "2", null)]                                // AUTH refused: no mail
    public async Task Sth_refused_booking_is_marked_9_and_mailed(string mailUser, string mailPwd, string tls, string mailKind)
    {
        // Appending the two lengths and the tls flag keeps each theory row's id distinct: user
        // mailer with password wrong gives SR plus the tag plus 651 for tls 1 and 652 for tls 2.
        string id = "SR" + site.Tag + mailUser.Length + mailPwd.Length + tls, answer = null;
        // NW1_IND is set only for the tls value 1, while S16_IND takes the tls text itself, 0, 1
        // or 2.
        site.Hotel("UPDATE FO_CONTROL SET ML_AT=@p0, ML_PS=@p1, NW1_IND=@p2 WHERE COMPANY_ID='H001'", mailUser, mailPwd, tls == "1" ? 1 : 0);
        site.Hotel("UPDATE FO_CONT SET S16_IND=@p0 WHERE COMPANY_ID='H001'", tls);
        string[] mails;
        try
        {
            // Plan XYZ has no tariff, so the booking is refused and the refusal mail is what gets
            // captured.
            mails = await site.Received(site.Mails, async () => answer = await site.PostBooking(SiteFixture.Sth(id, plan: "XYZ")));
        }
        finally
        {
            site.Hotel("UPDATE FO_CONTROL SET ML_AT='', ML_PS='', NW1_IND=0 WHERE COMPANY_ID='H001'");
            site.Hotel("UPDATE FO_CONT SET S16_IND='0' WHERE COMPANY_ID='H001'");
        }
        Assert.Contains("<Error Type=\"3\" ShortText=\"Tariff Not Available\" />", answer);
        Assert.Equal(9, Status(id));
        // Unlike the accepted file, the error file name has no status letter and no wildcard part.
        Assert.NotNull(site.ReservationFile($"ERR_RESPOST_STH_STH01_H001_{id}.xml"));
        // Rows whose sign-in is refused expect no mail at all, and the test ends there.
        if (mailKind == null)
        {
            Assert.Empty(mails);
            return;
        }
        string mail = Assert.Single(mails);
        Assert.Contains("From: reservations@seabreeze.test", mail);
        Assert.Contains("To: frontoffice@seabreeze.test", mail);
        // Each row expects its own Content-Type line, showing the mail format produced for those
        // settings.
        Assert.Contains(mailKind, mail);
    }

    [Fact]
    public async Task Other_channel_books_modifies_and_cancels()
    {
        string id = "AN" + site.Tag, answer = null;
        // The baseline is read for 2027/03/02 but later also compared with 2027/03/01 and
        // 2027/03/04, so the test holds only while those dates start with equal availability.
        long before = Avail("H002", "STD", "2027/03/02");
        var sent = await site.Received(site.Inbox, async () =>
            answer = await site.PostBooking(SiteFixture.Chmgr("OTA_HotelResNotifRQ", id, start: "2027-03-01", end: "2027-03-03")));
        object pmsNo = site.Hotel("SELECT PMS_RES_NO FROM PMS_RES WHERE CM_ID='AXR' AND CM_RES_ID=@p0", id);
        Assert.Contains($"<HotelReservationID ResID_Type=\"3\" ResID_Value=\"{pmsNo}\" />", answer);
        Assert.Equal(5, Status(id));
        // A stay from 03-01 to 03-03 takes the nights of the 1st and 2nd, so the 2nd drops by one.
        Assert.Equal(before - 1, Avail("H002", "STD", "2027/03/02"));
        Assert.Contains(sent, m => m.StartsWith("<OTA_HotelAvailNotifRQ") && m.Contains("HotelCode=\"AXR01\"")
            && m.Contains("Start=\"2027-03-01\" End=\"2027-03-01\" InvTypeCode=\"STD\"") && m.Contains("Start=\"2027-03-02\" End=\"2027-03-02\" InvTypeCode=\"STD\""));

        // Moving the stay to 03-02 through 03-05 frees the 1st and takes the 4th, while the 2nd
        // stays taken.
        answer = await site.PostBooking(SiteFixture.Chmgr("OTA_HotelResModifyNotifRQ", id, start: "2027-03-02", end: "2027-03-05"));
        Assert.Contains($"<HotelReservationID ResID_Type=\"3\" ResID_Value=\"{pmsNo}\" />", answer);
        // Dates and status are joined into one string so a single query checks both new dates and
        // that the status became A.
        Assert.Equal("2027/03/02-2027/03/05-A", site.Hotel("SELECT ARR_DT || '-' || DEP_DT || '-' || RES_STS FROM PMS_RES WHERE CM_RES_ID=@p0", id));
        Assert.Equal(before, Avail("H002", "STD", "2027/03/01"));
        Assert.Equal(before - 1, Avail("H002", "STD", "2027/03/04"));

        answer = await site.PostBooking(SiteFixture.ChmgrCancel(id));
        Assert.StartsWith($"<OTA_CancelRS EchoToken=\"C{id}\"", answer);
        Assert.Contains($"<UniqueID Type=\"10\" ID=\"{pmsNo}\" />", answer);
        Assert.Equal("C", site.Hotel("SELECT RES_STS FROM PMS_RES WHERE CM_RES_ID=@p0", id));
        // The cancel gives the 4th back, returning it to the baseline.
        Assert.Equal(before, Avail("H002", "STD", "2027/03/04"));
        // Book, modify and cancel each leave their own row with status 5, so exactly three are
        // counted; COUNT comes back as a long, hence 3L.
        Assert.Equal(3L, site.Hotel("SELECT COUNT(*) FROM YYINTT0100 WHERE WEBREF_1=@p0 AND STS_IND=5", id));
        Assert.NotNull(site.ReservationFile($"RESPOST_AXR_AXR01_H002_C_{id}_*.xml"));
    }

    [Fact]
    public async Task Other_channel_refused_booking_is_marked_9_and_mailed()
    {
        string id = "AR" + site.Tag, answer = null;
        // An arrival in 2026-11 falls before the account date, so the booking is refused with a
        // plain-text reply and one mail.
        var mails = await site.Received(site.Mails, async () =>
            answer = await site.PostBooking(SiteFixture.Chmgr("OTA_HotelResNotifRQ", id, start: "2026-11-20", end: "2026-11-22")));
        Assert.StartsWith("Arrival Date should be greater than or equal to Account Date", answer);
        Assert.Equal(9, Status(id));
        string mail = Assert.Single(mails);
        Assert.Contains("To: frontoffice@hilltop.test", mail);
        Assert.Contains("Subject: Reservation failed to create in PMS", mail);
        Assert.Contains("Channel Res. No.: " + id, mail);
    }

    [Fact]
    public async Task The_pms_refuses_what_it_cannot_book()
    {
        string id = "AF" + site.Tag;
        // Posts one request, checks the reply begins with the reason, then takes the id from the
        // request's own UniqueID ID attribute, so it works for bookings, modifies and cancels
        // alike; for UniqueID ID="AB1T" the two splits yield AB1T.
        async Task Refused(string xml, string reason)
        {
            Assert.StartsWith(reason, await site.PostBooking(xml));
            Assert.Equal(9, Status(xml.Split("UniqueID ID=\"")[1].Split('"')[0]));
        }
        // Suffixes T, S, M, U and D give each case its own id, so no refusal comes from a clash
        // with another case.
        await Refused(SiteFixture.Chmgr("OTA_HotelResNotifRQ", id + "T", plan: "XYZ"), "Tariff Not Available");
        // An empty stay leaves RoomStays out entirely, while the next case sends a RoomStay
        // holding only a room type.
        await Refused(SiteFixture.Chmgr("OTA_HotelResNotifRQ", id + "S", stay: ""), "Element Missing - RoomStays");
        await Refused(SiteFixture.Chmgr("OTA_HotelResNotifRQ", id + "M", stay: "<RoomStays><RoomStay><RoomTypes><RoomType RoomTypeCode=\"STD\"/></RoomTypes></RoomStay></RoomStays>"),
            "Mandatory information missing in request XML");
        // A modify for an id that was never booked is refused.
        await Refused(SiteFixture.Chmgr("OTA_HotelResModifyNotifRQ", id + "U"), "Reservation does not exist");

        // The order matters: D is booked once, refused as a duplicate, cancelled, and then both a
        // second cancel and a modify are refused as already cancelled.
        Assert.Contains("<Success />", await site.PostBooking(SiteFixture.Chmgr("OTA_HotelResNotifRQ", id + "D")));
        await Refused(SiteFixture.Chmgr("OTA_HotelResNotifRQ", id + "D"), "Cannot create Duplicate Booking");
        Assert.Contains("<OTA_CancelRS", await site.PostBooking(SiteFixture.ChmgrCancel(id + "D")));
        await Refused(SiteFixture.ChmgrCancel(id + "D"), "Reservation Already Cancelled");
        await Refused(SiteFixture.Chmgr("OTA_HotelResModifyNotifRQ", id + "D"), "Reservation Already Cancelled");
    }
}
