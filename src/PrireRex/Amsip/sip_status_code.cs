namespace PrireRex.Amsip
{
    /// <summary>
    /// SIP answer codes passed to the engine.
    /// </summary>
    public enum sip_status_code
    {
        SIP_DECLINE = 603
    }
}
