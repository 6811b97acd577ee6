using ImapBackupTool.Common.Helpers;

namespace ImapBackupTool.Core.Licensing
{
    public static class PurchaseLinks
    {
        public const string PurchaseUrl = "https://www.vendor.example/buy";

        /// <summary>A failed launch is logged by AppLinks and not thrown, since the callers are click handlers.</summary>
        public static void OpenPurchaseWebsite() => AppLinks.OpenUrl(PurchaseUrl);
    }
}
