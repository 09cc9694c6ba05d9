/*
 * Data shapes for updates: UpdateOffer holds one release's manifest fields (version, download and
 * notes links, size, hash, minimum version, mandatory flag), UpdateState records the last check's
 * time and outcome, a skipped version and the last offer, and UpdateException carries an update
 * failure's message.
 */
namespace OrbitLauncher;

/// <summary>One release as described by an update manifest.</summary>
public sealed class UpdateOffer
{
    public int SchemaVersion { get; set; }
    public string? ReleaseDate { get; set; }
    public string? DownloadPageUrl { get; set; }
    public long? SizeBytes { get; set; }
    public List<string>? ReleaseNotes { get; set; }
    public string? ReleaseNotesUrl { get; set; }
    public string? MinimumVersion { get; set; }
    public bool Mandatory { get; set; }
    /// <summary>
    /// Empty rather than null when the manifest leaves these out, so callers can test them with
    /// string checks without null guards.
    /// </summary>
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>The record of the last update check.</summary>
public sealed class UpdateState
{
    public DateTime? LastCheckUtc { get; set; }
    public bool LastCheckSucceeded { get; set; }
    public string? SkippedVersion { get; set; }
    public UpdateOffer? LastOffer { get; set; }
}

public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
}
