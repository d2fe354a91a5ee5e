/*
 * Describes one packed file: where its compressed data starts in the payload, its two lengths and
 * its content hash.
 */
namespace Melvevik.Desktop.Core;

public sealed record MelvevikPackFileEntry
{
    public required string Path { get; init; }
    public required long Offset { get; init; }
    public required long CompressedLength { get; init; }
    public required long OriginalLength { get; init; }
    public required string Sha256 { get; init; }
}
