using System;

namespace Bradenix.Util
{
    /// <summary>
    /// Converts between DateTime and Unix time in seconds, UTC.
    /// </summary>
    public static class TimeStampUtil
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime ToDateTime(long unixTimeSeconds)
        {
            return Epoch.AddSeconds(unixTimeSeconds);
        }

        public static double FromDateTime(DateTime dateTime)
        {
            return Math.Floor((dateTime.ToUniversalTime() - Epoch).TotalSeconds);
        }
    }
}
