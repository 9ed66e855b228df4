using System;
using System.Text;

namespace BubbleGauge.Logic
{
    public static class TimeText
    {
        /// <summary>
        /// Seconds to 99 are bare ("14s"); beyond that m:ss (123 s => "2:03").
        /// Rounded up, so only a genuinely empty barrier shows "0s".
        /// </summary>
        public static string Format(float seconds)
        {
            // Example: 14.2 s shows 15s, and zero or negative shows 0s.
            int whole = seconds <= 0f ? 0 : (int)Math.Ceiling(seconds);
            if (whole <= 99)
            {
                return whole + "s";
            }
            // Example: 100 s shows 1:40.
            return $"{whole / 60}:{whole % 60:00}";
        }

        /// <summary>
        /// Spoken form for on-screen messages: below 100 seconds said in seconds, except whole
        /// minutes, which say so ("2 minutes"); other times keep their colons.
        /// </summary>
        public static string Spoken(int seconds)
        {
            // Example: 45 and 90 say seconds, 60 says 1 minute, 120 says 2 minutes, and 125 stays
            // 2:05.
            if (seconds < 60 || (seconds <= 99 && seconds % 60 != 0))
            {
                return seconds == 1 ? "1 second" : seconds + " seconds";
            }
            if (seconds % 60 == 0)
            {
                return seconds == 60 ? "1 minute" : (seconds / 60) + " minutes";
            }
            return $"{seconds / 60}:{seconds % 60:00}";
        }

        /// <summary>
        /// Characters one above another rather than side by side.
        /// </summary>
        public static string Stack(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            // The capacity covers each character plus its newline.
            StringBuilder sb = new StringBuilder(text.Length * 2);
            for (int i = 0; i < text.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }
}
