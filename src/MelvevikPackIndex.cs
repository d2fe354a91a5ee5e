namespace Melvevik.Desktop.Core;

public sealed record MelvevikPackIndex
{
    /// <summary>
    /// Initialized values are defaults that an object initializer may override; FormatVersion,
    /// Compression and the algorithm names need not be set by callers.
    /// </summary>
    private readonly int formatVersion = 1;
    private readonly string contentVersion;
    private readonly System.DateTimeOffset createdUtc;
    private readonly string compression = "brotli-per-file";
    private readonly string hashAlgorithm = "SHA-256";
    private readonly string signatureAlgorithm = "ECDSA-P256-SHA256-P1363";
    private readonly string keyId;
    /// <summary>
    /// The list is held by reference and not copied, so a caller that keeps it can still change the
    /// entries after construction.
    /// </summary>
    private readonly System.Collections.Generic.List<MelvevikPackFileEntry> files;
    public int FormatVersion { get => formatVersion; init => formatVersion = value; }
    public required string ContentVersion { get => contentVersion; init => contentVersion = value; }
    public required System.DateTimeOffset CreatedUtc { get => createdUtc; init => createdUtc = value; }
    public string Compression { get => compression; init => compression = value; }
    public string HashAlgorithm { get => hashAlgorithm; init => hashAlgorithm = value; }
    public string SignatureAlgorithm { get => signatureAlgorithm; init => signatureAlgorithm = value; }
    public required string KeyId { get => keyId; init => keyId = value; }
    /// <summary>
    /// Record equality compares this list by reference, so two indexes with identical entries in
    /// different list instances are not equal.
    /// </summary>
    public required System.Collections.Generic.List<MelvevikPackFileEntry> Files { get => files; init => files = value; }
}
