namespace ISP
{
    public static class SystemConfig
    {
        /// <summary>
        /// The Firmware folder beside Update.exe, where the settings file and the firmware image
        /// are looked up.
        /// </summary>
        public static string SearchPath;
    }
}
