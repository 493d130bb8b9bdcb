namespace Eldelin
{
    /// <summary>
    /// Values the program sets at start-up for its reports.
    /// </summary>
    public static class Debug
    {
        public static string SerialNumber;

        /// <summary>
        /// Stays null until a user is known.
        /// </summary>
        public static string UserId;

        public static string Version;
    }
}
