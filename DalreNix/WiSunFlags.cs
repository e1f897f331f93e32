namespace DalreNix
{
    /// <summary>
    /// Process-wide flags of the Wi-SUN certificate handling.
    /// </summary>
    public static class WiSunFlags
    {
        /// <summary>Set when a certificate with the Wi-SUN end date 99991231235959Z was seen.</summary>
        public static bool EndDateDetected;
        public static bool EnableEndDateOverride;
    }
}
