/*
 * Tests Store's save, load, backup, recovery, restore and parsing, and PStartImporter, with Store
 * pointed at a fresh temporary folder for each test. Pointing Store at the same folder again and
 * calling Load reads back what Save wrote. Snapshot serializes Store.Data to JSON, so whole lists
 * and settings can be compared as one string. Backups lists the default backup folder's file names
 * in name order for the pruning test.
 */
using System.IO;
using System.Text.Json;

namespace OrbitLauncher.Tests;

// Saves, loads, backs up and imports through Store and PStartImporter in a temporary app folder.
[Collection("Store")]
public class StoreTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "orbit-store-" + Guid.NewGuid().ToString("N"))).FullName;

    public StoreTests() => Store.UseFolderForTests(_dir);

    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>
    /// The .exe paths are never started, so the files needn't exist.
    /// </summary>
    static LaunchItem App(string name) => new() { Kind = ItemKind.App, Name = name, Path = "Apps/" + name + ".exe" };

    static string Snapshot() => JsonSerializer.Serialize(Store.Data);

    /// <summary>
    /// Timestamped names sort by name in date order, because the date comes first, year to second.
    /// </summary>
    string[] Backups() => Directory.GetFiles(Store.DefaultBackupDir).Select(Path.GetFileName).OrderBy(f => f).ToArray()!;

    [Fact]
    public void SaveThenLoadGivesTheSameItemsAndSettings()
    {
        var group = LaunchItem.NewGroup("Tools");
        // This child sets every stored field to a non-default value, including quoted arguments
        // and a non-ASCII description, so a dropped or mangled field changes the snapshot.
        group.Children.Add(new LaunchItem
        {
            Kind = ItemKind.App, Name = "Editor", Path = "Apps/ed.exe", Arguments = "-n \"a b\"", StartIn = "Work", Description = "édit",
            RunAsAdmin = true, OnlyOn = ["PC1"], RunCount = 3, LastRun = new DateTime(2024, 5, 6, 7, 8, 9), Collapsed = true
        });
        var set = LaunchItem.NewSet("Morning");
        set.DelaySeconds = 5;
        set.Children.Add(App("mail"));
        Store.Items.AddRange([group, LaunchItem.NewSeparator(), set]);
        Store.Settings.LargeIcons = true;
        Store.Settings.BackupSchedule = BackupSchedule.Daily;
        Store.Settings.TrayClick = TrayAction.Menu;
        Store.Settings.Pcs = [new KnownPc { Name = "PC1", Label = "Desk" }];
        var saved = Snapshot();

        Assert.True(Store.Save());
        // Store is pointed at the same folder again before Load, so the loaded data comes from the
        // saved file.
        Store.UseFolderForTests(_dir);
        Assert.Equal(Store.LoadResult.Loaded, Store.Load());
        Assert.Equal(saved, Snapshot());
    }

    [Fact]
    public void ADamagedFileIsKeptAndTheNewestBackupRecovered()
    {
        Store.Items.Add(App("old"));
        Store.Save();
        // The first backup is renamed to an older timestamp, so recovery has to pick the later
        // backup holding "newest".
        File.Move(Store.BackupNow()!, Path.Combine(Store.DefaultBackupDir, "OrbitLauncher 2000-01-01 00-00-00.json"));
        Store.Items[0].Name = "newest";
        Store.Save();
        var newest = Store.BackupNow();

        // The file is cut off mid-array, so it can't be parsed.
        File.WriteAllText(Store.DataPath, "{ \"items\": [ broken");
        Assert.Equal(Store.LoadResult.Damaged, Store.Load());
        // The damaged file is copied aside unchanged.
        Assert.Equal("{ \"items\": [ broken", File.ReadAllText(Store.DamagedCopyPath!));
        // Save returns false while the loaded data is damaged, and succeeds again only after
        // recovery.
        Assert.False(Store.Save());

        Assert.Equal(Store.LoadResult.RecoveredFromBackup, Store.RecoverFromBackup());
        Assert.Equal(newest, Store.RecoveredFrom);
        Assert.Equal("newest", Store.Items.Single().Name);
        Assert.True(Store.Save());
        Assert.Equal("newest", Store.Parse(File.ReadAllText(Store.DataPath)).Items.Single().Name);
    }

    [Fact]
    public void BackupNowThenRestoreBringsBackTheSavedList()
    {
        Store.Items.Add(App("kept"));
        Store.Save();
        var backup = Store.BackupNow(manual: true)!;
        Store.Items[0] = App("replaced");
        Store.Save();

        // Restore takes the backup's text, replaces the list and also writes it to the data file.
        Store.Restore(File.ReadAllText(backup));
        Assert.Equal("kept", Store.Items.Single().Name);
        Assert.Equal("kept", Store.Parse(File.ReadAllText(Store.DataPath)).Items.Single().Name);
    }

    [Fact]
    public void ImportingAPStartListGivesItsGroupsAndPrograms()
    {
        var xml = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "PStart")).FullName, "PStart.xml");
        File.WriteAllText(xml, """
            <?xml version="1.0" encoding="UTF-8"?>
            <start><files>
              <files name="Tools">
                <file name="Editor"><path>../Apps/ed.exe</path><parameters>-n</parameters><runcount>4</runcount><rundate>2024/05/06 07:08:09</rundate></file>
              </files>
              <separator />
              <file name="Site"><path>https://example.org/</path></file>
            </files></start>
            """);

        // The Editor's path ../Apps/ed.exe is relative to the PStart folder. It comes out as
        // Apps/ed.exe relative to the app folder.
        var items = PStartImporter.Load(xml);

        Assert.Equal([ItemKind.Group, ItemKind.Separator, ItemKind.App], items.Select(i => i.Kind));
        var editor = items[0].Children.Single();
        Assert.Equal(("Tools", "Editor", Path.Combine("Apps", "ed.exe"), "-n", 4), (items[0].Name, editor.Name, editor.Path, editor.Arguments, editor.RunCount));
        // The rundate, written year/month/day with the time, becomes LastRun.
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), editor.LastRun);
        // A web address is kept as the item's Path unchanged.
        Assert.Equal("https://example.org/", items[2].Path);
        // CountApps counts apps inside groups too: Editor in Tools plus Site gives 2.
        Assert.Equal(2, LaunchItem.CountApps(items));
    }

    [Fact]
    public void ParseKeepsOnlyAppsInSetsAndClampsTheDelay()
    {
        // Parse accepts a comment and trailing commas. Inside a set it keeps only apps, dropping
        // the separator, the group and the null. It clears an app's own items. It clamps the
        // delay, so 90 becomes 60 and -5 becomes 0.
        var data = Store.Parse("""
            { // hand-edited
              "items": [
                { "kind": "set", "delaySeconds": 90, "items": [ { "kind": "app", "name": "a", "items": [] }, { "kind": "separator" }, { "kind": "group" }, null ] },
                { "kind": "set", "delaySeconds": -5 },
                { "kind": "app", "items": [ { "kind": "app" } ] },
              ],
            }
            """);

        Assert.Equal("a", data.Items[0].Children.Single().Name);
        Assert.Null(data.Items[0].Children[0].Items);
        Assert.Equal([60, 0], data.Items.Take(2).Select(i => i.DelaySeconds));
        // A top-level app's items are dropped too.
        Assert.Null(data.Items[2].Items);
    }

    [Fact]
    public void OnlyARealChangeIsBackedUpAndPruningKeepsBackupsToKeep()
    {
        Store.Items.Add(App("a"));
        Store.Save();
        Store.UseFolderForTests(_dir);
        Store.Load();
        Store.Items[0].RunCount++;
        Store.Items[0].LastRun = DateTime.Now;
        // Changing only RunCount and LastRun saves without a backup; the backup folder isn't even
        // created.
        Store.Save();
        Assert.False(Directory.Exists(Store.DefaultBackupDir));

        Store.Items[0].Name = "b";
        Store.Save();
        // Renaming the item is a real change, so that save makes exactly one backup.
        var first = Assert.Single(Backups());

        var dir = Store.DefaultBackupDir;
        // Plants two older automatic backups, one with a " (2)" suffix, plus a manual one and a
        // file whose name isn't a timestamp.
        foreach (var name in new[] { "OrbitLauncher 2001-01-01 00-00-00.json", "OrbitLauncher 2002-01-01 00-00-00 (2).json", "OrbitLauncher 2000-01-01 00-00-00 manual.json", "OrbitLauncher notes.json" })
            File.WriteAllText(Path.Combine(dir, name), "{}");
        Store.Settings.BackupsToKeep = 2;
        var made = Path.GetFileName(Store.BackupNow());

        // With two kept, the four automatic backups are pruned to the two newest, first and made.
        // The manual file and the notes file are left alone.
        Assert.Equal(new[] { first, made, "OrbitLauncher 2000-01-01 00-00-00 manual.json", "OrbitLauncher notes.json" }.OrderBy(f => f), Backups());
    }
}
