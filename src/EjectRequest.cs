/*
 * Turns an eject request into a command-line argument array for another process, and parses such
 * an array back. Optional flags get defaults.
 */
namespace OrbitLauncher;

/// <summary>
/// The arguments one Orbit process passes another to have a drive ejected: the
/// drive, Orbit's own executable, the parent process and the theme.
/// </summary>
internal sealed record EjectRequest(string Drive, string OrbitExe, int ParentId, string Theme)
{
	public const string Switch = "--eject";

	/// <summary>
	/// The argument order here is what Parse expects: the switch followed directly by the drive,
	/// then flag and value pairs.
	/// </summary>
	public string[] ToArgs() => new[] { Switch, Drive, "--orbit", OrbitExe, "--parent", ParentId.ToString(), "--theme", Theme };

	/// <returns>Null unless the arguments hold the switch followed by a drive.</returns>
	public static EjectRequest? Parse(string[] args)
	{
		string? Flag(string name)
		{
			// The value is the argument right after the flag's first occurrence, or null if the
			// flag is missing or comes last.
			int i = Array.IndexOf(args, name);
			return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
		}

		int at = Array.IndexOf(args, Switch);
		if (at < 0 || at + 1 >= args.Length)
			return null;
		// An argument that DriveOf can't turn into a drive rejects the whole request.
		var drive = DriveEject.DriveOf(args[at + 1]);
		if (drive is null)
			return null;  // Not a drive.
		// A missing or non-numeric --parent leaves the parent id at 0.
		int.TryParse(Flag("--parent"), out int parent);
		// A missing --orbit becomes an empty string, and a missing --theme becomes "Dark".
		return new EjectRequest(drive, Flag("--orbit") ?? "", parent, Flag("--theme") ?? "Dark");
	}
}
