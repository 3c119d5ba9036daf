// SQL Server stand-in for this machine, where SQL Server can't be had: listens for TDS on
// 127.0.0.1:1433 and runs what it receives on SQLite, one file per database name given at login.
// It takes SQL batches, sp_executesql calls and transaction requests, and answers rows with their
// column names and types, row counts, and errors as ERROR tokens. PRELOGIN answers MARS off, which
// SqlClient takes as a plain connection. T-SQL that SQLite reads otherwise is mapped narrowly:
// ISNULL( becomes IFNULL(, and + beside a string literal joins strings.
//   SqlServer --dir <folder> [--port 1433] [--seed NAME=a.sql,b.sql ...]
// A database named by --seed whose file is absent is created from the given files.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

string wDir = ".";
int wPort = 1433;
var wSeeds = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--dir") wDir = args[i + 1];
    else if (args[i] == "--port") wPort = int.Parse(args[i + 1]);
    else if (args[i] == "--seed")
    {
        string[] wPart = args[i + 1].Split('=', 2);
        wSeeds[wPart[0]] = wPart[1].Split(',');
    }
}
Directory.CreateDirectory(wDir);
foreach (var wSeed in wSeeds)
{
    string wFile = TdsSession.fnDbFile(wDir, wSeed.Key);
    if (File.Exists(wFile)) continue;
    using var wCon = new SqliteConnection("Data Source=" + wFile);
    wCon.Open();
    foreach (string wSql in wSeed.Value)
    {
        using var wCmd = wCon.CreateCommand();
        wCmd.CommandText = "PRAGMA journal_mode=WAL;" + TdsSession.fnTranslate(File.ReadAllText(wSql));
        wCmd.ExecuteNonQuery();
    }
}

var wListener = new TcpListener(IPAddress.Loopback, wPort);
wListener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + wPort);
while (true)
{
    TcpClient wClient = await wListener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(wClient, wDir).fnRun());
}

class TdsSession
{
    const byte PKT_BATCH = 1, PKT_RPC = 3, PKT_REPLY = 4, PKT_ATTN = 6, PKT_TM = 14, PKT_LOGIN7 = 16, PKT_PRELOGIN = 18;
    const ushort DONE_MORE = 0x1, DONE_ERROR = 0x2, DONE_INXACT = 0x4, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
    static readonly byte[] crCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient crClient;
    readonly NetworkStream crStream;
    readonly string crDir;
    int crPacketSize = 4096;
    SqliteConnection crDb;
    SqliteTransaction crTrn;

    public TdsSession(TcpClient wClient, string wDir)
    {
        crClient = wClient;
        crStream = wClient.GetStream();
        crDir = wDir;
    }

    public static string fnDbFile(string wDir, string wName) => Path.Combine(wDir, wName.ToUpperInvariant() + ".db");

    public void fnRun()
    {
        try
        {
            while (true)
            {
                (byte wType, byte[] wData) = fnReadMessage();
                if (wData == null) break;
                var wOut = new MemoryStream();
                switch (wType)
                {
                    case PKT_PRELOGIN: fnPrelogin(wOut); break;
                    case PKT_LOGIN7: fnLogin(wData, wOut); break;
                    case PKT_BATCH: fnExecute(Encoding.Unicode.GetString(wData[fnSkipHeaders(wData)..]), null, wOut); break;
                    case PKT_RPC: fnRpc(wData, wOut); break;
                    case PKT_TM: fnTransaction(wData, wOut); break;
                    // Each request runs to the end before the next is read, so an attention
                    // cancels nothing and only gets its acknowledging DONE, while SQL Server stops
                    // the running batch.
                    case PKT_ATTN: fnDone(wOut, DONE_ATTN, 0, 0); break;
                    default: fnError(wOut, "Unsupported TDS packet type " + wType); fnDone(wOut, DONE_ERROR, 0, 0); break;
                }
                fnSend(wOut.ToArray());
            }
        }
        catch (IOException) { }
        finally
        {
            crTrn?.Dispose();
            crDb?.Dispose();
            crClient.Dispose();
        }
    }

