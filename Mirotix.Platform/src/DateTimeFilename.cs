/*
 * Produces the current UTC time as a stamp for file names: year, then month, day, hour, minute and
 * second each padded to two digits, joined by hyphens and ending in Z for UTC.
 */
using System;
using System.Linq;
using System.Text;

namespace Mirotix.Platform
{
    public class DateTimeFilename
    {
        public static string Now
        {
            get
            {
                var now = DateTime.Now.ToUniversalTime();

                StringBuilder builder = new StringBuilder();
                // Only the year is unpadded; fixed widths for the rest make stamps with four-digit
                // years sort as text in time order.
                builder.Append(String.Format("{0}", now.Year));
                builder.Append("-");
                builder.Append(String.Format("{0:00}", now.Month));
                builder.Append("-");
                builder.Append(String.Format("{0:00}", now.Day));
                builder.Append("-");
                builder.Append(String.Format("{0:00}", now.Hour));
                builder.Append("-");
                builder.Append(String.Format("{0:00}", now.Minute));
                builder.Append("-");
                builder.Append(String.Format("{0:00}", now.Second));
                builder.Append("Z");

                return builder.ToString();
            }
        }
    }
}
