/*
 * Runs the site for the test collection: the constructor launches start.sh with RUN_DIR set to a
 * new temp folder and waits for an "is running" line, and Dispose kills the process tree. Tests
 * reach the site over HTTP through Submit and PostBooking, and read or change its SQLite data
 * through Hotel. They watch the inbox and mail folders through Received, which diffs a folder
 * listing taken before and after an action. The static helpers build OTA reservation and cancel
 * XML for booking posts.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ChannelManagerPortal.Tests;

// Starts the program with the README's start command on fresh data in a scratch folder, and stops it afterwards.
public sealed class SiteFixture : IDisposable
{
    public const string Site = "http://127.0.0.1:8080/";
    public string Root { get; }
    public string RunDir { get; }
    /// <summary>
    /// Milliseconds since year 1, since a tick is 100 ns, cut down to the last eight digits.
    /// </summary>
    public string Tag { get; } = (DateTime.UtcNow.Ticks / 10000 % 100000000).ToString();
    public HttpClient Http { get; } = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    private readonly Process _start;

    public SiteFixture()
    {
        // Walks up parent folders from the test binaries until it finds the one holding start.sh.
        Root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "start.sh"))) Root = Path.GetDirectoryName(Root);
        // A Guid makes the folder name unique to this fixture, so files from earlier runs are not
        // seen.
        RunDir = Path.Combine(Path.GetTempPath(), "cmp-tests-" + Guid.NewGuid().ToString("N"));
        var info = new ProcessStartInfo("bash", Path.Combine(Root, "start.sh")) { RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["RUN_DIR"] = RunDir;
        _start = Process.Start(info);
        var log = new StringBuilder();
        // The handler runs on another thread while the constructor keeps reading stdout, hence the
        // lock; the text only feeds the failure message.
        _start.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        _start.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddMinutes(10);
        string line;
        // The deadline is checked only after a line arrives, so a script that goes silent keeps
        // ReadLine waiting.
        while ((line = _start.StandardOutput.ReadLine()) != null && !line.Contains("is running"))
            if (DateTime.UtcNow > deadline) break;
        if (line == null || !line.Contains("is running"))
        {
            // Stops whatever start.sh already launched before reporting the collected stderr.
            Dispose();
            throw new InvalidOperationException("start.sh did not start the site: " + log);
        }
        // Keeps draining stdout so the child never blocks on a full pipe; the result is ignored.
        _ = _start.StandardOutput.ReadToEndAsync();
    }

    public void Dispose()
    {
        // Kills the whole tree, since the server runs under bash, then waits for the exit.
        if (!_start.HasExited) _start.Kill(entireProcessTree: true);
        _start.WaitForExit();
    }

    public async Task<string> PostBooking(string xml)
    {
        var answer = await Http.PostAsync(Site + "Booking.aspx", new StringContent(xml, Encoding.UTF8, "text/xml"));
        string body = await answer.Content.ReadAsStringAsync();
        // Keeps only the text written before the first <form tag; without a form, the whole body
        // comes back.
        int form = body.IndexOf("<form", StringComparison.Ordinal);
        return form >= 0 ? body[..form] : body;
    }

    // Opens a page, then posts its form back with the given fields, as a browser does on a click.
    public async Task<string> Submit(string page, params (string Name, string Value)[] fields)
    {
        string html = await Http.GetStringAsync(Site + page);
        // Copies every hidden input, such as WebForms view state, so the post-back is accepted.
        // The pattern matches only the attribute order type, name, id, value, and a repeated name
        // makes ToDictionary throw.
        var form = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        // Given fields override scraped ones; a button's name and caption tell the page which
        // button was clicked.
        foreach (var (name, value) in fields) form[name] = value;
        var answer = await Http.PostAsync(Site + page, new FormUrlEncodedContent(form));
        return await answer.Content.ReadAsStringAsync();
    }

    public object Hotel(string sql, params object[] args)
    {
        // Opens a new connection per call; Default Timeout lets SQLite wait up to 30 seconds for a
        // lock the site holds.
        using var con = new SqliteConnection("Data Source=" + Path.Combine(RunDir, "db", "HOTELS.db") + ";Default Timeout=30");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
        // Returns the first column of the first row: null for an UPDATE, and a long for a SUM of
        // integers, which is why tests compare against 0L or 2L.
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// A missing folder counts as empty, so a snapshot taken before the first delivery still works.
    /// </summary>
    public string[] Inbox() => Directory.Exists(Path.Combine(RunDir, "inbox"))
        ? Directory.GetFiles(Path.Combine(RunDir, "inbox")).OrderBy(f => f).ToArray() : Array.Empty<string>();

    public string[] Mails() => Directory.Exists(Path.Combine(RunDir, "mail", "new"))
        ? Directory.GetFiles(Path.Combine(RunDir, "mail", "new")) : Array.Empty<string>();

    // What the channel manager stand-in or the mailbox received while the action ran.
    public async Task<string[]> Received(Func<string[]> where, Func<Task> action)
    {
        var before = where();
        await action();
        // Only file names that are new since the snapshot count, and their contents are read in
        // name order.
        return where().Except(before).OrderBy(f => f).Select(File.ReadAllText).ToArray();
    }

    /// <summary>
    /// Null when nothing matches, and throws when more than one file does.
    /// </summary>
    public string ReservationFile(string pattern) =>
        Directory.GetFiles(Path.Combine(Root, "src", "XmlFiles", "ReservationXml"), pattern, SearchOption.AllDirectories).SingleOrDefault();

    /// <summary>
    /// One DLX room for a fixed guest, hotel STH01 by default; id also feeds the EchoToken.
    /// </summary>
    public static string Sth(string id, string status = "Commit", string plan = "BAR", string start = "2027-01-10", string end = "2027-01-12", string hotel = "STH01") =>
        $"<OTA_HotelResNotifRQ EchoToken=\"E{id}\" TimeStamp=\"2026-12-14T10:00:00\" ResStatus=\"{status}\" Version=\"1.0\"><HotelReservations>" +
        $"<HotelReservation CreateDateTime=\"2026-12-14T10:00:00\"><UniqueID ID=\"{id}\" Type=\"14\"/><RoomStays><RoomStay>" +
        $"<RoomTypes><RoomType RoomTypeCode=\"DLX\" NumberOfUnits=\"1\"/></RoomTypes><RatePlans><RatePlan RatePlanCode=\"{plan}\"/></RatePlans>" +
        $"<TimeSpan Start=\"{start}\" End=\"{end}\"/><BasicPropertyInfo HotelCode=\"{hotel}\" HotelName=\"Sea Breeze Resort\"/></RoomStay></RoomStays>" +
        "<ResGuests><ResGuest><Profiles><ProfileInfo><Profile><Customer><PersonName><GivenName>Ann</GivenName><Surname>Lee</Surname></PersonName>" +
        "</Customer></Profile></ProfileInfo></Profiles></ResGuest></ResGuests></HotelReservation></HotelReservations></OTA_HotelResNotifRQ>";

    public static string Chmgr(string root, string id, string plan = "BAR", string start = "2027-02-01", string end = "2027-02-03", string stay = null)
    {
        // A given stay replaces the whole RoomStays block; otherwise one STD room runs from start
        // to end.
        stay ??= $"<RoomStays><RoomStay><RoomTypes><RoomType RoomTypeCode=\"STD\"/></RoomTypes><RatePlans><RatePlan RatePlanCode=\"{plan}\"/></RatePlans>" +
            $"<TimeSpan Start=\"{start}\" End=\"{end}\"/></RoomStay></RoomStays>";
        return $"<{root} EchoToken=\"E{id}\" TimeStamp=\"2026-12-14T10:00:00\" Version=\"1.0\"><POS><Source><RequestorID ID=\"axruser\"/></Source></POS>" +
            $"<HotelReservations><HotelReservation><UniqueID ID=\"{id}\" Type=\"14\"/>{stay}<ResGuests><ResGuest><Profiles><ProfileInfo><Profile><Customer>" +
            "<PersonName><GivenName>Bo</GivenName><Surname>Ng</Surname></PersonName></Customer></Profile></ProfileInfo></Profiles></ResGuest></ResGuests>" +
            $"<BasicPropertyInfo HotelCode=\"AXR01\"/></HotelReservation></HotelReservations></{root}>";
    }

    /// <summary>
    /// Uses the same guest name and hotel that Chmgr writes for the same id.
    /// </summary>
    public static string ChmgrCancel(string id) =>
        $"<OTA_CancelRQ EchoToken=\"C{id}\" TimeStamp=\"2026-12-14T10:00:00\" Version=\"1.0\"><POS><Source><RequestorID ID=\"axruser\"/></Source></POS>" +
        $"<UniqueID ID=\"{id}\" Type=\"14\"/><Verification><PersonName><GivenName>Bo</GivenName><Surname>Ng</Surname></PersonName>" +
        "<BasicPropertyInfo HotelCode=\"AXR01\"/></Verification></OTA_CancelRQ>";
}

/// <summary>
/// Binds SiteFixture to the "site" collection, so one site process serves every class marked with
/// it.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }
