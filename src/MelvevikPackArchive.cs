using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Melvevik.Desktop.Core;

/// <summary>
/// Reads a package in the layout that MelvevikPackBuilder writes. The file stays open, shared for
/// reading only, until disposal, so what was verified is what gets extracted.
/// </summary>
public sealed class MelvevikPackArchive : IAsyncDisposable
{
    private const int BufferSize = 128 * 1024;
    private readonly FileStream _stream;
    private readonly long _payloadStart;

    private MelvevikPackArchive(
        FileStream stream,
        long payloadStart,
        MelvevikPackIndex index,
        string packageSha256)
    {
        _stream = stream;
        _payloadStart = payloadStart;
        Index = index;
        PackageSha256 = packageSha256;
    }

    public MelvevikPackIndex Index { get; }

    /// <summary>
    /// Lowercase hex SHA-256 of the whole package file, signature included.
    /// </summary>
    public string PackageSha256 { get; }

    /// <summary>
    /// Opens a package, checks its header and lengths, verifies its signature with the public key
    /// and checks that the index entries cover the payload contiguously.
    /// </summary>
    public static async Task<MelvevikPackArchive> OpenVerifiedAsync(
        string packagePath,
        string publicKeyPath,
        CancellationToken cancellationToken = default)
    {
        var stream = new FileStream(
            packagePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.Asynchronous);
        try
        {
            using ECDsa publicKey = MelvevikCrypto.LoadPublicKey(publicKeyPath);
            if (stream.Length < MelvevikPackFormat.HeaderLength + MelvevikPackFormat.SignatureLength)
                throw new MelvevikFormatException("The package is too short to be a MelvevikPack.");

            byte[] header = new byte[MelvevikPackFormat.HeaderLength];
            await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            if (!header.AsSpan(0, 8).SequenceEqual(MelvevikPackFormat.Magic) ||
                BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8, 4)) != MelvevikPackFormat.Version ||
                BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(24, 4)) != MelvevikPackFormat.SignatureLength)
                throw new MelvevikFormatException("The package header is not a supported MelvevikPack header.");

            int indexLength = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12, 4));
            long payloadLength = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(16, 8));
            if (indexLength <= 0 || indexLength > MelvevikPackFormat.MaxIndexLength)
                throw new MelvevikFormatException($"Package index length {indexLength} is out of range.");

            // Subtracting from the file length cannot overflow, unlike adding the declared lengths.
            long signedLength = stream.Length - MelvevikPackFormat.SignatureLength;
            if (payloadLength < 0 ||
                payloadLength != signedLength - MelvevikPackFormat.HeaderLength - indexLength)
                throw new MelvevikFormatException("The package length does not match its header.");

            stream.Position = 0;
            byte[] signedHash = await MelvevikCrypto.ComputeSha256Async(
                stream,
                signedLength,
                cancellationToken).ConfigureAwait(false);
            byte[] signature = new byte[MelvevikPackFormat.SignatureLength];
            await stream.ReadExactlyAsync(signature, cancellationToken).ConfigureAwait(false);
            if (!publicKey.VerifyHash(
                    signedHash,
                    signature,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw new MelvevikIntegrityException(
                    "The package signature does not verify with the given public key.");

            stream.Position = 0;
            string packageSha256 = Convert.ToHexString(
                await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false))
                .ToLowerInvariant();

            stream.Position = MelvevikPackFormat.HeaderLength;
            byte[] indexBytes = new byte[indexLength];
            await stream.ReadExactlyAsync(indexBytes, cancellationToken).ConfigureAwait(false);
            MelvevikPackIndex? index;
            try
            {
                index = JsonSerializer.Deserialize<MelvevikPackIndex>(indexBytes, MelvevikJson.Compact);
            }
            catch (JsonException ex)
            {
                throw new MelvevikFormatException("The package index is not valid JSON.", ex);
            }

            if (index?.Files is null || index.Files.Count > MelvevikPackFormat.MaxFileCount)
                throw new MelvevikFormatException("The package index has no file list or too many files.");

            // Entries must follow each other from offset 0 to the end of the payload, as the
            // builder assigns them.
            long expectedOffset = 0;
            foreach (var entry in index.Files)
            {
                if (entry is null ||
                    entry.Offset != expectedOffset ||
                    entry.CompressedLength < 0 ||
                    entry.CompressedLength > payloadLength - expectedOffset)
                    throw new MelvevikFormatException(
                        "The package index entries do not cover the payload contiguously.");

                expectedOffset += entry.CompressedLength;
            }

            if (expectedOffset != payloadLength)
                throw new MelvevikFormatException(
                    "The package index entries do not cover the payload contiguously.");

            return new MelvevikPackArchive(
                stream,
                MelvevikPackFormat.HeaderLength + indexLength,
                index,
                packageSha256);
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Decodes every entry to its path under directory, checking its length and SHA-256.
    /// </summary>
    public async Task ExtractToDirectoryAsync(
        string directory,
        CancellationToken cancellationToken = default)
    {
        // Every target is resolved first, so an unsafe path refuses the package before anything
        // is written.
        var targets = Index.Files
            .Select(entry => MelvevikArchivePath.SafeCombine(directory, entry.Path))
            .ToList();
        for (int i = 0; i < targets.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(targets[i])!);
            await ExtractEntryAsync(Index.Files[i], targets[i], cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private async Task ExtractEntryAsync(
        MelvevikPackFileEntry entry,
        string target,
        CancellationToken cancellationToken)
    {
        _stream.Position = _payloadStart + entry.Offset;
        using var decoder = new BrotliDecoder();
        using var contentHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var output = new FileStream(
            target,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        byte[] compressed = new byte[BufferSize];
        byte[] decoded = new byte[BufferSize];
        long remaining = entry.CompressedLength;
        long written = 0;
        int start = 0, available = 0;
        var status = OperationStatus.NeedMoreData;
        // Only this entry's compressed bytes are read, so a stream that does not end within them
        // fails instead of running into the next entry.
        while (status != OperationStatus.Done)
        {
            if (status == OperationStatus.NeedMoreData)
            {
                if (remaining == 0)
                    throw new MelvevikIntegrityException($"Compressed data of '{entry.Path}' ends early.");

                Buffer.BlockCopy(compressed, start, compressed, 0, available);
                start = 0;
                int read = (int)Math.Min(compressed.Length - available, remaining);
                await _stream.ReadExactlyAsync(compressed.AsMemory(available, read), cancellationToken)
                    .ConfigureAwait(false);
                available += read;
                remaining -= read;
            }

            status = decoder.Decompress(
                compressed.AsSpan(start, available),
                decoded,
                out int consumed,
                out int produced);
            if (status == OperationStatus.InvalidData)
                throw new MelvevikIntegrityException($"Compressed data of '{entry.Path}' is invalid.");

            start += consumed;
            available -= consumed;
            written += produced;
            if (written > entry.OriginalLength)
                throw new MelvevikIntegrityException(
                    $"'{entry.Path}' decodes to more than its declared {entry.OriginalLength} bytes.");

            contentHash.AppendData(decoded, 0, produced);
            await output.WriteAsync(decoded.AsMemory(0, produced), cancellationToken)
                .ConfigureAwait(false);
        }

        string actualSha = Convert.ToHexString(contentHash.GetHashAndReset()).ToLowerInvariant();
        if (!string.Equals(actualSha, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new MelvevikIntegrityException(
                $"'{entry.Path}' does not match its SHA-256 after extraction.");
    }

    public ValueTask DisposeAsync() => _stream.DisposeAsync();
}
