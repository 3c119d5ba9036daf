/*
 * Compiles a small console program with Mono against copies of the site's assembly and wins.xml in
 * a fresh temporary folder, runs it, and compares its printed lines with the values and row counts
 * the database classes should return. Run starts a process and returns its standard output
 * followed by its standard error.
 */
using System.Diagnostics;
using Xunit;

namespace ChannelManagerPortal.Tests;

// clsDbUtil and clsDbAccess are public classes of the site's assembly that no page calls: a small
// program built with Mono's compiler calls them as any caller would, against the running stand-in.
[Collection("site")]
public class DbClassTests(SiteFixture site)
{
    private static string Run(string file, string args, string dir)
    {
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        // MONO_IOMAP set to all lets Mono match file paths without regard to case.
        info.Environment["MONO_IOMAP"] = "all";
        using var p = Process.Start(info);
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        // Both streams are read to the end before waiting, so the returned text holds everything
        // the program printed.
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void Db_classes_read_wins_xml_rows_and_a_double_and_roll_back_or_commit()
    {
        // A new folder keeps the assembly and wins.xml beside the compiled caller, where the run
        // looks for them.
        string dir = Directory.CreateTempSubdirectory("cmp-db").FullName;
        File.Copy(Path.Combine(site.Root, "src", "bin", "ChannelManagerPortal.dll"), Path.Combine(dir, "ChannelManagerPortal.dll"));
        File.Copy(Path.Combine(site.Root, "src", "wins.xml"), Path.Combine(dir, "wins.xml"));
        File.WriteAllText(Path.Combine(dir, "Caller.cs"), """
            using System;
            using ChannelManagerPortal;
            class Caller
            {
                static void Main()
                {
                    clsDbUtil util = new clsDbUtil();
                    Console.WriteLine(util.FnGetServerName() + "|" + clsDbUtil.SNM + "|" + clsDbUtil.DbNm + "|" + clsDbUtil.Uid + "|" + util.GDSCode + "|" + util.CompID);
                    clsDbAccess db = new clsDbAccess("Server=127.0.0.1,1433;Database=HOTELS;UID=sa;Pwd=hotel;");
                    Console.WriteLine(db.fnSelectDbl("SELECT AMOUNT FROM PMS_RATE WHERE COMPANY_ID='H001' AND ROOM_TYPE='STD' AND RATE_DT='2027/01/05'"));
                    string onePooled = "Server=127.0.0.1,1433;Database=HOTELS;UID=sa;Pwd=hotel;Max Pool Size=1;Connect Timeout=3;";
                    Console.WriteLine(new clsDbAccess(onePooled).fnSelectRecords("SELECT * FROM FO_CONT").Rows.Count + "|" + new clsDbAccess(onePooled).fnSelectInt("SELECT 7"));
                    util.wsConString = "Server=127.0.0.1,1433;Database=HOTELS;UID=sa;Pwd=hotel;";
                    foreach (bool commit in new[] { false, true })
                    {
                        util.wsOpenConnection(true);
                        util.wsInsert("INSERT INTO FO_CONT (COMPANY_ID,S16_IND) VALUES ('TX1','0')");
                        util.wsCloseConnection(commit, !commit);
                        util.wsOpenConnection();
                        Console.WriteLine(util.wsGetInt("SELECT COUNT(*) FROM FO_CONT WHERE COMPANY_ID='TX1'"));
                        util.wsCloseConnection();
                    }
                }
            }
            """);
        // The compiler must print nothing, so even a warning fails the test.
        Assert.Equal("", Run("mcs", "-r:ChannelManagerPortal.dll -r:System.Data.dll Caller.cs", dir).Trim());
        // Line three, 2|7, needs two clsDbAccess objects in turn on a pool of one connection with
        // a three-second timeout, so the first must have given its connection back; the last two
        // lines show the insert rolled back (0) when commit is false and kept (1) when it is true.
        Assert.Equal(new[] { "True|127.0.0.1,1433|PORTAL|sa|STH|PD01", "90", "2|7", "0", "1" }, Run("mono", "Caller.exe", dir).Trim().Split('\n'));
    }
}
