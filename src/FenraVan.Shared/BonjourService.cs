namespace FenraVan.Shared;

/// <summary>
/// Custom Bonjour service for FenraVan discovery
/// </summary>
public static class BonjourService
{
    /// <summary>
    /// Bonjour service type for FenraVan network communication
    /// Format: _quanodor._tcp.local
    /// </summary>
    public const string ServiceType = "_quanodor._tcp.";

    /// <summary>
    /// Bonjour service domain
    /// </summary>
    public const string ServiceDomain = "local.";

    /// <summary>
    /// Protocol version for compatibility checking
    /// </summary>
    public const string ProtocolVersion = "1.0";

    /// <summary>
    /// Service TXT record keys
    /// </summary>
    public static class TXTRecordKey
    {
        /// <summary>
        /// TXT record key for protocol version
        /// </summary>
        public const string Version = "version";

        /// <summary>
        /// TXT record key for computer name
        /// </summary>
        public const string ComputerName = "computerName";

        /// <summary>
        /// TXT record key for PowerPoint availability
        /// </summary>
        public const string HasPowerPoint = "hasPowerPoint";
    }
}
