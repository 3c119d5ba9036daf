// Stand-in for the CommonFunction library (date formatting), which can't be had here.
using System;
using System.Globalization;

namespace CommonFunction
{
    public class csDate
    {
        public enum wDateFormat { DateTime }

        public static string wFormatDate(string wDate, wDateFormat wFormat)
        {
            return Convert.ToDateTime(wDate).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