    #region "Packets"
    (byte, byte[]) fnReadMessage()
    {
        var wData = new MemoryStream();
        byte wType = 0;
        var wHead = new byte[8];
        while (true)
        {
            if (!fnReadExact(wHead)) return (0, null);
            wType = wHead[0];
            var wBody = new byte[(wHead[2] << 8 | wHead[3]) - 8];
            if (!fnReadExact(wBody)) return (0, null);
            wData.Write(wBody);
            if ((wHead[1] & 1) != 0) return (wType, wData.ToArray());
        }
    }

    bool fnReadExact(byte[] wBuf)
    {
        int wGot = 0;
        while (wGot < wBuf.Length)
        {
            int n = crStream.Read(wBuf, wGot, wBuf.Length - wGot);
            if (n == 0) return false;
            wGot += n;
        }
        return true;
    }

    void fnSend(byte[] wData)
    {
        int wMax = crPacketSize - 8, wOff = 0;
        byte wId = 1;
        do
        {
            int n = Math.Min(wMax, wData.Length - wOff);
            var wPkt = new byte[n + 8];
            wPkt[0] = PKT_REPLY;
            wPkt[1] = (byte)(wOff + n >= wData.Length ? 1 : 0);
            wPkt[2] = (byte)((n + 8) >> 8);
            wPkt[3] = (byte)(n + 8);
            wPkt[6] = wId++;
            Array.Copy(wData, wOff, wPkt, 8, n);
            crStream.Write(wPkt);
            wOff += n;
        } while (wOff < wData.Length);
    }

    static int fnSkipHeaders(byte[] wData) => BitConverter.ToInt32(wData, 0);
    #endregion

