/*
 * Backs up chosen top-level items of a drive or folder into one archive, and manages the archives
 * left behind. ListRoot offers the top-level choices. Make takes the chosen relative paths and
 * writes them to a ".part" file, using either the built-in zip writer (WithZip) or an external
 * 7z.exe (With7Zip). It then renames that file into place and returns the paths that couldn't be
 * read. Archive names are built by ArchiveName from Label and parsed back with the BackupName
 * pattern, so SortKey and IsBackupOf let Prune delete a drive's older archives without touching
 * any other file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace OrbitLauncher;

/// <summary>
/// Orbit's own backup of the whole stick, or any other drive: everything on it
/// except the Windows folders, in one archive.
///
/// The archive goes to the user's Documents by default.  With a password and
/// 7-Zip it's encrypted with the file names hidden too; without, it's a plain zip.
///
/// This class doesn't know about the UI.
/// </summary>
internal static class DriveBackup
{
	/// <summary>Files up to this big are read into memory before they're packed.
	/// Above that, they're read straight through.</summary>
	const long InMemoryLimit = 256L << 20;  // 256 MiB

	/// <summary>Where a backup goes by default: a folder in the user's Documents.</summary>
	public static string DefaultFolder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Orbit Launcher drive backups");

	/// <summary>Where <paramref name="s"/>'s backups go — or <see cref="DefaultFolder"/>.</summary>
	public static string FolderFor(DriveBackupSettings s) =>
		string.IsNullOrWhiteSpace(s.Folder) ? DefaultFolder : s.Folder;

	/// <summary>The folder apps are searched for in.</summary>
	public static string? Root() => AppFinder.SearchRoot();

	/// <summary>The drive's own name — for the archives' names, so one drive's backups
	/// don't run away with another's.  Falls back to the letter.</summary>
	public static string Label(string root)
	{
		// Any IO or access error leaves the label empty, so the fallback below supplies a name.
		var label = "";
		try
		{
			// For root "E:\" the path root equals root itself, so the volume label is used; for
			// "E:\Backup\" it doesn't, and the name becomes "Backup".
			var drive = Path.GetPathRoot(root);
			// The drive's root has a trailing backslash; a folder doesn't.
			if (drive is not null && drive.TrimEnd('\\').Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
				label = new DriveInfo(drive).VolumeLabel;
			else
				label = Path.GetFileName(root.TrimEnd('\\'));   // a folder: its own name
		}
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
		// With no usable label, "E:\" becomes "Drive E".
		if (string.IsNullOrWhiteSpace(label))
			label = "Drive " + (Path.GetPathRoot(root) ?? root).TrimEnd('\\', ':');
		// Characters a file name can't hold become '_'. IsBackupOf later compares against this
		// cleaned label, so the two must be produced the same way.
		foreach (var c in Path.GetInvalidFileNameChars()) label = label.Replace(c, '_');
		return label.Trim();
	}

	/// <summary>Root's top level, minus Windows's own folders.</summary>
	public static List<RootEntry> ListRoot(string root)
	{
		var entries = new List<RootEntry>();
		var dir = new DirectoryInfo(root);
		// Errors reading the root itself aren't caught here; they reach the caller.
		foreach (var item in dir.EnumerateFileSystemInfos())
		{
			// The set compares case-insensitively, so "$Recycle.Bin" and "$RECYCLE.BIN" are both
			// caught.
			if (WindowsFolders.Contains(item.Name)) continue;
			var attrs = item.Attributes;
			// Hidden system items are left out.
			if ((attrs & FileAttributes.Hidden) != 0 && (attrs & FileAttributes.System) != 0) continue;
			// An item that is only hidden, or only system, is still listed.
			entries.Add(new RootEntry(item.Name, (attrs & FileAttributes.Directory) != 0));
		}
		// Folders first, then files; each alphabetically.
		return entries.OrderByDescending(e => e.IsFolder).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>The size of a file, or of everything under a folder.</summary>
	public static long SizeOf(string path, CancellationToken stop)
	{
		// A path that is neither a file nor a folder ends up in Files, whose unreadable-folder
		// rule passes over it, giving 0.
		if (File.Exists(path)) return new FileInfo(path).Length;
		long total = 0;
		foreach (var fi in Files(path, stop))
		{
			// A file whose length can't be read counts as zero instead of ending the total.
			try { total += fi.Length; }
			catch (IOException) { }
		}
		return total;
	}

	/// <summary>Every file under <paramref name="folder"/>, without following links or
	/// junctions.  Folders that can't be read are passed over.</summary>
	static IEnumerable<FileInfo> Files(string folder, CancellationToken stop)
	{
		// An explicit stack walks the tree depth-first without recursion; files come out in no
		// sorted order.
		var pending = new Stack<DirectoryInfo>();
		pending.Push(new DirectoryInfo(folder));
		while (pending.Count > 0)
		{
			// Cancellation is checked once per folder.
			stop.ThrowIfCancellationRequested();
			var dir = pending.Pop();
			FileSystemInfo[] items;
			try { items = dir.GetFileSystemInfos(); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
			foreach (var item in items)
			{
				// Reparse points are skipped whether they are files or folders, so a junction that
				// loops back can't make the walk endless.
				if ((item.Attributes & FileAttributes.ReparsePoint) != 0) continue;
				if (item is DirectoryInfo sub) pending.Push(sub);
				else if (item is FileInfo fi) yield return fi;
			}
		}
	}

	/// <summary>7z.exe: a portable copy on the drive, one the launcher lists, or an installed one.</summary>
	public static string? Find7Zip(string root)
	{
		// Candidates are tried in the order they're added: drive folders, then launcher items,
		// then Program Files. The first folder holding 7z.exe wins, and 64-bit folders come before
		// 32-bit ones.
		var folders = new List<string>();
		foreach (var rel in new[] { "PortableApps\\7-ZipPortable\\App\\7-Zip64", "PortableApps\\7-ZipPortable\\App\\7-Zip",
				 "7-Zip", "7-ZipPortable\\App\\7-Zip64", "7-ZipPortable\\App\\7-Zip" })
			folders.Add(Path.Combine(root, rel));
		// Only items whose file name starts with "7z" or "7-Zip" are considered; URLs and empty
		// paths are skipped.
		foreach (var item in AllItems(Store.Items))
		{
			if (string.IsNullOrWhiteSpace(item.Path) || Launcher.IsUrl(item.Path)) continue;
			var name = Path.GetFileName(item.Path);
			if (!name.StartsWith("7z", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("7-Zip", StringComparison.OrdinalIgnoreCase)) continue;
			// Beside the item's own folder, its App\7-Zip64 and App\7-Zip subfolders are also
			// tried, matching the portable layout listed above.
			var dir = Path.GetDirectoryName(Launcher.Resolve(item.Path));
			if (dir is null) continue;
			folders.Add(dir);
			folders.Add(Path.Combine(dir, "App", "7-Zip64"));
			folders.Add(Path.Combine(dir, "App", "7-Zip"));
		}
		foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
		{
			var programs = Environment.GetFolderPath(special);
			if (!string.IsNullOrEmpty(programs)) folders.Add(Path.Combine(programs, "7-Zip"));
		}
		foreach (var folder in folders)
		{
			var exe = Path.Combine(folder, "7z.exe");
			// A malformed or unreadable candidate is passed over and the search goes on.
			try { if (File.Exists(exe)) return exe; }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
		}
		return null;
	}

	/// <summary>Every item, and every item inside a container, all the way down.</summary>
	static IEnumerable<LaunchItem> AllItems(IEnumerable<LaunchItem> items)
	{
		// Each parent is yielded before its children, recursing into containers at any depth.
		foreach (var item in items)
		{
			yield return item;
			if (item.IsContainer)
				foreach (var child in AllItems(item.Children))
					yield return child;
		}
	}

	/// <summary>Does <paramref name="hint"/> hold the password itself, spaces aside?</summary>
	public static bool HintGivesAway(string? hint, string? password)
	{
		static string Squash(string t) => new(t.Where(c => !char.IsWhiteSpace(c)).ToArray());

		// An empty hint or password can't give anything away.
		if (string.IsNullOrWhiteSpace(hint) || string.IsNullOrEmpty(password)) return false;
		var squashed = Squash(password);
		// Example: password "open sesame" squashes to "opensesame", which hint "My OpenSesame!"
		// contains ignoring case, so the result is true. A password made only of spaces squashes
		// to nothing and gives false.
		return squashed.Length > 0 && Squash(hint).Contains(squashed, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The name every archive carries.  Two backups in the same minute get a number
	/// on the end.
	/// </summary>
	public static string ArchiveName(string label, DateTime when, string extension, int n = 1) =>
		$"Drive backup {when:yyyy-MM-dd HHmm}{(n > 1 ? $" ({n})" : "")} - {label}.{extension}";

	/// <summary>
	/// An archive name's time stamp and number as something a plain ordinal string sort
	/// puts in chronological order — or the name itself, if it isn't one of ours.
	/// </summary>
	public static string SortKey(string fileName)
	{
		// Example: " (2)" becomes "000002" and a name with no number gets "000001". The zero
		// padding keeps "(10)" after "(9)" under an ordinal sort, and the time stamp's fixed-width
		// digits already sort in time order.
		var m = BackupName.Match(fileName);
		return m.Success
			? m.Groups["when"].Value + " " + (m.Groups["n"].Success ? int.Parse(m.Groups["n"].Value) : 1).ToString("D6")
			: fileName;
	}

	/// <summary>Is <paramref name="fileName"/> one of ours, and of the drive named
	/// <paramref name="label"/>?</summary>
	public static bool IsBackupOf(string fileName, string label)
	{
		// The label group takes everything between the first " - " after the time stamp and the
		// ".7z" or ".zip" extension, and it's compared ignoring case.
		var m = BackupName.Match(fileName);
		return m.Success && m.Groups["label"].Value.Equals(label, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Is <paramref name="folder"/> on <paramref name="root"/>, or inside it?</summary>
	public static bool IsOnTheDrive(string folder, string root)
	{
		// Both paths get one trailing backslash, so "E:\Backup" isn't taken as inside "E:\Back":
		// "E:\Backup\" doesn't start with "E:\Back\".
		var dir = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
		var drv = Path.GetFullPath(root).TrimEnd('\\') + "\\";
		return dir.StartsWith(drv, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Packs <paramref name="include"/> out of <paramref name="root"/> —
	/// a relative file path, or a folder, which is everything under it.</summary>
	public static DriveBackupResult Make(
		string root, IReadOnlyList<string> include, string dest, string? sevenZip, string? password,
		IProgress<(int Percent, string Current)>? progress, CancellationToken stop)
	{
		// Until it's whole, the archive is written under another name, so a cancel
		// or a crash doesn't leave a half-written one beside good ones.
		var part = dest + ".part";
		// Order matters: the stale ".part" is cleared, the password rule is checked, the archive
		// is packed, cancellation is checked, and only then is the file renamed.
		try
		{
			// A ".part" left by an earlier run would otherwise be added to, or clash with, the new
			// archive.
			if (File.Exists(part)) File.Delete(part);
			// A password without 7-Zip is refused before anything is written.
			if (!string.IsNullOrEmpty(password) && sevenZip is null)
				throw new InvalidOperationException("A password needs 7-Zip.");
			var skipped = sevenZip is not null
				? With7Zip(sevenZip, root, include, part, password, progress, stop)
				: WithZip(root, include, part, progress, stop);
			// A cancel that arrives after packing has finished still stops the ".part" from
			// becoming a finished archive.
			stop.ThrowIfCancellationRequested();
			// If dest already exists, File.Move throws, and the catch below removes the ".part".
			File.Move(part, dest);  // On the same drive, so a rename and not a copy.
			return new DriveBackupResult(dest, new FileInfo(dest).Length, skipped);
		}
		catch
		{
			// Any failure, cancellation included, removes the partial file and then rethrows the
			// original exception unchanged.
			try { if (File.Exists(part)) File.Delete(part); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			throw;
		}
	}

	static List<string> WithZip(string root, IReadOnlyList<string> include, string part,
		IProgress<(int, string)>? progress, CancellationToken stop)
	{
		// The first pass gathers every file with its entry name, so the total byte count is known
		// before any percentage is reported.
		progress?.Report((0, "Counting files…"));
		var files = new List<(FileInfo fi, string entry)>();
		foreach (var rel in include)
		{
			var path = Path.Combine(root, rel);
			// A listed file keeps its relative path as the entry name. A path that is neither a
			// file nor a folder is silently ignored.
			if (File.Exists(path)) files.Add((new FileInfo(path), rel));
			else if (Directory.Exists(path))
				foreach (var fi in Files(path, stop))
					files.Add((fi, Path.GetRelativePath(root, fi.FullName)));
		}
		// The floor of 1 keeps the percentage division from dividing by zero when every file is
		// empty.
		var total = Math.Max(1L, files.Sum(f => { try { return f.fi.Length; } catch (IOException) { return 0L; } }));

		long done = 0;
		int last = -1;
		var skipped = new List<string>();
		// One 1 MiB buffer is reused for every file.
		var buffer = new byte[1 << 20];
		// The UTF-8 entry-name encoding keeps non-ASCII file names intact.
		using var zip = ZipFile.Open(part, ZipArchiveMode.Create, Encoding.UTF8);
		foreach (var (fi, entry) in files)
		{
			stop.ThrowIfCancellationRequested();
			// Opened before the entry exists: a file that can't be read shouldn't be
			// a zero-byte placeholder in the archive.
			FileStream src;
			try
			{
				// Sharing read, write and delete lets files that other programs hold open still be
				// read.
				src = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				skipped.Add(entry);  // left off the archive, and reported after
				continue;
			}
			using (src)
			{
				// Files up to InMemoryLimit are read whole before their entry is written;
				// one whose length can't be read is read straight through.
				MemoryStream? buf = null;
				long length;
				try { length = src.Length; }
				catch (IOException) { length = long.MaxValue; }
				if (length <= InMemoryLimit)
				{
					// The int cast is in range because length is at most 256 MiB here. A read
					// error at this point skips the file cleanly, since no entry has been created
					// yet.
					try { buf = new MemoryStream((int)Math.Max(0, length)); src.CopyTo(buf); buf.Position = 0; }
					catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { buf?.Dispose(); skipped.Add(entry); continue; }
				}
				using (buf)
				{
					Stream input = buf ?? (Stream)src;
					// Zip entry paths use forward slashes.
					var zipEntry = zip.CreateEntry(entry.Replace('\\', '/'), CompressionLevel.Optimal);
					try { zipEntry.LastWriteTime = fi.LastWriteTime; } catch (ArgumentOutOfRangeException) { }   // the zip format's range doesn't cover every date
					using var s = zipEntry.Open();
					while (true)
					{
						int n;
						// A streamed file that fails mid-read already has an entry, so the whole
						// backup is aborted, with the file's path in the message.
						try { n = input.Read(buffer, 0, buffer.Length); }
						catch (IOException ex) { throw new IOException("Couldn't read " + entry + ": " + ex.Message, ex); }
						if (n == 0) break;
						stop.ThrowIfCancellationRequested();
						s.Write(buffer, 0, n);
						done += n;
						// Example: 512 MiB done of 1 GiB gives 50. The value is capped at 99 so
						// that 100 is only sent once the archive is finished, and a report goes
						// out only when the percentage changes.
						int pct = (int)Math.Min(99, done * 100 / total);
						if (pct != last) { last = pct; progress?.Report((pct, entry)); }
					}
				}
			}
		}
		progress?.Report((100, ""));
		return skipped;
	}

	static List<string> With7Zip(string sevenZip, string root, IReadOnlyList<string> include,
		string part, string? password, IProgress<(int, string)>? progress, CancellationToken stop)
	{
		// The list can be thousands of paths — well over the command line's limit —
		// so it goes in a list file, as UTF-8 without a byte-order mark.
		var listFile = Path.Combine(Path.GetTempPath(), "OrbitLauncher drive backup " + Guid.NewGuid().ToString("N")[..8] + ".txt");
		// The listed paths are relative, so they resolve against the working directory set to root
		// below.
		File.WriteAllLines(listFile, include, new UTF8Encoding(false));
		try
		{
			var psi = new ProcessStartInfo(sevenZip)
			{
				// Made full: off Windows, Mono starts the process in the folder exactly as written,
				// which the root's trailing backslash would spoil.
				WorkingDirectory = Path.GetFullPath(root),
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
			};
			// -mx=5 is normal compression, -mmt uses every core, -bsp1 sends the
			// percentage to the output stream.  With a password, -p asks for it on
			// the input stream and -mhe encrypts the file names too.
			foreach (var arg in new[] { "a", "-t7z", "-mx=5", "-mmt=on", "-bsp1", "-bso0", "-bse2", "-ssw", "-scsUTF-8",
					 "-sccUTF-8", "-y", part, "@" + listFile })
				psi.ArgumentList.Add(arg);
			if (!string.IsNullOrEmpty(password))
			{
				// Inserting at 1 and 2 places the switches straight after the "a" command, ahead
				// of the archive name and list file.
				psi.ArgumentList.Insert(1, "-p");
				psi.ArgumentList.Insert(2, "-mhe=on");
			}

			using var proc = Process.Start(psi) ?? throw new IOException("7-Zip didn't start.");
			try
			{
				// The password goes in as UTF-8, whatever the console's code page.
				var input = new StreamWriter(proc.StandardInput.BaseStream, new UTF8Encoding(false));
				if (!string.IsNullOrEmpty(password))
				{
					input.WriteLine(password);   // -p's password prompt
					input.WriteLine(password);   // ...and its confirmation
				}
				// Closing input tells 7-Zip there is nothing more to read. If it has already
				// exited, the IOException is ignored, and the exit-code or missing-file check
				// below reports the failure.
				input.Close();
			}
			catch (IOException) { }

			var errors = new StringBuilder();
			// The error stream is read asynchronously on another thread, hence the lock, while the
			// output stream is read below. Reading both synchronously could stall when one pipe
			// fills.
			proc.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (errors) errors.AppendLine(e.Data); };
			proc.BeginErrorReadLine();
			// Cancelling kills 7-Zip and its children, which ends the output stream and so the
			// read loop.
			using var kill = stop.Register(() => { try { proc.Kill(true); } catch (InvalidOperationException) { } });

			var buf = new char[512];
			var tail = new StringBuilder();
			int last = -1;
			int n;
			while ((n = proc.StandardOutput.Read(buf, 0, buf.Length)) > 0)
			{
				tail.Append(buf, 0, n);
				// Past 2048 characters, only the last 512 are kept, starting at a separator, so
				// the separator that anchors the Percent pattern survives. If the last 512 hold no
				// separator, all of it is dropped.
				if (tail.Length > 2048)   // Keep the line being updated, not all of what's gone by.
				{
					var s = tail.ToString(tail.Length - 512, 512);
					int cut = s.IndexOfAny(['\b', '\r', '\n', ']']);
					tail.Clear().Append(cut >= 0 ? s[cut..] : "");
				}
				var ms = Percent.Matches(tail.ToString());
				// The last match is the newest figure. Requiring a rise ignores repeats and
				// backward jumps.
				if (ms.Count > 0 && int.TryParse(ms[^1].Groups[1].Value, out int pct) && pct > last && pct <= 100)
				{
					last = pct;
					progress?.Report((Math.Min(pct, 99), ""));
				}
			}
			proc.WaitForExit();
			// A cancelled run throws before the exit code is looked at.
			stop.ThrowIfCancellationRequested();
			string err;
			lock (errors) err = errors.ToString();
			// 7-Zip carries on past a file it can't read and exits 1; the files it
			// passed over are picked out of its error stream.
			var skipped = SkippedBy7Zip(err, root);
			// Exit code 0 is success and 1 is a warning, such as skipped files. Anything higher,
			// or no archive at all, is a failure.
			if (proc.ExitCode > 1 || !File.Exists(part))
				throw new IOException("7-Zip couldn't make the backup." + (err.Length > 0 ? "\n\n" + Shorten(err) : ""));
			progress?.Report((100, ""));
			return skipped;
		}
		finally
		{
			// The list file is removed whether 7-Zip succeeded or not.
			try { File.Delete(listFile); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// Drive-relative paths 7-Zip reported skipping, from its error stream: every
	/// line that holds a path under <paramref name="root"/>, each path once.
	/// </summary>
	internal static List<string> SkippedBy7Zip(string errorText, string root)
	{
		var skipped = new List<string>();
		// Example: with root "E:\", a line ending in "E:\Docs\a.txt" yields "Docs\a.txt".
		// Everything after the prefix's first occurrence is taken, up to the end of the line.
		var prefix = root.TrimEnd('\\') + "\\";
		foreach (var part in errorText.Split('\n'))
		{
			// Trimming also removes the '\r' left by splitting Windows line endings on '\n'.
			var line = part.Trim();
			int at = line.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
			if (at < 0) continue;
			var rel = line[(at + prefix.Length)..].Trim();
			if (rel.Length > 0 && !skipped.Contains(rel, StringComparer.OrdinalIgnoreCase)) skipped.Add(rel);
		}
		return skipped;
	}

	/// <summary>
	/// Error text longer than 600 characters is cut and marked with an ellipsis.
	/// </summary>
	static string Shorten(string s) => s.Length > 600 ? s[..600].Trim() + "…" : s.Trim();

	/// <summary>Deletes all but the newest <paramref name="keep"/> of <paramref name="label"/>'s
	/// own archives in <paramref name="folder"/> — newest by the date in the name.  Only files
	/// whose name matches the backup format and names <b>that</b> drive are touched.
	/// <paramref name="justMade"/> is left alone whatever <paramref name="keep"/> is.</summary>
	public static void Prune(string folder, string label, int keep, string? justMade = null)
	{
		// A keep of zero or less deletes nothing; it doesn't mean "keep none".
		if (keep <= 0) return;
		// Only the folder's top level is searched, and the order is newest first by SortKey.
		// Because justMade is excluded after the newest are skipped, it survives even when it
		// isn't among them, and one extra archive is then left.
		foreach (var f in Directory.EnumerateFiles(folder)
			.Where(f => IsBackupOf(Path.GetFileName(f), label))
			.OrderByDescending(f => SortKey(Path.GetFileName(f)), StringComparer.Ordinal)
			.Skip(keep)
			.Where(f => justMade is null || !string.Equals(Path.GetFullPath(f), Path.GetFullPath(justMade), StringComparison.OrdinalIgnoreCase)))
		{
			// A file that can't be deleted is left where it is.
			try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// Windows's own folders on a drive (recycle bins, restore points, recovery),
	/// which are never backed up.
	/// </summary>
	static readonly HashSet<string> WindowsFolders = new(StringComparer.OrdinalIgnoreCase)
	{
		"System Volume Information", "$RECYCLE.BIN", "RECYCLER", "$Recycle.Bin",
		"Recovery", "$WINDOWS.~BT", "$WinREAgent",
	};

	/// <summary>An archive's name: "Drive backup 2026-07-09 1837 (2) - Label.7z" —
	/// the time stamp, an optional number, and the drive's label.</summary>
	static readonly Regex BackupName = new(
		@"^Drive backup (?<when>\d{4}-\d{2}-\d{2} \d{4})( \((?<n>\d+)\))? - (?<label>.+)\.(7z|zip)$",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>7-Zip's progress percentage, at the start of the text or after a
	/// backspace, carriage return or line feed.</summary>
	static readonly Regex Percent = new(@"(?:^|[\b\r\n])[ ]*(\d{1,3})%", RegexOptions.CultureInvariant);

	/// <summary>A backup's size in KB, MB or GB.</summary>
	public static string Size(long bytes)
	{
		// Example: 500 bytes shows as "1 KB" because of the floor, 1.5 MiB as "1.5 MB", and GB
		// figures get two decimals, formatted in the current culture.
		return bytes < (1 << 20) ? $"{Math.Max(1, bytes >> 10)} KB"
			: bytes < (1L << 30) ? $"{bytes / (double)(1 << 20):0.#} MB"
			: $"{bytes / (double)(1L << 30):0.##} GB";
	}
}
