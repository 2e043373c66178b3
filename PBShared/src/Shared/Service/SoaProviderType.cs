namespace Melretro.Pointbackup.Shared.Service
{
    /// <summary>
    /// The transport the services use; chosen by the appSettings key "soaProvider".
    /// </summary>
    public enum SoaProviderType
    {
        /// <summary>WCF over net.tcp.</summary>
        WCF,

        /// <summary>.NET Remoting over tcp.</summary>
        Remoting
    }
}
