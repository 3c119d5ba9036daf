// Channel manager stand-in for this machine, where no channel manager can be reached: takes the
// OTA messages that the portal posts on http://127.0.0.1:8090/, keeps each one in the inbox folder
// (<number>_<root>.xml), checks it and answers the matching ..RS with Success, or with
// Errors/Error@ShortText when the check fails.
//   ChannelManager --inbox <folder> --hotels <hotels.txt> [--port 8090]
using System.Net;
using System.Text;
using System.Xml;

string wInbox = "inbox", wHotelsFile = "hotels.txt";
int wPort = 8090;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--inbox") wInbox = args[i + 1];
    else if (args[i] == "--hotels") wHotelsFile = args[i + 1];
    else if (args[i] == "--port") wPort = int.Parse(args[i + 1]);
}
Directory.CreateDirectory(wInbox);
var wHotels = File.ReadAllLines(wHotelsFile)
    .Where(l => l.Trim() != "" && !l.StartsWith('#'))
    .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    .ToDictionary(p => p[0], p => (User: p[1], Pwd: p[2]));
string[] wAnswers = { "OTA_HotelResNotifRS", "OTA_HotelResModifyNotifRS", "OTA_CancelRS" };
string[] wNotifs = { "OTA_HotelAvailNotifRQ", "OTA_HotelRateAmountNotifRQ" };
int wSeq = Directory.GetFiles(wInbox).Length;

var wListener = new HttpListener();
wListener.Prefixes.Add("http://127.0.0.1:" + wPort + "/");
wListener.Start();
Console.WriteLine("Channel manager stand-in listening on 127.0.0.1:" + wPort);
while (true)
{
    HttpListenerContext wCtx = await wListener.GetContextAsync();
    string wBody = new StreamReader(wCtx.Request.InputStream, Encoding.UTF8).ReadToEnd();
    var wDoc = new XmlDocument();
    string wRoot = "Unknown", wError = "";
    try
    {
        wDoc.LoadXml(wBody);
        wRoot = wDoc.DocumentElement.Name;
    }
    catch (XmlException ex)
    {
        wError = "Invalid XML: " + ex.Message;
    }
    File.WriteAllText(Path.Combine(wInbox, Interlocked.Increment(ref wSeq).ToString("D5") + "_" + wRoot + ".xml"), wBody);

    string wRs = wRoot.EndsWith("RQ") ? wRoot[..^2] + "RS" : wRoot;
    if (wError == "" && wNotifs.Contains(wRoot))
    {
        var wReq = (XmlElement)wDoc.GetElementsByTagName("RequestorID").Item(0);
        var wMsgs = (XmlElement)wDoc.DocumentElement.SelectSingleNode("AvailStatusMessages|RateAmountMessages");
        string wHotel = wMsgs?.GetAttribute("HotelCode") ?? "";
        if (!wHotels.TryGetValue(wHotel, out var wLogin))
            wError = "Invalid Hotel Code " + wHotel;
        else if (wReq == null || wReq.GetAttribute("ID") != wLogin.User || wReq.GetAttribute("MessagePassword") != wLogin.Pwd)
            wError = "Authentication failed for hotel " + wHotel;
    }
    else if (wError == "" && !wAnswers.Contains(wRoot))
        wError = "Unknown message " + wRoot;

    var wOut = new XmlDocument();
    XmlElement wTop = wOut.CreateElement(wRs);
    wTop.SetAttribute("Version", "1.0");
    wTop.SetAttribute("TimeStamp", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"));
    if (wDoc.DocumentElement?.HasAttribute("EchoToken") == true)
        wTop.SetAttribute("EchoToken", wDoc.DocumentElement.GetAttribute("EchoToken"));
    wOut.AppendChild(wTop);
    if (wError == "")
        wTop.AppendChild(wOut.CreateElement("Success"));
    else
    {
        XmlElement wErr = wOut.CreateElement("Error");
        wErr.SetAttribute("Type", "4");
        wErr.SetAttribute("ShortText", wError);
        wTop.AppendChild(wOut.CreateElement("Errors")).AppendChild(wErr);
    }
    byte[] wBytes = Encoding.UTF8.GetBytes(wOut.OuterXml);
    wCtx.Response.ContentType = "text/xml";
    wCtx.Response.OutputStream.Write(wBytes);
    wCtx.Response.Close();
}
