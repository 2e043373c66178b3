using System;
using System.Configuration;

namespace Melretro.Pointbackup.Shared.Service
{
    /// <summary>
    /// Product-wide entry to the SOA provider chosen by the appSettings key "soaProvider" of the
    /// running program (WCF when absent or not a SoaProviderType name).
    /// </summary>
    public static class Broker
    {
        #region Methods

        /// <summary>
        /// Base address of a service on the given host and port for the configured provider:
        /// "net.tcp://host:port" for WCF, "tcp://host:port" for Remoting.
        /// </summary>
        public static string GetBaseAddressForProvider(string host, int port)
        {
            string scheme = GetProviderType() == SoaProviderType.Remoting ? "tcp" : "net.tcp";
            return string.Format("{0}://{1}:{2}", scheme, host, port);
        }

        /// <summary>
        /// The configured provider. The name match is case-sensitive, as in BackupServiceConfig.
        /// </summary>
        private static SoaProviderType GetProviderType()
        {
            string value = ConfigurationManager.AppSettings["soaProvider"];
            SoaProviderType provider;
            if (string.IsNullOrEmpty(value) || !Enum.TryParse(value, false, out provider))
            {
                provider = SoaProviderType.WCF;
            }
            return provider;
        }

        #endregion
    }
}
