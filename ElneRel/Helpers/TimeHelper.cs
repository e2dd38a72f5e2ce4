/*
 * Renders a TimeSpan as "H hours, M minutes" from one hour up and as "M minutes, S seconds" below
 * that, using the singular unit when a value is 1.
 */
using System;
using System.Text;

namespace ElneRel.Helpers
{
    class TimeHelper
    {
        public static string ToReadableString(TimeSpan span)
        {
            StringBuilder sb = new StringBuilder();
            if (span.TotalHours >= 1)
            {
                int totalHour = (int) Math.Floor(span.TotalHours);
                // Above 200 hours, both numbers are shown as an em dash, while the unit endings
                // still follow the real values.
                sb.AppendFormat("{0} hour", totalHour <= 200 ? totalHour.ToString() : "\u2014");
                if (totalHour != 1)
                    sb.Append("s");
                sb.Append(", ");
                // Minutes is the 0–59 remainder, so 90 minutes gives "1 hour, 30 minutes".
                int totalMin = span.Minutes;
                sb.AppendFormat("{0} minute", totalHour <= 200 ? totalMin.ToString() : "\u2014");
                if (totalMin != 1)
                    sb.Append("s");
            }
            else
            {
                // Spans under an hour, including negative spans, come here and show the minute and
                // second remainders.
                sb.AppendFormat("{0} minute", span.Minutes);
                if (span.Minutes != 1)
                    sb.Append("s");
                sb.Append(", ");
                sb.AppendFormat("{0} second", span.Seconds);
                if (span.Seconds != 1)
                    sb.Append("s");
            }
            return sb.ToString();
        }
    }
}
