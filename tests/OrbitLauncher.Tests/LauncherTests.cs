/*
 * Tests Launcher and ItemListView with Store pointed at a fresh temporary folder for each test.
 * Script writes an executable shell script into the folder's Apps subfolder that records its
 * arguments and working folder. OutputOf then waits for that record while pumping WinForms
 * messages, because the started script runs on its own. Tests where a dialog may appear start a
 * WinForms timer that closes the first open ThemedDialog, so a modal message can't stall the run.
 */
using System.Diagnostics;
using System.IO;

namespace OrbitLauncher.Tests;

// Stores paths, runs small shell scripts and filters items through Launcher in a temporary app folder.
[Collection("Store")]
public class LauncherTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "orbit-run-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Relative item paths such as Apps/echo.sh resolve against this folder, and the data file is
    /// written here too.
    /// </summary>
    public LauncherTests() => Store.UseFolderForTests(_dir);

    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    // A script in Apps that writes its arguments and working folder, one a line, to <name>.out.
    string Script(string name)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "Apps")).FullName, name + ".sh");
        var output = Path.Combine(_dir, name + ".out");
        // The script writes to a .tmp file and renames it, so OutputOf never reads a half-written
        // .out file.
        File.WriteAllText(path, $"#!/bin/sh\nprintf '%s\\n' \"$@\" \"$PWD\" > '{output}.tmp' && mv '{output}.tmp' '{output}'\n");
        // File.WriteAllText doesn't set the executable bit, so chmod +x is needed before the
        // script can be started.
        Process.Start("chmod", $"+x \"{path}\"")!.WaitForExit();
        return path;
    }

    string[] OutputOf(string name)
    {
        var output = Path.Combine(_dir, name + ".out");
        // Polls at most 200 times with 25 ms sleeps, about five seconds in all. DoEvents keeps the
        // dialog-closing timers ticking meanwhile. If the file never appears, ReadAllLines throws
        // and the test fails.
        for (int i = 0; i < 200 && !File.Exists(output); i++) { Application.DoEvents(); Thread.Sleep(25); }
        return File.ReadAllLines(output);
    }

    static LaunchItem App(string name, string? onlyOn = null) =>
        new() { Kind = ItemKind.App, Name = name, Path = "Apps/" + name + ".sh", OnlyOn = onlyOn is null ? null : [onlyOn] };

    [Fact]
    public void AProgramOnTheDriveIsStoredPortableAndResolvesBack()
    {
        var full = Script("tool");
        // ItemFromPath stores a program inside the folder as a path relative to it, and Resolve
        // turns that back into the full path.
        var item = Launcher.ItemFromPath(full);
        Assert.Equal(("tool", Path.Combine("Apps", "tool.sh")), (item.Name, item.Path));
        Assert.Equal(full, Launcher.Resolve(item.Path));

        // Elsewhere on the drive ("/" without drive letters) the path is kept from the root.
        Assert.Equal("/usr/bin/env", Launcher.MakePortable("/usr/bin/env"));
        Assert.Equal("/usr/bin/env", Launcher.Resolve("/usr/bin/env"));
    }

    [Fact]
    public void RunStartsTheProgramWithItsArgumentsAndFolder()
    {
        Script("echo");
        Directory.CreateDirectory(Path.Combine(_dir, "Work"));
        var item = App("echo");
        // The quotes keep "two words" together as one argument, as the expected output shows.
        item.Arguments = "one \"two words\"";
        // The relative StartIn resolves against the folder, so the script's $PWD is the Work
        // folder inside it.
        item.StartIn = "Work";
        // The item is put in Store.Items so that the run count Run saves can be read back from the
        // data file.
        Store.Items.Add(item);

        Assert.True(Launcher.Run(item, false, null));
        Assert.Equal(["one", "two words", Path.Combine(_dir, "Work")], OutputOf("echo"));
        // After one successful run, the saved data shows RunCount 1.
        Assert.Equal(1, Store.Parse(File.ReadAllText(Store.DataPath)).Items[0].RunCount);
    }

    [Fact]
    public void ADocumentIsHandedToTheDesktopsOpener()
    {
        // An "xdg-open" in Apps, first on PATH, that writes what it is given as the scripts do.
        var opener = Path.Combine(Path.GetDirectoryName(Script("xdg-open"))!, "xdg-open");
        // Dropping the .sh suffix makes the script answer to the name xdg-open on PATH.
        File.Move(opener + ".sh", opener);
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "not a program");
        var path = Environment.GetEnvironmentVariable("PATH");
        // The Apps folder is put ahead of the rest of PATH, and the finally block restores the old
        // value.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(opener) + ":" + path);
        try
        {
            // notes.txt is a plain text file, not a program, so Run must hand it to the opener.
            var item = new LaunchItem { Kind = ItemKind.App, Name = "Notes", Path = "notes.txt" };
            // Closes the "Couldn't start" dialog a wrong start would show.
            using var closer = new System.Windows.Forms.Timer { Interval = 50 };
            closer.Tick += (_, _) => Application.OpenForms.OfType<ThemedDialog>().FirstOrDefault()?.Close();
            closer.Start();
            Assert.True(Launcher.Run(item, false, null));
            // The opener's first output line is its one argument, the document's full path.
            Assert.Equal(Path.Combine(_dir, "notes.txt"), OutputOf("xdg-open")[0]);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void ASetRunsItsAppsForThisPcInOrder()
    {
        Script("first"); Script("second"); Script("elsewhere");
        // With PerPcItems on, the OTHER-PC child is skipped, while the one marked with this PC's
        // name runs.
        Store.Settings.PerPcItems = true;
        var set = LaunchItem.NewSet("Morning");
        // The one-second delay between apps makes the first app's LastRun earlier than the
        // second's.
        set.DelaySeconds = 1;
        set.Children.AddRange([App("first"), App("elsewhere", "OTHER-PC"), App("second", Launcher.ThisPc)]);

        Assert.True(Launcher.Run(set, false, null));
        // With no arguments and no StartIn, each script prints only its working folder, which is
        // the Apps folder holding the program.
        Assert.Equal([Path.Combine(_dir, "Apps")], OutputOf("first"));
        Assert.Equal([Path.Combine(_dir, "Apps")], OutputOf("second"));
        Assert.True(set.Children[0].LastRun < set.Children[2].LastRun);
        Assert.False(File.Exists(Path.Combine(_dir, "elsewhere.out")));
    }

    [Fact]
    public void AnItemForAnotherPcIsHiddenUnlessAskedFor()
    {
        var other = App("x", "OTHER-PC");
        // With PerPcItems off, OnlyOn is ignored and every item counts as for this PC.
        Assert.True(Launcher.IsForThisPc(other));
        Store.Settings.PerPcItems = true;
        Assert.False(Launcher.IsForThisPc(other));
        // The PC name is matched without regard to case.
        Assert.True(Launcher.IsForThisPc(App("y", Launcher.ThisPc.ToLowerInvariant())));

        using var view = new ItemListView();
        // The list view hides another PC's item until ShowOtherPcs is set.
        Assert.False(view.IsShown(other));
        view.ShowOtherPcs = true;
        Assert.True(view.IsShown(other));
    }

    [Fact]
    public void SortSectionsKeepsSeparatorsInPlace()
    {
        var sep1 = LaunchItem.NewSeparator();
        var sep2 = LaunchItem.NewSeparator();
        var list = new List<LaunchItem> { App("c"), App("a"), sep1, App("b"), sep2, App("z"), App("y") };

        Launcher.SortSections(list);

        // Each run of items between separators is sorted by name on its own: c,a becomes a,c; b
        // stays; z,y becomes y,z. Separators have a null Name and keep their places.
        Assert.Equal(["a", "c", null, "b", null, "y", "z"], list.Select(i => i.Name));
        Assert.Same(sep1, list[2]);
        Assert.Same(sep2, list[4]);
    }

    [Fact]
    public void AMissingFileIsReportedAndRunReturnsFalse()
    {
        string? shown = null;
        using var closer = new System.Windows.Forms.Timer { Interval = 50 };
        closer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<ThemedDialog>().FirstOrDefault() is not { } dialog) return;
            // Captures the dialog's title and every control's text before closing it, so the
            // assertions can look for the message.
            shown = dialog.Text + "|" + string.Join("|", dialog.Controls.Cast<Control>().Select(c => c.Text));
            dialog.Close();
        };
        closer.Start();

        Assert.False(Launcher.Run(App("gone"), false, null));
        Assert.StartsWith("Couldn't start gone|", shown);
        // The message names the resolved full path under Apps.
        Assert.Contains("Not found: " + Path.Combine(_dir, "Apps", "gone.sh"), shown);
        // A failed start saves nothing, so no data file exists.
        Assert.False(File.Exists(Store.DataPath));
    }
}
