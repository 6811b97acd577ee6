using System;
using System.Collections.Generic;
using ImapBackupTool.Common.Models;

/// <summary>
/// What the Home page and the multi-account dialog hand to the backup page for one account. It has
/// no namespace because the main window names it global::BackupParams.
/// </summary>
public class BackupParams
{
    public string Email { get; set; }
    public string Password { get; set; }
    public string ImapHost { get; set; }
    public int Port { get; set; } = 993;
    public bool UseSsl { get; set; } = true;
    /// <summary>"PST", "EML", "MBOX", "PDF", "HTML", "MSG" or "OST", as the format cards tag them.</summary>
    public string SaveFormat { get; set; } = "PST";
    public string DestinationPath { get; set; }
    public bool SplitPst { get; set; }
    public int SplitSizeGb { get; set; }
    public bool UseDateRange { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public bool SkipDuplicates { get; set; }
    public List<string> SelectedFolderNames { get; set; } = new List<string>();
    public Dictionary<string, int> FolderEmailCounts { get; set; } = new Dictionary<string, int>();
    public Dictionary<string, string> FolderDisplayNames { get; set; } = new Dictionary<string, string>();
    public ExportLayoutMode ExportLayoutMode { get; set; }
}
