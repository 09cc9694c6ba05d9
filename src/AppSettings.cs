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
