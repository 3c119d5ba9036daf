// Stand-in for the CDO (Collaboration Data Objects) mail library, which can't be had here:
// the configuration fields are kept by name and Message.Send hands on to System.Net.Mail.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace CDO
{
    public class Configuration
    {
        private readonly Fields crFields = new Fields();
        public Fields Fields { get { return crFields; } }
    }

    public class Field
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class Fields
    {
        private readonly List<Field> crList = new List<Field>();
        private Dictionary<string, object> crSaved = new Dictionary<string, object>();

        public Field this[string wName]
        {
            get
            {
                Field wField = crList.Find(f => f.Name == wName);
                if (wField == null)
                {
                    wField = new Field { Name = wName };
                    crList.Add(wField);
                }
                return wField;
            }
        }

        public Field this[int wIndex] { get { return crList[wIndex]; } }

        public int Count { get { return crList.Count; } }

        public void Update()
        {
            crSaved = new Dictionary<string, object>();
            foreach (Field wField in crList)
                crSaved[wField.Name] = wField.Value;
        }

        internal string fnValue(string wName)
        {
            object wValue;
            return crSaved.TryGetValue("http://schemas.microsoft.com/cdo/configuration/" + wName, out wValue) ? Convert.ToString(wValue) : "";
        }
    }

    public class Message
    {
        public Configuration Configuration { get; set; }
        public bool MimeFormatted { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string HTMLBody { get; set; }

        public void Send()
        {
            Fields wFields = Configuration.Fields;
            // An unset smtpserverport makes Convert.ToInt32 throw, where CDO uses port 25;
            // sendusing is never read.
            using (SmtpClient wSmtp = new SmtpClient(wFields.fnValue("smtpserver"), Convert.ToInt32(wFields.fnValue("smtpserverport"))))
            using (MailMessage wMsg = new MailMessage(From, To, Subject, MimeFormatted ? "" : HTMLBody))
            {
                wMsg.IsBodyHtml = true;
                if (MimeFormatted)
                {
                    AlternateView wHtml = AlternateView.CreateAlternateViewFromString(HTMLBody, null, "text/html");
                    wHtml.TransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                    wMsg.AlternateViews.Add(wHtml);
                }
                wSmtp.EnableSsl = wFields.fnValue("smtpusessl") == "True";
                // Credentials go only when smtpauthenticate's saved value prints as "True"; CDO
                // takes 1 (basic) or 2 (NTLM), and both send none here.
                if (wFields.fnValue("smtpauthenticate") == "True")
                    wSmtp.Credentials = new NetworkCredential(wFields.fnValue("sendusername"), wFields.fnValue("sendpassword"));
                wSmtp.Send(wMsg);
            }
        }
    }
}
