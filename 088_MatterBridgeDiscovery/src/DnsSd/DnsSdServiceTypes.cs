namespace MatterBridge.Discovery.DnsSd
{
    /// <summary>
    /// Standard DNS-SD service-type strings used by Matter commissionable/operational advertisements.
    /// </summary>
    public static class DnsSdServiceTypes
    {
        /// <summary>
        /// These names are compared and merged case-insensitively by the options normalizer. The
        /// two Thread entries are the ones used for extra Thread discovery queries.
        /// </summary>
        public const string MatterCommissionable = "_matterc._udp.local";
        public const string MatterOperational = "_matter._tcp.local";
        public const string MatterCommissioner = "_matterd._udp.local";
        public const string ThreadMeshCoP = "_meshcop._udp.local";
        public const string ThreadOpenThread = "_openthread._udp.local";
    }
}
