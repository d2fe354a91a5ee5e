namespace Melvevik.Desktop.Core;

/// <summary>
/// The contents of active.json: the active build and the build that rollback returns to.
/// </summary>
public sealed record ActiveContentRecord
{
    public required string Version { get; init; }
    public required string ContentRoot { get; init; }
    public required string PackagePath { get; init; }
    public required string PackageSha256 { get; init; }
    public required DateTimeOffset InstalledUtc { get; init; }
    public MelvevikContentReference? Previous { get; init; }

    public MelvevikContentReference AsReference() => new()
    {
        Version = Version,
        ContentRoot = ContentRoot,
        PackagePath = PackagePath,
        PackageSha256 = PackageSha256,
        InstalledUtc = InstalledUtc
    };
}
