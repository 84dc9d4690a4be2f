namespace PrireRex.Phone
{
    /// <summary>
    /// Platforms the phone is built into; each reads the provisioned dial-out rules in its own way.
    /// </summary>
    public enum PlatformType
    {
        ESCIO,
        ESCIOLight,
        ESCV
    }

    /// <summary>
    /// Product settings that the phone reads when it starts.
    /// </summary>
    public static class Properties
    {
        static Properties()
        {
            IsSubscriptionEnabled = true;
            PlatformType = PlatformType.ESCIO;
            SipUserAgent = "PrireRex";
        }

        public static bool IsSubscriptionEnabled { get; set; }
        public static PlatformType PlatformType { get; set; }
        public static string SipUserAgent { get; set; }
    }
}
