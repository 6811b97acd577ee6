using System;

namespace ImapBackupTool.Core.Licensing
{
    public static class PurchaseLinks
    {
        public static void OpenPurchaseWebsite() => throw new NotImplementedException();
    }
}
