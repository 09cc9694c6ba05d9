/*
 * Defines the error type and file record for OneDrive access. The exception's Status stays 0
 * unless a caller supplies an HTTP status, and SignedOut defaults to false.
 */
namespace OrbitLauncher;

/// <summary>Failures from OneDrive carry the HTTP status and whether the account is signed out, so a sign-out
/// and an unreachable host are not reported as the same problem.</summary>
internal sealed class OneDriveException(string message, bool signedOut = false, int status = 0) : Exception(message)
{
    public int Status { get; } = status;
    public bool SignedOut { get; } = signedOut;
}

/// <summary>One file under the connected OneDrive root. <see cref="Id" /> is the item's stable identifier.</summary>
internal sealed record OneDriveFile(string Id, string Name, long Size);
