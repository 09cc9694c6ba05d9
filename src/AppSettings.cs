/*
 * The settings half of the launcher's JSON file: how the panel and tray behave, where and how often
 * backups are made, the PCs the drive has been used on, and the small state kept between runs.
 * OrbitData pairs these settings with the item list; Store reads and writes it.
 */
namespace OrbitLauncher;

/// <summary>Everything in the settings file: the settings and the item tree.</summary>
public sealed class OrbitData
{
    public AppSettings Settings { get; set; } = new();
    public List<LaunchItem> Items { get; set; } = [];
}

public sealed class AppSettings
{
    public string Theme { get; set; } = OrbitLauncher.Theme.ChoiceNames[0];
    public string Hotkey { get; set; } = "Ctrl+Alt+O";
    public bool LargeIcons { get; set; }
    public bool ShowPanelOnStartup { get; set; } = true;
    public bool StayOnTop { get; set; }
    public bool SingleClickRun { get; set; }
    public AfterRunAction AfterRun { get; set; }
    public CloseAction CloseButton { get; set; }
    public TrayAction TrayClick { get; set; } = TrayAction.ShowPanel;
    public TrayAction TrayDoubleClick { get; set; } = TrayAction.ShowPanel;
    public bool LaunchSets { get; set; } = true;
    public bool PerPcItems { get; set; }
    /// <summary>The PCs the drive has been used on.</summary>
    public List<KnownPc>? Pcs { get; set; }
    /// <summary>Blank for the backups folder beside the exe.</summary>
    public string BackupFolder { get; set; } = "";
    public BackupSchedule BackupSchedule { get; set; } = BackupSchedule.WhenThingsChange;
    public int MinutesBetweenBackups { get; set; } = 10;
    /// <summary>0 keeps them all.</summary>
    public int BackupsToKeep { get; set; } = 30;
    public bool SendBackupsToOneDrive { get; set; }
    public string OneDriveAuthority { get; set; } = "https://login.microsoftonline.com/common/oauth2/v2.0/";
    public string OneDriveGraph { get; set; } = "https://graph.microsoft.com/v1.0";
    public DriveBackupSettings? DriveBackup { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public string UpdateManifestUrl { get; set; } = TrayApp.WebsiteUrl + "/orbit/update.json";
    public UpdateState? UpdateState { get; set; }
    public WindowBounds? PanelBounds { get; set; }
}

/// <summary>A PC the drive has been used on, with the name the person gave it.</summary>
public sealed class KnownPc
{
    public string Name { get; set; } = "";
    public string? Label { get; set; }
}

/// <summary>What a click on the tray icon does, in the settings form's order.</summary>
public enum TrayAction { Menu, ShowPanel, Nothing }

public enum AfterRunAction { KeepOpen, HidePanel }

public enum CloseAction { HideToTray, Exit }

/// <summary>When automatic backups are made, in the settings form's order.</summary>
public enum BackupSchedule { Manual, WhenThingsChange, Hourly, Daily, Weekly }

/// <summary>The panel's saved position and size, with the DPI they were saved at (0 when unknown).</summary>
public sealed class WindowBounds
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Dpi { get; set; }

    public static WindowBounds From(Rectangle r) => new() { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height };
    public Rectangle ToRectangle() => new(X, Y, Width, Height);
}
