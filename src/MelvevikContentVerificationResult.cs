namespace Melvevik.Desktop.Core;
public enum MelvevikFileIssueKind { Missing, SizeMismatch, HashMismatch, Unexpected, ReparsePoint, PackageInvalid }

/// <summary>
/// Path names the file the issue refers to, and Message carries the human-readable detail.
/// </summary>
public sealed record MelvevikFileIssue(string Path, MelvevikFileIssueKind Kind, string Message);

public sealed record MelvevikContentVerificationResult(System.Collections.Generic.IReadOnlyList<MelvevikFileIssue> Issues)
{
    /// <summary>
    /// Valid only when no issue of any kind was found; an empty list means valid.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
    /// <summary>
    /// Shared empty instance, so checks for a valid result need no allocation.
    /// </summary>
    public static MelvevikContentVerificationResult Valid { get; } = new(System.Array.Empty<MelvevikFileIssue>());
}
