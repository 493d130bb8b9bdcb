using System;

namespace Base
{
    public static class Utils
    {
        /// <summary>
        /// The running operating system.
        /// </summary>
        public static string OSVersion
        {
            get { return Environment.OSVersion.ToString(); }
        }
    }
}
