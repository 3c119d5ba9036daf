// Stand-in for the WinMail library (plain SMTP mail), which can't be had here.
using System.Net.Mail;

namespace WinMail
{
    public class ClsMail
    {
        public void wMail(string wHost, int wPort, string wFrom, string wTo, string wSubject, string wBody)
        {
            using (SmtpClient wSmtp = new SmtpClient(wHost, wPort))
            using (MailMessage wMsg = new MailMessage(wFrom, wTo, wSubject, wBody))
                wSmtp.Send(wMsg);
        }
    }
}
