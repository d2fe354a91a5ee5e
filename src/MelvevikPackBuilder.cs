/*
 * Builds a signed package from every regular file under a source directory. Each file is
 * Brotli-compressed into its own temporary file, and its uncompressed length and SHA-256 are
 * recorded along the way. The builder then writes a binary header, a compact JSON index of the
 * files and the concatenated compressed payload to a temporary file beside the output. It hashes
 * everything written so far, appends an ECDSA signature of that hash and renames the temporary
 * file into place. Temporary files and directories are deleted in every outcome.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Melvevik.Desktop.Core;

public static class MelvevikPackBuilder
{
    public static async Task<MelvevikPackIndex> BuildAsync(
        MelvevikPackBuildOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ValidateContentVersion(options.ContentVersion);

        string sourceRoot = Path.GetFullPath(options.SourceDirectory);
        string outputPath = Path.GetFullPath(options.OutputPath);
        string privateKeyPath = Path.GetFullPath(options.PrivateKeyPath);

        if (!Directory.Exists(sourceRoot))
            throw new DirectoryNotFoundException(
                $"Content source not found: '{sourceRoot}'.");

        // Every file under sourceRoot gets packed, so a key or output inside it would be picked up
        // as package content.
        if (MelvevikArchivePath.IsWithin(sourceRoot, privateKeyPath))
            throw new MelvevikPathException(
                "The private signing key must be outside the packaged content directory.");

        if (MelvevikArchivePath.IsWithin(sourceRoot, outputPath))
            throw new MelvevikPathException(
                "The output package must be outside the packaged content directory.");

        // Checked early so no work is wasted; the Move below also receives Overwrite, so a file
        // appearing in the meantime still makes the Move throw.
        if (File.Exists(outputPath) && !options.Overwrite)
            throw new IOException($"Output package already exists: '{outputPath}'.");

        string outputDirectory = Path.GetDirectoryName(outputPath)
            ?? throw new MelvevikPathException("Output package has no parent directory.");
        Directory.CreateDirectory(outputDirectory);

        string workRoot = Path.Combine(
            Path.GetTempPath(),
            "MelvevikPack-v1",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workRoot);

        // Placed in the output's own directory so the final Move is a rename within one directory.
        string outputTemporaryPath = Path.Combine(
            outputDirectory,
            $".{Path.GetFileName(outputPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            using ECDsa signingKey = MelvevikCrypto.LoadPrivateKey(privateKeyPath);
            // The list is in ordinal archive-path order, and the same list drives both the index
            // offsets and the payload copy below, so the two line up.
            var compressedFiles = await CompressSourceFilesAsync(
                sourceRoot,
                workRoot,
                options.CompressionLevel,
                cancellationToken).ConfigureAwait(false);

            if (compressedFiles.Count == 0)
                throw new MelvevikFormatException("A MelvevikPack must contain at least one file.");

            var entries = new List<MelvevikPackFileEntry>(compressedFiles.Count);
            long payloadLength = 0;

            foreach (var file in compressedFiles)
            {
                // Offset is relative to the start of the payload; for compressed lengths 100 and
                // 250 the offsets are 0 and 100, and the payload length is 350.
                entries.Add(new MelvevikPackFileEntry
                {
                    Path = file.ArchivePath,
                    Offset = payloadLength,
                    CompressedLength = file.CompressedLength,
                    OriginalLength = file.OriginalLength,
                    Sha256 = file.Sha256
                });

                // checked makes an overflowing total throw OverflowException instead of wrapping
                // negative.
                payloadLength = checked(payloadLength + file.CompressedLength);
            }

            var index = new MelvevikPackIndex
            {
                ContentVersion = options.ContentVersion,
                CreatedUtc = DateTimeOffset.UtcNow,
                KeyId = MelvevikCrypto.GetKeyId(signingKey),
                Files = entries
            };

            byte[] indexBytes = JsonSerializer.SerializeToUtf8Bytes(index, MelvevikJson.Compact);
            if (indexBytes.Length > MelvevikPackFormat.MaxIndexLength)
                throw new MelvevikFormatException(
                    $"Package index exceeds {MelvevikPackFormat.MaxIndexLength} bytes.");

            // Both lengths are already final, so the header can be written first, in one pass.
            byte[] header = BuildHeader(indexBytes.Length, payloadLength);

            // ReadWrite lets this same stream be rewound and hashed after the payload is written.
            await using (var output = new FileStream(
                outputTemporaryPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await output.WriteAsync(header, cancellationToken).ConfigureAwait(false);
                await output.WriteAsync(indexBytes, cancellationToken).ConfigureAwait(false);

                foreach (var file in compressedFiles)
                {
                    await using var compressed = new FileStream(
                        file.CompressedPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        bufferSize: 128 * 1024,
                        FileOptions.SequentialScan | FileOptions.Asynchronous);
                    await compressed.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                }

                // The hash covers the header, the index and the payload, which is everything
                // before the signature.
                long unsignedLength = output.Position;
                output.Position = 0;
                byte[] packageHash = await MelvevikCrypto.ComputeSha256Async(
                    output,
                    unsignedLength,
                    cancellationToken).ConfigureAwait(false);
                byte[] signature = MelvevikCrypto.SignHash(signingKey, packageHash);

                output.Position = unsignedLength;
                await output.WriteAsync(signature, cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the stream's buffer; Flush(true) then asks the OS to persist
                // the data before the rename.
                output.Flush(flushToDisk: true);
            }

            // After a successful Move the temporary path no longer exists, so the finally cleanup
            // is a no-op for it; on failure it removes the partial file.
            File.Move(outputTemporaryPath, outputPath, options.Overwrite);
            return index;
        }
        finally
        {
            TryDeleteFile(outputTemporaryPath);
            TryDeleteDirectory(workRoot);
        }
    }

    private static async Task<List<CompressedSourceFile>> CompressSourceFilesAsync(
        string sourceRoot,
        string workRoot,
        CompressionLevel compressionLevel,
        CancellationToken cancellationToken)
    {
        // Inaccessible entries throw instead of being silently skipped, and reparse points such as
        // symlinks are left out of enumeration.
        var enumerationOptions = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        // Sorting ordinally makes the file order, and so the offsets, independent of the order the
        // file system returns entries.
        var sources = Directory.EnumerateFiles(sourceRoot, "*", enumerationOptions)
            .Select(path => new
            {
                FullPath = Path.GetFullPath(path),
                ArchivePath = MelvevikArchivePath.Normalize(
                    Path.GetRelativePath(sourceRoot, path))
            })
            .OrderBy(file => file.ArchivePath, StringComparer.Ordinal)
            .ToList();

        // Paths differing only in case, such as "Data/a.txt" and "data/A.txt", land in one group
        // and fail the build.
        var duplicate = sources
            .GroupBy(file => file.ArchivePath, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicate is not null)
            throw new MelvevikFormatException(
                $"Case-insensitive duplicate archive path: '{duplicate.Key}'.");

        var compressedFiles = new List<CompressedSourceFile>(sources.Count);

        for (int i = 0; i < sources.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var source = sources[i];
            // Rechecked per file just before it is opened, after enumeration has already run.
            MelvevikArchivePath.EnsureNoReparsePoints(sourceRoot, source.FullPath);

            // Index 7 becomes "00000007.br"; names are unique within this build's fresh work
            // directory, and CreateNew throws if one already exists.
            string compressedPath = Path.Combine(workRoot, $"{i:D8}.br");
            long originalLength = 0;

            using IncrementalHash contentHash = IncrementalHash.CreateHash(
                HashAlgorithmName.SHA256);

            await using (var input = new FileStream(
                source.FullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                options: FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await using var compressed = new FileStream(
                    compressedPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 128 * 1024,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous);
                // leaveOpen keeps the file stream alive, and reverse disposal order disposes
                // brotli first, flushing its final block into the file before that file closes.
                await using var brotli = new BrotliStream(
                    compressed,
                    compressionLevel,
                    leaveOpen: true);

                byte[] buffer = new byte[128 * 1024];
                while (true)
                {
                    int read = await input.ReadAsync(buffer, cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0) break;

                    // Length and hash are taken over the uncompressed bytes, not the Brotli
                    // output.
                    originalLength = checked(originalLength + read);
                    contentHash.AppendData(buffer, 0, read);
                    await brotli.WriteAsync(
                        buffer.AsMemory(0, read),
                        cancellationToken).ConfigureAwait(false);
                }
            }

            // Read only after the streams above are disposed, so it includes the final compressed
            // block.
            long compressedLength = new FileInfo(compressedPath).Length;
            compressedFiles.Add(new CompressedSourceFile(
                source.ArchivePath,
                compressedPath,
                originalLength,
                compressedLength,
                Convert.ToHexString(contentHash.GetHashAndReset()).ToLowerInvariant()));
        }

        return compressedFiles;
    }

    private static byte[] BuildHeader(int indexLength, long payloadLength)
    {
        // Layout: magic in bytes 0-7, format version at 8, index length at 12, payload length at
        // 16 and the signature length at 24, all little-endian.
        byte[] header = new byte[MelvevikPackFormat.HeaderLength];

        MelvevikPackFormat.Magic.CopyTo(header.AsSpan());
        BinaryPrimitives.WriteInt32LittleEndian(
            header.AsSpan(8, 4),
            MelvevikPackFormat.Version);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12, 4), indexLength);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(16, 8), payloadLength);
        BinaryPrimitives.WriteInt32LittleEndian(
            header.AsSpan(24, 4),
            MelvevikPackFormat.SignatureLength);

        return header;
    }

    /// <summary>
    /// For example, "1.2.0" passes, while an empty string, whitespace only, a tab or 129 characters
    /// are rejected.
    /// </summary>
    private static void ValidateContentVersion(string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        if (version.Length > 128 || version.Any(char.IsControl))
            throw new ArgumentException(
                "Content version must be 1-128 printable characters.",
                nameof(version));
    }

    /// <summary>
    /// Swallowing errors keeps a cleanup failure in the finally block from replacing the exception
    /// that is already propagating.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Cleanup is intentionally best-effort.
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Cleanup is intentionally best-effort.
        }
    }

    /// <summary>
    /// One per source file, linking its archive path to its temporary compressed file until the
    /// payload is copied.
    /// </summary>
    private sealed record CompressedSourceFile(
        string ArchivePath,
        string CompressedPath,
        long OriginalLength,
        long CompressedLength,
        string Sha256);
}

/// <summary>
/// By default the builder uses SmallestSize compression and refuses to replace an existing output.
/// </summary>
public sealed record MelvevikPackBuildOptions
{
    public required string SourceDirectory { get; init; }
    public required string OutputPath { get; init; }
    public required string ContentVersion { get; init; }
    public required string PrivateKeyPath { get; init; }
    public CompressionLevel CompressionLevel { get; init; } =
        CompressionLevel.SmallestSize;
    public bool Overwrite { get; init; }
}
