namespace Melvevik.Desktop.Core;

public sealed record MelvevikPackIndex
{
    /// <summary>
    /// Initialized values are defaults that an object initializer may override; FormatVersion,
    /// Compression and the algorithm names need not be set by callers.
    /// </summary>
    public int FormatVersion { get; init; } = MelvevikPackFormat.Version;
    public required string ContentVersion { get; init; }
    public required System.DateTimeOffset CreatedUtc { get; init; }
    public string Compression { get; init; } = "brotli-per-file";
    public string HashAlgorithm { get; init; } = "SHA-256";
    public string SignatureAlgorithm { get; init; } = "ECDSA-P256-SHA256-P1363";
    public required string KeyId { get; init; }
    /// <summary>
    /// The list is held by reference and not copied, so a caller that keeps it can still change the
    /// entries after construction.
    /// Record equality compares this list by reference, so two indexes with identical entries in
    /// different list instances are not equal.
    /// </summary>
    public required System.Collections.Generic.List<MelvevikPackFileEntry> Files { get; init; }
}
