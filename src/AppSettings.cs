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
