/*
 * Compile-time strings naming the product, its console, services and repository, plus a product
 * id, a version string, support, update and purchase web pages, and a sales contact address. The
 * two integers are percent-used thresholds, with critical at 95 above warning at 90.
 */
namespace Melretro.Pointbackup.Application.ManagementModels
{
    public static class Constants
    {
        public const string ProductName = "Brabefen SharePoint Backup";
        public const string OldProductName = "Melretro SharePoint backup";

        public const string ApplicationName = "Brabefen SharePoint Backup Management Console";
        public const string ApplicationName_BackupSvc = "Brabefen SharePoint Backup Service";
        public const string ApplicationName_MgmtSvc = "Brabefen SharePoint Backup Management Service";
        public const string ApplicationName_Repository = "Brabefen SharePoint Backup Repository";

        public const string ApplicationProductId = "pointbackup";
        public const string ApplicationProductVersion = "40000";

        public const string SupportUrl = "http://www.brabefen.com/support/?utm_source=spbackup&utm_medium=in-app";
        public const string UpdatesUrl = "http://www.brabefen.com/content/sharepoint-backup";
        public const string BuyNowUrl = "http://www.brabefen.com/contactus.aspx?utm_source=spbackup&utm_medium=in-app";

        public const string SalesEmailAddress = "sales@brabefen.com";

        /// <summary>
        /// Const values are copied into callers when they compile, so changing one needs a rebuild
        /// of every assembly that uses it.
        /// </summary>
        public const int PercentUsedCriticalValue = 95;
        public const int PercentUsedWarningValue = 90;
    }
}
