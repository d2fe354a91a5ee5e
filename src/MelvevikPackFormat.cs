/*
 * Constants fixing the pack's magic bytes, lengths, version and size limits.
 */
namespace Melvevik.Desktop.Core;
internal static class MelvevikPackFormat
{
    public static System.ReadOnlySpan<byte> Magic => "FENDRPK\u0031"u8;
    public const int SignatureLength = 64;
    /// <summary>
    /// MaxIndexLength works out to 67,108,864 bytes (64 MiB).
    /// </summary>
    public const int Version = 1, HeaderLength = 28, MaxIndexLength = 64 * 1024 * 1024, MaxFileCount = 1_000_000;
}
