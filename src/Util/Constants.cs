using System;

namespace Bradenix.Util
{
    public static class Constants
    {
        /// <summary>
        /// Timeout of every request to the backend.
        /// </summary>
        public static readonly TimeSpan CONNECTION_TIMEOUT = TimeSpan.FromSeconds(30);

        /// <summary>
        /// How often a running client checks for a new version.
        /// </summary>
        public static readonly TimeSpan UpdatePollInterval = TimeSpan.FromHours(4);
    }
}
