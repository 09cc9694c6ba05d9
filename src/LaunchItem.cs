using System.Text.Json.Serialization;

namespace OrbitLauncher;

/// <summary>What an entry in the list is. Programs, files, folders and web addresses are all apps.</summary>
public enum ItemKind { App, Group, Set, Separator }

/// <summary>One entry of the list: an app, a group or launch set with its items, or a separator.</summary>
public sealed class LaunchItem
{
    public ItemKind Kind { get; set; }
    public string? Name { get; set; }
    /// <summary>Stored portable; Launcher.Resolve gives the full path.</summary>
    public string? Path { get; set; }
    public string? Arguments { get; set; }
    public string? StartIn { get; set; }
    public string? Description { get; set; }
    public bool RunAsAdmin { get; set; }
    /// <summary>The PCs the item shows on; null for every PC.</summary>
    public List<string>? OnlyOn { get; set; }
    /// <summary>Seconds between the apps of a launch set.</summary>
    public int DelaySeconds { get; set; }
    public int RunCount { get; set; }
    public DateTime? LastRun { get; set; }
    public bool Collapsed { get; set; }
    /// <summary>The items of a group or set; null for the other kinds.</summary>
    public List<LaunchItem>? Items { get; set; }

    [JsonIgnore] public List<LaunchItem> Children => Items ??= [];
    [JsonIgnore] public bool IsApp => Kind == ItemKind.App;
    [JsonIgnore] public bool IsGroup => Kind == ItemKind.Group;
    [JsonIgnore] public bool IsSet => Kind == ItemKind.Set;
    [JsonIgnore] public bool IsSeparator => Kind == ItemKind.Separator;
    [JsonIgnore] public bool IsContainer => IsGroup || IsSet;
    [JsonIgnore] public string DisplayName =>
        !string.IsNullOrWhiteSpace(Name) ? Name! : System.IO.Path.GetFileNameWithoutExtension(Path ?? "");

    public static LaunchItem NewGroup(string name) => new() { Kind = ItemKind.Group, Name = name, Items = [] };
    public static LaunchItem NewSet(string name) => new() { Kind = ItemKind.Set, Name = name, Items = [] };
    public static LaunchItem NewSeparator() => new() { Kind = ItemKind.Separator };

    /// <summary>The apps in a list and in its groups, nested ones too.</summary>
    public static IEnumerable<LaunchItem> AllApps(IEnumerable<LaunchItem> list)
    {
        foreach (var item in list)
        {
            if (item.IsApp) yield return item;
            else if (item.IsGroup)
                foreach (var inner in AllApps(item.Children)) yield return inner;
        }
    }

    public static int CountApps(IEnumerable<LaunchItem> list) => AllApps(list).Count();

    /// <summary>The group or set whose list is <paramref name="list"/>; null for the top level.</summary>
    public static LaunchItem? ContainerOf(List<LaunchItem> roots, List<LaunchItem> list)
    {
        foreach (var item in roots)
        {
            if (item.Items is not { } children) continue;
            if (ReferenceEquals(children, list)) return item;
            if (ContainerOf(children, list) is { } found) return found;
        }
        return null;
    }
}
