/*
 * Keeps the launcher's items and settings in one JSON file beside the program and guards that file
 * across loads, saves and backups. Load decides what Data holds at startup: it parses the file,
 * falls back to a temp copy or the newest backup when the file is missing, and blocks saving when
 * the file is unreadable or damaged. Save writes through a temp file and first backs up the old
 * file when a fingerprint, with run-only keys stripped, differs from the last backup. Fingerprint
 * fields, _lastBackup and the damaged and blocked flags are shared by Load, Save, BackupTo and the
 * scheduled-backup check, so each must leave them consistent for the others.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace OrbitLauncher;

public static class Store
{
    public const string FileName = "OrbitLauncher.json";
    public const string BackupFolderName = "OrbitLauncher Backups";

    // Kept next to the app.
    public static string DataPath => Path.Combine(BaseDir, FileName);
    public static string TempPath => DataPath + ".tmp";
    public static string DefaultBackupDir => Path.Combine(BaseDir, BackupFolderName);
    public static string BackupDir => FolderFor(Settings.BackupFolder);
    public static bool UsesDefaultBackupDir => string.IsNullOrWhiteSpace(Settings.BackupFolder);

    // Set when a backup couldn't be made.
    public static string? LastBackupError { get; private set; }
    /// <summary>
    /// Time of the last backup made in this run; MinValue means none yet, so the first
    /// WhenThingsChange backup is never held back by the minutes gap.
    /// </summary>
    static DateTime _lastBackup = DateTime.MinValue;
    /// <summary>
    /// Each flag lets a failure event fire once, until a later save or backup succeeds and clears
    /// it.
    /// </summary>
    static bool _saveFailureReported, _backupFailureReported;

    // Present but unreadable or unparsable at startup: this session's writes are held back so the file on
    // disk still holds the user's items.
    static bool _savingBlocked;
    /// <summary>
    /// Set once the file on disk is known to be damaged and replaced by a restore, so the next Save
    /// writes without first backing up the damaged bytes.
    /// </summary>
    static bool _diskFileDamaged;
    /// <summary>
    /// Damaged text is kept for RecoverFromBackup; the last written JSON lets Save skip identical
    /// writes; the two fingerprints compare the file on disk with the newest backup.
    /// </summary>
    static string? _damagedText, _lastWrittenJson, _diskFingerprint, _backedUpFingerprint;

    /// <summary>
    /// Both read through Data, so they follow whatever Load, RecoverFromBackup or Restore last put
    /// there.
    /// </summary>
    public static AppSettings Settings => Data.Settings;
    public static List<LaunchItem> Items => Data.Items;

    public static event Action<string>? SaveFailed;
    public static event Action<string>? BackupFailed;
    public static event Action<string>? BackupMade;

    /// <summary>
    /// One options object shared by Parse and Save, so reads and writes agree on camelCase names
    /// and on enums written as camelCase strings, with integers also accepted on read.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // JSONC settings with comments and trailing commas are accepted on read.
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        // Keep non-ASCII path names readable in the on-disk JSON. The JSON
        // grammar still requires control characters, quotes and backslashes to
        // be escaped; this only allows characters such as é and ñ to be stored
        // directly rather than as \u00E9/\u00F1.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    // State rewritten on every quit and run that shouldn't count as changes: a run, a dragged form, a
    // collapsed panel, or the last-checked update stamp.
    static readonly string[] Volatile = ["runCount", "lastRun", "collapsed", "panelBounds", "updateState"];

    // "OrbitLauncher 2026-07-25 14-30-00.json" and the counter appended on clashes
    // ("... (2).json"). Manual backups ("... manual.json") don't match.
    static readonly Regex AutomaticBackupName = new(
        @"^OrbitLauncher \d{4}-\d{2}-\d{2} \d{2}-\d{2}-\d{2}( \(\d+\))?\.json$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // The stamp in a backup's name, any tag after it and the clash counter. Any other folder file
    // (a notes file, say) has no stamp and sorts by its own name.
    static readonly Regex BackupStamp = new(
        @"^OrbitLauncher (?<when>\d{4}-\d{2}-\d{2} \d{2}-\d{2}-\d{2})(?<rest>.*?)( \((?<n>\d+)\))?\.json$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Relocated for the duration of an integration test so it can load this file without the app on hand.
    internal static void UseFolderForTests(string folder)
    {
        // Resets every piece of shared state as well as the folder, so one test's load, damage or
        // backup flags can't carry into the next.
        BaseDir = EnsureTrailingSlash(Path.GetFullPath(folder));
        Data = new OrbitData();
        _lastBackup = DateTime.MinValue;
        _diskFileDamaged = _savingBlocked = _backupFailureReported = _saveFailureReported = false;
        _backedUpFingerprint = _diskFingerprint = _lastWrittenJson = _damagedText = RecoveredFrom = DamagedCopyPath = LoadProblem = LastBackupError = null;
    }

    // How startup ended; Program reads this to explain a fresh start, a damaged copy, or a read failure.
    public enum LoadResult { Loaded, NewFile, RecoveredMissing, Damaged, Unreadable, RecoveredFromBackup, Failed }

    public static string? LoadProblem { get; private set; }

    // Where an unparsable copy of the settings was set aside to, when there was one to set aside.
    public static string? DamagedCopyPath { get; private set; }

    // Which backup stood in for missing or damaged settings. Never written into the settings themselves.
    public static string? RecoveredFrom { get; private set; }

    public static LoadResult Load()
    {
        // Clears the previous outcome first, so a second Load reports only its own result.
        RecoveredFrom = DamagedCopyPath = LoadProblem = null;
        _savingBlocked = _diskFileDamaged = false;

        if (!File.Exists(DataPath))
        {
            // A copy taken while writing this file, or the newest backup, is worth more than a fresh start.
            Data = new OrbitData();
            // Only the default backup folder is searched because no settings have been read yet to
            // name another one. The temp file is tried first.
            if (TryLoadFile(TempPath) || TryLoadNewestBackup([DefaultBackupDir]))
            {
                // Neither value describes a file on disk, so the next Save writes it out even if
                // nothing changed.
                _diskFingerprint = null; _lastWrittenJson = null;
                return LoadResult.RecoveredMissing;
            }
            return LoadResult.NewFile;
        }

        string json;
        // Up to four attempts. If the file is still locked after that, the exception lands in the
        // catch below.
        try { json = ReadWithRetry(DataPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Start with the defaults, but hold back saving so the copy on disk isn't written over.
            Data = new OrbitData();
            _savingBlocked = true;
            LoadProblem = e.Message;
            return LoadResult.Unreadable;
        }

        try
        {
            Data = Parse(json);
            _lastWrittenJson = json;
            // Stands for the file as it is now, so Save can tell a real change from one in
            // run-only keys.
            _diskFingerprint = Fingerprint(json);
            // A load-and-save that changes nothing must not add a backup, or launching Orbit leaves a trail in
            // the backups folder.
            _backedUpFingerprint = NewestBackupFingerprint();
            return LoadResult.Loaded;
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            // The copy on disk is worth more than this session's settings. Writing defaults over it would end
            // the run as destructively as writing it to empty.
            Data = new OrbitData();
            _savingBlocked = true;
            _damagedText = json;
            LoadProblem = e.Message;
            // Null when the copy couldn't be written; the damaged text stays in memory either way.
            DamagedCopyPath = KeepDamagedCopy(json);
            return LoadResult.Damaged;
        }
    }

    // Tries the backup folder named in the damaged settings, then the default one, newest backup first.
    public static LoadResult RecoverFromBackup()
    {
        var folders = new List<string>();
        // The damaged file may still name a custom backup folder even though it won't parse, so
        // that folder is tried before the default.
        var fromDamaged = BackupFolderFromText(_damagedText);
        if (!string.IsNullOrWhiteSpace(fromDamaged)) folders.Add(FolderFor(fromDamaged));
        folders.Add(DefaultBackupDir);

        Data = new OrbitData();
        // Both folders are merged and sorted by name, so the newest backup across them wins.
        var restored = TryLoadNewestBackup(folders);

        // Saving is unblocked whether or not a backup loaded, and the file counts as damaged so
        // Save replaces it without backing it up first.
        _savingBlocked = false;
        _diskFingerprint = null; _diskFileDamaged = true;
        _lastWrittenJson = null;

        return restored ? LoadResult.RecoveredFromBackup : LoadResult.Failed;
    }

    /// <summary>
    /// Retries a locked or briefly denied read: sleeps 250, 500 and 750 ms after the first three
    /// failures, then lets the fourth failure's exception propagate.
    /// </summary>
    static string ReadWithRetry(string path)
    {
        for (int attempt = 1; ; attempt++)
        {
            try { return File.ReadAllText(path); }
            catch (Exception e) when (attempt < 4 && (e is IOException or UnauthorizedAccessException))
            { Thread.Sleep(250 * attempt); }
        }
    }

    /// <summary>
    /// Any failure, parse errors included, returns false and leaves Data as it was, because Parse
    /// throws before the assignment.
    /// </summary>
    static bool TryLoadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            Data = Parse(File.ReadAllText(path));
            RecoveredFrom = path;
            return true;
        }
        catch { return false; }
    }

    // Newest first by name, which carries the stamp; when two backups share a stamp, the copy without a
    // counter counts as the newest one.
    static bool TryLoadNewestBackup(IEnumerable<string> folders)
    {
        // Distinct stops a folder named twice from being read twice. Sorting uses the file name,
        // not the full path, so stamps from different folders compare directly.
        foreach (var file in folders.Distinct(StringComparer.OrdinalIgnoreCase).SelectMany(ListBackupsIn)
            .OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
        {
            if (TryLoadFile(file))
            {
                // The restored settings already have this backup, so saving them unchanged makes no new one.
                _backedUpFingerprint = Fingerprint(File.ReadAllText(file));
                return true;
            }
        }
        return false;
    }

    // Reuses an identical copy already set aside, so repeated failures don't pile up copies.
    static string? KeepDamagedCopy(string text)
    {
        try
        {
            // Matched by exact text, so a second startup with the same damaged file returns the
            // earlier copy's path instead of adding another.
            foreach (var f in Directory.GetFiles(BaseDir, "OrbitLauncher damaged *.json"))
                try { if (File.ReadAllText(f) == text) return f; } catch { }

            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            var dest = Path.Combine(BaseDir, $"OrbitLauncher damaged {stamp}.json");
            // Two damaged copies within the same second get " (2)", " (3)" and so on.
            for (int n = 2; File.Exists(dest); n++)
                dest = Path.Combine(BaseDir, $"OrbitLauncher damaged {stamp} ({n}).json");
            File.WriteAllText(dest, text, new UTF8Encoding(false));
            return dest;
        }
        catch { return null; }
    }

    // Read out of a file that no longer parses, so a damaged settings file can find the folder it was backed
    // up to.
    static string? BackupFolderFromText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Captures the value as a JSON string literal, escapes included. For "backupFolder":
        // "..\\Backups" the group is "..\\Backups", which deserialising unescapes to ..\Backups.
        var m = Regex.Match(text, @"""backupFolder""\s*:\s*(""(?:[^""\\]|\\.)*"")", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        try { return JsonSerializer.Deserialize<string>(m.Groups[1].Value); }
        catch { return null; }
    }

    public static OrbitData Parse(string json)
    {
        // A file whose whole content is the literal null deserialises to null and becomes
        // InvalidDataException; Load treats that the same as malformed JSON.
        var data = JsonSerializer.Deserialize<OrbitData>(json, Json)
                   ?? throw new InvalidDataException("The settings file is empty.");
        // Missing sections get empty defaults, so later code can rely on Settings and Items being
        // non-null.
        data.Settings ??= new AppSettings();
        data.Items ??= [];
        Normalize(data.Items);
        return data;
    }

    /// <summary>Hand-edited or upgraded files can carry impossible shapes. Keep
    /// runtime behaviour deterministic.</summary>
    static void Normalize(List<LaunchItem> list)
    {
        // Groups recurse, sets keep only their app members, and any other item loses its Items
        // list.
        list.RemoveAll(i => i is null);
        foreach (var i in list)
        {
            if (i.IsGroup) Normalize(i.Children);
            else if (i.IsSet)
            {
                // A set only launches apps; anything else nested inside it is
                // malformed and removed.
                i.Children.RemoveAll(c => c is null || !c.IsApp);
                foreach (var member in i.Children) member.Items = null;
                // A delay of 90 becomes 60 and -5 becomes 0.
                i.DelaySeconds = Math.Clamp(i.DelaySeconds, 0, 60);
            }
            else i.Items = null;
        }
    }

    /// <summary>Normalise JSONC/trailing commas and remove runtime-only state. A
    /// run or a collapsed section is not user data and must not make a
    /// backup.</summary>
    static string? Fingerprint(string json)
    {
        // Returns null when the text won't parse, and Save and the schedule check treat that as
        // differing from any real fingerprint.
        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(json, null, new System.Text.Json.JsonDocumentOptions
            {
                CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            Strip(node);
            return node?.ToJsonString();
        }
        catch { return null; }
    }

    static void Strip(System.Text.Json.Nodes.JsonNode? node)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
                // The keys are copied to a list first, because removing from a JsonObject while
                // enumerating it would throw.
                foreach (var key in obj.Select(kv => kv.Key).ToList())
                {
                    // Run-only keys are removed at any depth and in any letter case, so a run
                    // count inside an item is ignored as well.
                    if (Volatile.Contains(key, StringComparer.OrdinalIgnoreCase)) obj.Remove(key);
                    else Strip(obj[key]);
                }
                break;
            case System.Text.Json.Nodes.JsonArray arr:
                foreach (var child in arr) Strip(child);
                break;
        }
    }

    /// <summary>The newest backup that says what would be saved now, so one isn't made for nothing.</summary>
    static string? NewestBackupFingerprint()
    {
        // ListBackups is newest first, so the first readable file decides; unreadable ones are
        // skipped.
        foreach (var file in ListBackups())
            try { return Fingerprint(File.ReadAllText(file)); } catch { }
        return null;
    }

    /// <summary>Writes the settings. A timestamped backup of the previous file is made first when the
    /// settings changed and a backup is due, so damage or a bad edit still leaves a readable copy.</summary>
    public static bool Save()
    {
        // Saving is held back after a failed load.
        if (_savingBlocked) return false;

        try
        {
            // Serialised even when nothing changed, so the equality check below can skip the
            // write.
            var json = JsonSerializer.Serialize(Data, Json);

            // Checked against what was last written, not what is on disk now: a file on a share that other
            // copies edit reads as changed just because another copy rewrote it.
            if (json == _lastWrittenJson && File.Exists(DataPath)) return true;

            // Volatile state — run counts, stamps, collapsed sections, the window's last place — is stripped
            // from the fingerprint read off the backups too, so a save that changes nothing neither backs up
            // nor is backed up against.
            var wrote = Fingerprint(json);
            // Says whether user data differs from the file on disk, after run-only keys are
            // removed.
            var changed = wrote != _diskFingerprint;

            // A backup only when the last good copy isn't already backed up.
            var alreadyBackedUp = _diskFingerprint != null && _diskFingerprint == _backedUpFingerprint;
            // Negative settings count as zero minutes, so the gap never blocks a backup.
            var gapMinutes = Math.Max(0, Settings.MinutesBetweenBackups);
            // WhenThingsChange backs up only when the disk copy isn't already backed up and the
            // gap has passed; Hourly, Daily and Weekly use the schedule check.
            var due = Settings.BackupSchedule switch
            {
                BackupSchedule.WhenThingsChange => !alreadyBackedUp && DateTime.Now - _lastBackup >= TimeSpan.FromMinutes(gapMinutes),
                _ => IsScheduledBackupDue(DateTime.Now)
            };
            // No backup when the file is missing or known damaged, since there are no good bytes
            // to keep.
            if (changed && !_diskFileDamaged && File.Exists(DataPath) && due)
            {
                // After this file has been replaced its old bytes are gone, so ask to back it up first.
                if (BackupNow() == null && !_backupFailureReported)
                {
                    // Reported once; a failing share must not pop up on every save.
                    _backupFailureReported = true;
                    BackupFailed?.Invoke(LastBackupError ?? "");
                }
            }

            // Written to a temp file and then moved over the settings, so an interrupted save leaves the
            // previous file readable rather than truncated. The move is a cheap rename on the same folder.
            File.WriteAllText(TempPath, json, new UTF8Encoding(false));
            // Overwriting with a move means readers see either the old file or the complete new
            // one.
            File.Move(TempPath, DataPath, overwrite: true);
            // Recorded only after the move succeeds, so a failed save is retried on the next call.
            _lastWrittenJson = json;
            _diskFingerprint = wrote;
            _diskFileDamaged = false;
            _saveFailureReported = false;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // May have been opened for writing and only partly replaced; never trust it afterwards.
            _lastWrittenJson = null;
            // A broken save must not pass silently, and must not repeat itself on every change.
            if (!_saveFailureReported) { _saveFailureReported = true; SaveFailed?.Invoke(e.Message); }
            return false;
        }
    }

    /// <summary>Copies the settings file to the backups folder. manual keeps it past pruning.</summary>
    /// <returns>The backup made, or null when there was no file or the copy failed — see LastBackupError.</returns>
    public static string? BackupNow(bool manual = false) => BackupTo(Settings.BackupFolder, manual);

    /// <param name="announce">False to make the backup without raising BackupMade.</param>
    public static string? BackupTo(string folderSetting, bool manual = false, bool announce = true)
    {
        // Cleared up front so a caller never sees an older error after a success.
        LastBackupError = null;
        try
        {
            if (!File.Exists(DataPath)) return null;
            var dir = FolderFor(folderSetting);
            // An empty setting means this machine's own folder, which is always reachable.
            // Anything else is another machine's copy and may genuinely be away on a laptop.
            if (string.IsNullOrWhiteSpace(folderSetting)) Directory.CreateDirectory(dir);
            else if (!Directory.Exists(dir)) { LastBackupError = "The backups folder isn't available on this PC:\n" + dir; return null; }

            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            var tag = manual ? " manual" : "";
            var dest = Path.Combine(dir, $"OrbitLauncher {stamp}{tag}.json");
            // A second backup within the same second becomes "... (2).json", which still matches
            // AutomaticBackupName and so still counts toward pruning.
            for (int n = 2; File.Exists(dest); n++) dest = Path.Combine(dir, $"OrbitLauncher {stamp}{tag} ({n}).json");

            File.Copy(DataPath, dest);
            _lastBackup = DateTime.Now;
            // Uses the in-memory fingerprint when there is one, or else fingerprints the copy just
            // made, so the next Save sees this backup as current.
            _backedUpFingerprint = _diskFingerprint ?? Fingerprint(File.ReadAllText(dest));
            _backupFailureReported = false;
            // Pruning runs only in the folder just written to.
            Prune(dir);
            // The name says when the file was backed up, not when Orbit was installed or last saved.
            if (announce) BackupMade?.Invoke(dest);
            return dest;
        }
        catch (Exception e) { LastBackupError = e.Message; return null; }
    }

    /// <summary>Called with the scheduler's run time; backs up only when the schedule is due and the
    /// settings differ from the newest backup.</summary>
    public static string? RunScheduledBackup(DateTime now)
    {
        // Returns null without raising anything when not due; only a failed attempt can raise
        // BackupFailed.
        if (!IsScheduledBackupDue(now)) return null;
        var made = BackupNow();
        // The same once-only note a failed change backup gets, so an unreachable share doesn't pop up on every run.
        if (made == null && LastBackupError != null && !_backupFailureReported)
        {
            _backupFailureReported = true;
            BackupFailed?.Invoke(LastBackupError);
        }
        return made;
    }

    static bool IsScheduledBackupDue(DateTime now)
    {
        var period = Settings.BackupSchedule;
        // WhenThingsChange and any other value are handled by Save, never by the scheduler.
        if (period is not (BackupSchedule.Hourly or BackupSchedule.Daily or BackupSchedule.Weekly)) return false;
        if (_savingBlocked || _diskFileDamaged || !File.Exists(DataPath)) return false;

        var newest = ListBackups().FirstOrDefault();
        if (newest != null)
        {
            var latest = BackupTime(newest);
            // A backup made during this run counts even when the newest file says otherwise.
            if (_lastBackup > latest) latest = _lastBackup;
            // Hourly and Weekly measure elapsed time; Daily only needs a new calendar day, so a
            // backup at 23:50 makes one due at 00:10.
            var due = period switch
            {
                BackupSchedule.Hourly => now - latest >= TimeSpan.FromHours(1),
                BackupSchedule.Daily => latest.Date < now.Date,
                _ => now - latest >= TimeSpan.FromDays(7)
            };
            if (!due) return false;
        }
        try
        {
            var fingerprint = Fingerprint(File.ReadAllText(DataPath));
            // No backups at all means the last good copy isn't accounted for, so there is one to make anyway.
            _backedUpFingerprint ??= NewestBackupFingerprint();
            // A file that won't fingerprint is backed up anyway rather than skipped.
            return fingerprint == null || fingerprint != _backedUpFingerprint;
        }
        catch { return false; }
    }

    // The name says when the copy was made; the file date is a fallback (and what a copy keeps).
    static DateTime BackupTime(string backup)
    {
        var name = Path.GetFileNameWithoutExtension(backup);
        // "OrbitLauncher " is 14 characters and the stamp is 19, so a stamped name is at least 33
        // long and Substring(14, 19) is exactly the stamp; a name whose stamp won't parse falls
        // back to the file's write time.
        if (name.Length >= 33
            && DateTime.TryParseExact(name.Substring(14, 19), "yyyy-MM-dd HH-mm-ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamped))
            return stamped;
        try { return File.GetLastWriteTime(backup); }
        catch { return DateTime.MinValue; }
    }

    public static bool HasFileToBackUp => File.Exists(DataPath);
    public static List<string> ListBackups() => ListBackupsIn(BackupDir);

    static List<string> ListBackupsIn(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return [];
            // Damaged copies share the prefix but are excluded. Name order puts "....json" ahead
            // of "... (2).json" and "... manual.json" with the same stamp, because '.' sorts after
            // a space.
            return Directory.GetFiles(folder, "OrbitLauncher *.json")
                .Where(f => !Path.GetFileName(f).StartsWith("OrbitLauncher damaged", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return []; }
    }

    /// <summary>Only these count toward BackupsToKeep, so a user who keeps saveable copies of their own here
    /// never loses one to pruning.</summary>
    public static bool IsAutomaticBackup(string path) =>
        AutomaticBackupName.IsMatch(Path.GetFileName(path));

    /// <summary>Orders backups newest first <i>by when</i>, not by their names' first letters. The time is
    /// pulled out of the name and the counter zero-padded, and a copy made by hand sorts at its own stamp.</summary>
    public static string BackupSortKey(string fileName)
    {
        // A counter " (2)" yields the stamp followed by 000002, no counter yields 000001, and a "
        // manual" tag is dropped from the key; any name without a stamp is its own key.
        var m = BackupStamp.Match(Path.GetFileName(fileName));
        return m == null || !m.Success
            ? Path.GetFileName(fileName)
            : $"{m.Groups["when"].Value} {(m.Groups["n"].Success ? int.Parse(m.Groups["n"].Value) : 1):D6}";
    }

    static void Prune(string dir)
    {
        // Zero or less keeps every backup.
        var keep = Settings.BackupsToKeep;
        if (keep <= 0) return;
        // The list is newest first, so with keep 3 and five automatic backups the two oldest are
        // deleted. Manual or unmatched files aren't counted or deleted.
        foreach (var old in ListBackupsIn(dir).Where(IsAutomaticBackup).Skip(keep))
            try { File.Delete(old); } catch { }
    }

    public static void Restore(string backupText)
    {
        // A parse failure throws here before any state changes.
        Data = Parse(backupText);
        _savingBlocked = false; // The file named on that screen has just been loaded and read
        // Save backs up the current file first when that is due, so restoring over it still leaves
        // a copy.
        Save();
    }

    /// <summary>Where backups go: the setting, relative or not, or the copy the program keeps with itself.</summary>
    static string FolderFor(string setting) =>
        string.IsNullOrWhiteSpace(setting) ? DefaultBackupDir : Launcher.Resolve(setting);

    /// <summary>
    /// Either slash counts, so a path that already ends in one isn't given a second.
    /// </summary>
    static string EnsureTrailingSlash(string dir) =>
        dir.EndsWith('\\') || dir.EndsWith('/') ? dir : dir + Path.DirectorySeparatorChar;

    /// <summary>
    /// Ends with a separator, so paths built on it always name a folder.
    /// </summary>
    public static string BaseDir { get; private set; } = EnsureTrailingSlash(AppContext.BaseDirectory);

    public static OrbitData Data { get; private set; } = new OrbitData();
}
