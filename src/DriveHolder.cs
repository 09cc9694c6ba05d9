/*
 * Describes one thing that keeps a drive busy: a program with its process ids and start times, an
 * Explorer window on a folder, or Windows itself, each marked whether it can be closed.
 */
namespace OrbitLauncher;

/// <summary>
/// Something holding a drive open: a program, an Explorer window on it, or
/// Windows itself.  Each kind needs its own treatment when the drive is ejected.
/// </summary>
internal sealed class DriveHolder
{
	public enum Kinds { Program, ExplorerWindow, Windows }

	/// <summary>Times by process id.</summary>
	public Dictionary<int, DateTime> Started { get; } = new();

	public required string Name { get; init; }
	/// <summary>
	/// Unlike Name, Detail can be changed after creation.
	/// </summary>
	public required string Detail { get; set; }
	/// <summary>Every process a program holder represents — one app's listed once.</summary>
	public List<int> ProcessIds { get; } = new();
	public Kinds Kind { get; init; }
	/// <summary>The program's executable, where there is one.</summary>
	public string? ExePath { get; init; }
	/// <summary>The folder this holder has open, where there is one.</summary>
	public string? FolderPath { get; init; }
	/// <summary>Whether this holder can be closed at all.</summary>
	public bool CanClose { get; init; } = true;

	/// <summary>
	/// Example: Name "Editor" with Detail "2 windows" gives "Editor (2 windows)".
	/// </summary>
	public override string ToString() => Name + " (" + Detail + ")";
}