    #region "Login"
    /// <summary>
    /// Encryption is refused, so logins and data travel unencrypted and a client that requires
    /// encryption cannot connect, unlike SQL Server.
    /// </summary>
    void fnPrelogin(MemoryStream wOut)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off), terminator.
        byte[][] wOpts = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] wIds = { 0, 1, 2, 4 };
        int wOff = wOpts.Length * 5 + 1;
        for (int i = 0; i < wOpts.Length; i++)
        {
            wOut.Write(new byte[] { wIds[i], (byte)(wOff >> 8), (byte)wOff, 0, (byte)wOpts[i].Length });
            wOff += wOpts[i].Length;
        }
        wOut.WriteByte(0xFF);
        foreach (var wOpt in wOpts) wOut.Write(wOpt);
    }

    /// <summary>
    /// No user name or password is checked, so every login is accepted, where SQL Server checks
    /// credentials.
    /// </summary>
    void fnLogin(byte[] wData, MemoryStream wOut)
    {
        crPacketSize = Math.Clamp(BitConverter.ToInt32(wData, 8), 512, 32767);
        string wDb = Encoding.Unicode.GetString(wData, BitConverter.ToUInt16(wData, 68), BitConverter.ToUInt16(wData, 70) * 2);
        if (wDb == "") wDb = "master";
        // Any name opens because SQLite creates a missing file, where SQL Server refuses an
        // unknown database and, for an empty name, uses the login's default database rather than
        // master.
        crDb = new SqliteConnection("Data Source=" + fnDbFile(crDir, wDb) + ";Default Timeout=60");
        crDb.Open();

        fnEnvChange(wOut, 1, fnBVarChar(wDb), fnBVarChar("master"));
        fnEnvChange(wOut, 7, fnBytes(crCollation), new byte[] { 0 });
        fnEnvChange(wOut, 4, fnBVarChar(crPacketSize.ToString()), fnBVarChar("4096"));
        var wAck = new MemoryStream();
        wAck.WriteByte(1);
        wAck.Write(new byte[] { 0x74, 0, 0, 4 });
        wAck.Write(fnBVarChar("Microsoft SQL Server"));
        wAck.Write(new byte[] { 13, 0, 0, 0 });
        wOut.WriteByte(0xAD);
        fnU16(wOut, wAck.Length);
        wOut.Write(wAck.ToArray());
        fnDone(wOut, 0, 0, 0);
    }

    static void fnEnvChange(MemoryStream wOut, byte wType, byte[] wNew, byte[] wOld)
    {
        wOut.WriteByte(0xE3);
        fnU16(wOut, 1 + wNew.Length + wOld.Length);
        wOut.WriteByte(wType);
        wOut.Write(wNew);
        wOut.Write(wOld);
    }
    #endregion

    #region "Requests"
    void fnRpc(byte[] wData, MemoryStream wOut)
    {
        int p = fnSkipHeaders(wData);
        int wNameLen = BitConverter.ToUInt16(wData, p); p += 2;
        string wProc = "";
        if (wNameLen == 0xFFFF) { wProc = BitConverter.ToUInt16(wData, p) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(wData, p); p += 2; }
        else { wProc = Encoding.Unicode.GetString(wData, p, wNameLen * 2); p += wNameLen * 2; }
        p += 2;
        var wParams = new List<(string, object)>();
        while (p < wData.Length && wData[p] != 0x80 && wData[p] != 0xFF)
        {
            int wLen = wData[p++];
            string wName = Encoding.Unicode.GetString(wData, p, wLen * 2);
            p += wLen * 2 + 1;
            wParams.Add((wName, fnReadValue(wData, ref p)));
        }
        // Only sp_executesql runs, and its second argument, the parameter declarations, is
        // skipped; SQL Server runs any existing procedure.
        if (!wProc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || wParams.Count == 0)
        {
            fnError(wOut, "Could not find stored procedure '" + wProc + "'.");
            fnDone(wOut, DONE_ERROR, 0, 0);
            return;
        }
        fnExecute(Convert.ToString(wParams[0].Item2), wParams.Skip(2).ToList(), wOut);
    }

    void fnTransaction(byte[] wData, MemoryStream wOut)
    {
        int p = fnSkipHeaders(wData);
        int wReq = BitConverter.ToUInt16(wData, p);
        byte[] wDesc = { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
        // Requests other than begin, commit and rollback change nothing yet get a success DONE,
        // and a begin's isolation level is not read, unlike SQL Server.
        if (wReq == 5)
        {
            crTrn = crDb.BeginTransaction();
            fnEnvChange(wOut, 8, wDesc, new byte[] { 0 });
        }
        else if (wReq == 7 || wReq == 8)
        {
            if (wReq == 7) crTrn?.Commit(); else crTrn?.Rollback();
            crTrn?.Dispose();
            crTrn = null;
            fnEnvChange(wOut, (byte)(wReq == 7 ? 9 : 10), new byte[] { 0 }, wDesc);
        }
        fnDone(wOut, 0, 0, 0);
    }

    void fnExecute(string wSql, List<(string, object)> wParams, MemoryStream wOut)
    {
        ushort wTrn = crTrn != null ? DONE_INXACT : (ushort)0;
        try
        {
            using var wCmd = crDb.CreateCommand();
            wCmd.Transaction = crTrn;
            wCmd.CommandText = fnTranslate(wSql);
            foreach (var (wName, wValue) in wParams ?? new())
                wCmd.Parameters.AddWithValue(wName, wValue ?? DBNull.Value);
            using var wRedr = wCmd.ExecuteReader();
            do
            {
                if (wRedr.FieldCount == 0) continue;
                var wRows = new List<object[]>();
                while (wRedr.Read())
                {
                    var wRow = new object[wRedr.FieldCount];
                    wRedr.GetValues(wRow);
                    wRows.Add(wRow);
                }
                fnResultSet(wOut, wRedr, wRows);
                fnDone(wOut, (ushort)(DONE_MORE | DONE_COUNT | wTrn), 0xC1, wRows.Count);
            } while (wRedr.NextResult());
            int wCount = wRedr.RecordsAffected;
            fnDone(wOut, (ushort)((wCount >= 0 ? DONE_COUNT : 0) | wTrn), 0, Math.Max(wCount, 0));
        }
        catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException || ex is FormatException)
        {
            fnError(wOut, ex.Message);
            fnDone(wOut, (ushort)(DONE_ERROR | wTrn), 0, 0);
        }
    }

    // ISNULL( becomes IFNULL(, and + beside a string literal becomes ||; string literals stay as they are.
    public static string fnTranslate(string wSql)
    {
        var wTokens = new List<string>();
        for (int i = 0; i < wSql.Length;)
        {
            int j = i + 1;
            if (wSql[i] == '\'')
            {
                while (j < wSql.Length && !(wSql[j] == '\'' && (j + 1 >= wSql.Length || wSql[j + 1] != '\''))) j += wSql[j] == '\'' ? 2 : 1;
                j = Math.Min(j + 1, wSql.Length);
            }
            else if (char.IsLetterOrDigit(wSql[i]) || wSql[i] == '_' || wSql[i] == '@')
                while (j < wSql.Length && (char.IsLetterOrDigit(wSql[j]) || wSql[j] == '_')) j++;
            wTokens.Add(wSql.Substring(i, j - i));
            i = j;
        }
        string fnNear(int k, int wStep)
        {
            for (k += wStep; k >= 0 && k < wTokens.Count; k += wStep)
                if (!string.IsNullOrWhiteSpace(wTokens[k])) return wTokens[k];
            return "";
        }
        var wSb = new StringBuilder();
        for (int k = 0; k < wTokens.Count; k++)
        {
            string t = wTokens[k];
            // A + between columns or parameters stays +, which SQLite takes as numeric addition,
            // so @p0 + @p1 on two strings gives a number where SQL Server joins them.
            if (t.Equals("ISNULL", StringComparison.OrdinalIgnoreCase) && fnNear(k, 1) == "(") t = "IFNULL";
            else if (t == "+" && (fnNear(k, -1).StartsWith('\'') || fnNear(k, 1).StartsWith('\''))) t = "||";
            wSb.Append(t);
        }
        return wSb.ToString();
    }
    #endregion

    #region "Values"
    object fnReadValue(byte[] d, ref int p)
    {
        // Decimal and numeric values become double, which can drop digits, and datetime becomes
        // text; other types, such as uniqueidentifier, throw FormatException, though SQL Server
        // takes them.
        byte wType = d[p++];
        switch (wType)
        {
            case 0x1F: return null;
            case 0x30: return (long)d[p++];
            case 0x32: return (long)d[p++];
            case 0x34: p += 2; return (long)BitConverter.ToInt16(d, p - 2);
            case 0x38: p += 4; return (long)BitConverter.ToInt32(d, p - 4);
            case 0x7F: p += 8; return BitConverter.ToInt64(d, p - 8);
            case 0x3E: p += 8; return BitConverter.ToDouble(d, p - 8);
            case 0x26: case 0x68: case 0x6D: case 0x6F:
                {
                    p++;
                    int n = d[p++];
                    p += n;
                    if (n == 0) return null;
                    if (wType == 0x6D) return n == 4 ? BitConverter.ToSingle(d, p - 4) : BitConverter.ToDouble(d, p - 8);
                    if (wType == 0x6F)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, p - n)).AddMilliseconds(BitConverter.ToUInt32(d, p - n + 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss");
                    return n == 1 ? d[p - 1] : n == 2 ? BitConverter.ToInt16(d, p - 2) : n == 4 ? BitConverter.ToInt32(d, p - 4) : BitConverter.ToInt64(d, p - 8);
                }
            case 0x6A: case 0x6C:
                {
                    p += 2;
                    int wScale = d[p++];
                    int n = d[p++];
                    p += n;
                    if (n == 0) return null;
                    var wMant = new System.Numerics.BigInteger(d.AsSpan(p - n + 1, n - 1), isUnsigned: true);
                    double wVal = (double)wMant / Math.Pow(10, wScale);
                    return d[p - n] == 1 ? wVal : -wVal;
                }
            case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                {
                    int wMax = BitConverter.ToUInt16(d, p); p += 2;
                    bool wText = wType != 0xA5 && wType != 0xAD;
                    if (wText) p += 5;
                    byte[] wBytes;
                    if (wMax == 0xFFFF)
                    {
                        long wTotal = BitConverter.ToInt64(d, p); p += 8;
                        if (wTotal == -1) return null;
                        var wBuf = new MemoryStream();
                        for (int n; (n = BitConverter.ToInt32(d, p)) != 0; p += n) { p += 4; wBuf.Write(d, p, n); }
                        p += 4;
                        wBytes = wBuf.ToArray();
                    }
                    else
                    {
                        int n = BitConverter.ToUInt16(d, p); p += 2;
                        if (n == 0xFFFF) return null;
                        wBytes = d[p..(p + n)];
                        p += n;
                    }
                    if (!wText) return wBytes;
                    return wType == 0xE7 || wType == 0xEF ? Encoding.Unicode.GetString(wBytes) : Encoding.UTF8.GetString(wBytes);
                }
            default: throw new FormatException("Unsupported parameter type 0x" + wType.ToString("X2"));
        }
    }

    void fnResultSet(MemoryStream wOut, SqliteDataReader wRedr, List<object[]> wRows)
    {
        int wCols = wRedr.FieldCount;
        var wKinds = new char[wCols];
        for (int c = 0; c < wCols; c++)
        {
            var wVals = wRows.Select(r => r[c]).Where(v => v is not DBNull).ToList();
            // Types come from the values: all whole numbers give bigint, numbers with any real
            // give float, all blobs give varbinary(max), and anything else, or no non-null value,
            // gives nvarchar(max); SQL Server sends declared types, so an int column arrives as
            // bigint and a datetime as text.
            wKinds[c] = wVals.Count == 0 ? 'S' : wVals.All(v => v is long) ? 'I' : wVals.All(v => v is long || v is double) ? 'F' : wVals.All(v => v is byte[]) ? 'B' : 'S';
        }
        wOut.WriteByte(0x81);
        fnU16(wOut, wCols);
        for (int c = 0; c < wCols; c++)
        {
            wOut.Write(new byte[] { 0, 0, 0, 0, 0x09, 0 });
            switch (wKinds[c])
            {
                case 'I': wOut.Write(new byte[] { 0x26, 8 }); break;
                case 'F': wOut.Write(new byte[] { 0x6D, 8 }); break;
                case 'B': wOut.Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
                default: wOut.Write(new byte[] { 0xE7, 0xFF, 0xFF }); wOut.Write(crCollation); break;
            }
            wOut.Write(fnBVarChar(wRedr.GetName(c)));
        }
        foreach (var wRow in wRows)
        {
            wOut.WriteByte(0xD1);
            for (int c = 0; c < wCols; c++)
            {
                object v = wRow[c];
                if (wKinds[c] == 'I' || wKinds[c] == 'F')
                {
                    if (v is DBNull) { wOut.WriteByte(0); continue; }
                    wOut.WriteByte(8);
                    wOut.Write(wKinds[c] == 'I' ? BitConverter.GetBytes((long)v) : BitConverter.GetBytes(Convert.ToDouble(v)));
                    continue;
                }
                if (v is DBNull) { wOut.Write(BitConverter.GetBytes(-1L)); continue; }
                byte[] wBytes = wKinds[c] == 'B' ? (byte[])v : Encoding.Unicode.GetBytes(v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                wOut.Write(BitConverter.GetBytes((long)wBytes.Length));
                if (wBytes.Length > 0) { wOut.Write(BitConverter.GetBytes(wBytes.Length)); wOut.Write(wBytes); }
                wOut.Write(BitConverter.GetBytes(0));
            }
        }
    }

    static void fnDone(MemoryStream wOut, ushort wStatus, ushort wCmd, long wCount)
    {
        wOut.WriteByte(0xFD);
        fnU16(wOut, wStatus);
        fnU16(wOut, wCmd);
        wOut.Write(BitConverter.GetBytes(wCount));
    }

    static void fnError(MemoryStream wOut, string wMsg)
    {
        var wTok = new MemoryStream();
        // Every error carries number 50000, state 1 and class 16, so SqlException.Number shows
        // 50000 rather than SQL Server's own number for that error.
        wTok.Write(BitConverter.GetBytes(50000));
        wTok.Write(new byte[] { 1, 16 });
        fnU16(wTok, wMsg.Length);
        wTok.Write(Encoding.Unicode.GetBytes(wMsg));
        wTok.Write(fnBVarChar("SQLSTANDIN"));
        wTok.Write(fnBVarChar(""));
        wTok.Write(BitConverter.GetBytes(1));
        wOut.WriteByte(0xAA);
        fnU16(wOut, wTok.Length);
        wOut.Write(wTok.ToArray());
    }

    static void fnU16(Stream wOut, long wVal) => wOut.Write(BitConverter.GetBytes((ushort)wVal));
    static byte[] fnBVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
    static byte[] fnBytes(byte[] b) => new[] { (byte)b.Length }.Concat(b).ToArray();
    #endregion
}
