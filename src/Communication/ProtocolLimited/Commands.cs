namespace RALMEDEX.DASLib.Communication.ProtocolLimited
{
    /// <summary>
    /// Commands that only units of a recent enough protocol version understand; the value of
    /// each is the first protocol version that has it.
    /// </summary>
    public enum Commands
    {
        QuerySystemAttribute = 2,
        QueryHardwareConfiguration = 3,
        QueryMSP430FirmwareReport = 3,
        QUERY_MSP430_FW_VERSION = 3
    }
}
