namespace Library.Utils
{
    public static class VersionHelper
    {
        /// <summary>
        /// The log directory chosen for this installation of the program, from the
        /// RSPRODUCTION_LOG_DIRECTORY environment variable; null when none is chosen.
        /// </summary>
        public static string GetLogBaseDirectory()
        {
            return System.Environment.GetEnvironmentVariable("RSPRODUCTION_LOG_DIRECTORY");
        }
    }
}
