namespace ImapBackupTool.Core.Licensing
{
    /// <summary>
    /// Says whether the program runs as the free edition. It is free until an activated licence
    /// configures it otherwise; the free edition backs up at most 10 emails from every folder
    /// and merges at most 10 messages.
    /// </summary>
    public sealed class CommercialModePolicy
    {
        public const int FreeEditionEmailsPerFolder = 10;

        private static volatile CommercialModePolicy _instance = new CommercialModePolicy(isFreeEdition: true);

        private CommercialModePolicy(bool isFreeEdition)
        {
            IsFreeEdition = isFreeEdition;
        }

        public static CommercialModePolicy Instance => _instance;

        public bool IsFreeEdition { get; }

        public static void Configure(bool isActivated)
        {
            _instance = new CommercialModePolicy(isFreeEdition: !isActivated);
        }
    }
}
