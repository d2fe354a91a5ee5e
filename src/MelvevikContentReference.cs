namespace Melvevik.Desktop.Core;

/// <summary>
/// One installed build: its version, content folder and the cached package it came from.
/// </summary>
public sealed record MelvevikContentReference
{
    public required string Version { get; init; }
    public required string ContentRoot { get; init; }
    public required string PackagePath { get; init; }
    public required string PackageSha256 { get; init; }
    public required DateTimeOffset InstalledUtc { get; init; }
}
