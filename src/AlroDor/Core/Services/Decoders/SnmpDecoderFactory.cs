namespace AlroDor.Core.Services.Decoders
{
    /// <summary>
    /// Factory of vendor-specific SNMP value decoders; no decoder is registered yet.
    /// </summary>
    public class SnmpDecoderFactory
    {
    }
}
