/*
 * Installs signed content packages into separate version directories and records the active build,
 * plus one earlier build, in active.json through _activeStore. Install, repair and rollback each
 * take the in-process semaphore and then an exclusive lock file, so these operations run one at a
 * time, both within this instance and across processes that use the same lock file. An install
 * opens the package with the public key, extracts it into a staging directory, verifies the staged
 * files, caches the package and moves staging to a new directory under VersionsDirectory before it
 * writes the record. Verification, repair and rollback check a build with the same sequence: path
 * containment, package hash, package signature, version match, then a per-file check.
 */
using System.Security.Cryptography;
using System.Diagnostics;

namespace Melvevik.Desktop.Core;

/// <summary>
/// Atomic A/B content installer that never mutates an active build.
/// </summary>
public sealed class MelvevikContentManager : IMelvevikContentManager
{
    private readonly MelvevikAppPaths _paths;
    /// <summary>
    /// Backed by _paths.ActiveContentFile. Each operation reads it again instead of keeping a copy,
    /// so the file is the only shared state between operations.
    /// </summary>
    private readonly AtomicJsonStore<ActiveContentRecord> _activeStore;
    /// <summary>
    /// Guards callers within this instance. Each method takes it before AcquireContentLockAsync and
    /// releases it in a finally block, so the two locks are always taken in the same order.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);

    /// <summary>
    /// Uses the given paths, or the current user's paths when none are given.
    /// </summary>
    public MelvevikContentManager(MelvevikAppPaths? paths = null)
    {
        _paths = paths ?? MelvevikAppPaths.ForCurrentUser();
        _activeStore = new AtomicJsonStore<ActiveContentRecord>(_paths.ActiveContentFile);
    }

    /// <summary>
    /// Gets the application paths used by this manager.
    /// </summary>
    public MelvevikAppPaths Paths => _paths;

    /// <summary>
    /// Reads the active build from active.json, or null before any install.
    /// </summary>
    public Task<ActiveContentRecord?> GetActiveAsync(
        CancellationToken cancellationToken = default) =>
        _activeStore.ReadAsync(cancellationToken);

    /// <inheritdoc />
    public Task<MelvevikInstallResult> InstallAsync(
        string packagePath,
        string publicKeyPath,
        CancellationToken cancellationToken = default) =>
        InstallWithPreviousPolicyAsync(
            packagePath,
            publicKeyPath,
            discardPrevious: false,
            cancellationToken);

    /// <inheritdoc />
    public Task<MelvevikInstallResult> InstallReplacingUntrustedAsync(
        string packagePath,
        string publicKeyPath,
        CancellationToken cancellationToken = default) =>
        InstallWithPreviousPolicyAsync(
            packagePath,
            publicKeyPath,
            discardPrevious: true,
            cancellationToken);

    /// <summary>
    /// discardPrevious = true becomes usePreviousOverride = true with a null override, so the new
    /// record gets Previous = null. With false, the currently active build becomes Previous.
    /// </summary>
    private async Task<MelvevikInstallResult> InstallWithPreviousPolicyAsync(
        string packagePath,
        string publicKeyPath,
        bool discardPrevious,
        CancellationToken cancellationToken)
    {
        // Cancellation while waiting here throws before the try, so Release is never called for a
        // semaphore that was not taken.
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The returned FileStream holds the lock file open with FileShare.None until this
            // block exits, and disposing it releases the lock for other processes.
            await using var processLock = await AcquireContentLockAsync(
                cancellationToken).ConfigureAwait(false);
            return await InstallCoreAsync(
                    packagePath,
                    publicKeyPath,
                    previousOverride: null,
                    usePreviousOverride: discardPrevious,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Checks the active build file by file against its signed package index.
    /// </summary>
    public async Task<MelvevikContentVerificationResult> VerifyActiveAsync(
        string publicKeyPath,
        CancellationToken cancellationToken = default)
    {
        // Verification takes neither lock and only reads the record, the package and the content
        // files.
        var active = await _activeStore.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (active is null)
        {
            // A missing record is reported as a failed verification result, not thrown, unlike
            // repair and rollback.
            return InvalidPackage("No active content installation is registered.");
        }

        return await VerifyReferenceAsync(active.AsReference(), publicKeyPath, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reinstalls the active build from its cached package when verification finds it damaged.
    /// </summary>
    public async Task<MelvevikRepairResult> RepairActiveAsync(
        string publicKeyPath,
        CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var processLock = await AcquireContentLockAsync(
                cancellationToken).ConfigureAwait(false);
            // Unlike VerifyActiveAsync, repair throws when no record exists, because there is
            // nothing to reinstall from.
            var active = await _activeStore.ReadAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new MelvevikIntegrityException(
                    "Cannot repair content because active.json does not exist.");
            var verification = await VerifyReferenceAsync(
                    active.AsReference(),
                    publicKeyPath,
                    cancellationToken)
                .ConfigureAwait(false);
            // A healthy build is left untouched and no new version directory is created.
            if (verification.IsValid)
            {
                return new MelvevikRepairResult(
                    WasRepaired: false,
                    active,
                    verification,
                    Reinstallation: null);
            }

            // The reinstall needs the cached package recorded in active.json. The source path from
            // the original install is not kept.
            if (!File.Exists(active.PackagePath))
            {
                throw new MelvevikIntegrityException(
                    "Cannot repair content because the verified package cache is missing.");
            }

            // Passing active.Previous with usePreviousOverride keeps the existing rollback target.
            // Without it, the damaged build would become Previous.
            var installation = await InstallCoreAsync(
                    active.PackagePath,
                    publicKeyPath,
                    active.Previous,
                    usePreviousOverride: true,
                    cancellationToken)
                .ConfigureAwait(false);
            return new MelvevikRepairResult(
                WasRepaired: true,
                installation.Active,
                verification,
                installation);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Makes the previous build active after verifying it; the current build becomes Previous.
    /// </summary>
    public async Task<ActiveContentRecord> RollbackAsync(
        string publicKeyPath,
        CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var processLock = await AcquireContentLockAsync(
                cancellationToken).ConfigureAwait(false);
            var current = await _activeStore.ReadAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new MelvevikIntegrityException("No active content installation exists.");
            // Only one earlier build is recorded, so this is the only rollback target.
            var previous = current.Previous
                ?? throw new MelvevikIntegrityException("No previous content build is available.");

            // The earlier build is checked in full before it is switched to, so a damaged or
            // tampered directory is never made active.
            var verification = await VerifyReferenceAsync(
                    previous,
                    publicKeyPath,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!verification.IsValid)
            {
                throw new MelvevikIntegrityException(
                    "The previous content build failed integrity verification and cannot be activated.");
            }

            // Swaps the two builds. If B is active with Previous A, the new record is A with
            // Previous B, and B's own Previous is dropped. InstalledUtc keeps A's original install
            // time rather than the rollback time.
            var rolledBack = new ActiveContentRecord
            {
                Version = previous.Version,
                ContentRoot = previous.ContentRoot,
                PackagePath = previous.PackagePath,
                PackageSha256 = previous.PackageSha256,
                InstalledUtc = previous.InstalledUtc,
                Previous = current.AsReference()
            };
            await _activeStore.WriteAsync(rolledBack, cancellationToken).ConfigureAwait(false);
            return rolledBack;
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Shared by install and repair. Callers must already hold both locks. Nothing in active.json
    /// changes until every earlier step has succeeded, so a failure leaves the current build
    /// active.
    /// </summary>
    private async Task<MelvevikInstallResult> InstallCoreAsync(
        string packagePath,
        string publicKeyPath,
        MelvevikContentReference? previousOverride,
        bool usePreviousOverride,
        CancellationToken cancellationToken)
    {
        // Creates the managed directories so that the staging, versions and packages paths exist
        // before they are used.
        _paths.EnsureDirectories();

        var sourcePackage = Path.GetFullPath(packagePath);
        // Disposed when the method exits, after extraction and caching have read from it.
        await using var archive = await MelvevikPackArchive.OpenVerifiedAsync(
                sourcePackage,
                publicKeyPath,
                cancellationToken)
            .ConfigureAwait(false);

        // Turns the package's declared version into a safe directory name, as shown in
        // ToSafeVersionSegment.
        var versionSegment = ToSafeVersionSegment(archive.Index.ContentVersion);
        // The first 16 hex characters of the package hash tie the directory names to this exact
        // package.
        var shortDigest = archive.PackageSha256[..16];
        // The full GUID makes each staging directory unique, so parallel or leftover staging runs
        // never share a directory.
        var stagingRoot = Path.Combine(
            _paths.StagingDirectory,
            $"{versionSegment}-{shortDigest}-{Guid.NewGuid():N}");

        try
        {
            // A fresh 8-character nonce gives a reinstall of the same package, as in repair, a new
            // directory. The active directory is therefore never overwritten.
            var installNonce = Guid.NewGuid().ToString("N")[..8];
            var finalRoot = Path.Combine(
                _paths.VersionsDirectory,
                $"{versionSegment}-{shortDigest}-{installNonce}");
            // A package already inside PackagesDirectory, such as the cache used by repair, is
            // reused in place instead of being copied.
            var packageIsUnderManagedPackagesDirectory = MelvevikArchivePath.IsWithin(
                _paths.PackagesDirectory,
                sourcePackage);
            // Otherwise the cache name uses the full hash. For example, version 1.2.0 becomes
            // "1.2.0-" followed by the 64-character hash and ".fpk".
            var cachedPackage = packageIsUnderManagedPackagesDirectory
                ? sourcePackage
                : Path.Combine(
                    _paths.PackagesDirectory,
                    versionSegment + "-" + archive.PackageSha256 + ".fpk");

            // Checked before any file is written, so a full disk fails early and leaves no partial
            // extraction.
            EnsureSufficientInstallSpace(sourcePackage, cachedPackage, archive.Index);
            Directory.CreateDirectory(stagingRoot);
            await archive.ExtractToDirectoryAsync(stagingRoot, cancellationToken)
                .ConfigureAwait(false);

            // The extracted files are checked against the signed index before promotion.
            var stagedVerification = await MelvevikContentVerifier.VerifyAsync(
                    stagingRoot,
                    archive.Index,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!stagedVerification.IsValid)
            {
                throw new MelvevikIntegrityException(
                    "Staged content failed integrity verification before promotion.");
            }

            // The package is cached before the move and the record write, so the new record always
            // names a package file that has passed the hash check.
            await CachePackageAsync(
                    sourcePackage,
                    cachedPackage,
                    archive.PackageSha256,
                    cancellationToken)
                .ConfigureAwait(false);
            // Promotion is a single directory rename from staging into VersionsDirectory. The
            // staging path then no longer exists.
            Directory.Move(stagingRoot, finalRoot);

            // The record is read after promotion but still under both locks, so no other operation
            // can change it in between.
            var existingActive = await _activeStore.ReadAsync(cancellationToken)
                .ConfigureAwait(false);
            // With usePreviousOverride, the given reference is used as is, even when it is null.
            var previous = usePreviousOverride ? previousOverride : existingActive?.AsReference();
            var active = new ActiveContentRecord
            {
                Version = archive.Index.ContentVersion,
                ContentRoot = finalRoot,
                PackagePath = cachedPackage,
                PackageSha256 = archive.PackageSha256,
                InstalledUtc = DateTimeOffset.UtcNow,
                Previous = previous
            };
            await _activeStore.WriteAsync(active, cancellationToken).ConfigureAwait(false);
            return new MelvevikInstallResult(active, previous, archive.PackageSha256);
        }
        finally
        {
            // After a successful move this directory is gone, so only staging left by a failed or
            // cancelled install is deleted.
            if (Directory.Exists(stagingRoot))
            {
                Directory.Delete(stagingRoot, recursive: true);
            }
        }
    }

    /// <summary>
    /// Cheap checks run first, and the full per-file hash runs only when containment, the package
    /// hash, the signature and the version all pass. Melvevik, IO and access errors become a
    /// PackageInvalid result. Other exceptions, including cancellation, still propagate.
    /// </summary>
    private async Task<MelvevikContentVerificationResult> VerifyReferenceAsync(
        MelvevikContentReference reference,
        string publicKeyPath,
        CancellationToken cancellationToken)
    {
        try
        {
            // Stops a record that points elsewhere from sending verification to directories
            // outside this application's managed folders.
            if (!MelvevikArchivePath.IsWithin(_paths.VersionsDirectory, reference.ContentRoot) ||
                !MelvevikArchivePath.IsWithin(_paths.PackagesDirectory, reference.PackagePath))
            {
                return InvalidPackage(
                    "active.json points outside the managed content directories.");
            }

            if (!File.Exists(reference.PackagePath))
            {
                return InvalidPackage("The cached signed package is missing.");
            }

            // Compares the cached file with the hash recorded at install time, case-insensitively,
            // so hex case does not matter.
            var actualPackageSha = await MelvevikCrypto.ComputeFileSha256HexAsync(
                    reference.PackagePath,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!string.Equals(actualPackageSha, reference.PackageSha256,
                StringComparison.OrdinalIgnoreCase))
            {
                return InvalidPackage(
                    "The cached package SHA-256 does not match active.json.");
            }

            // Opening the package with the public key again means the index used below comes from
            // the package itself, not from active.json.
            await using var archive = await MelvevikPackArchive.OpenVerifiedAsync(
                    reference.PackagePath,
                    publicKeyPath,
                    cancellationToken)
                .ConfigureAwait(false);
            // The version comparison is exact and case-sensitive.
            if (!string.Equals(archive.Index.ContentVersion, reference.Version,
                StringComparison.Ordinal))
            {
                return InvalidPackage(
                    "Installed version does not match the signed package index.");
            }

            return await MelvevikContentVerifier.VerifyAsync(
                    reference.ContentRoot,
                    archive.Index,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
            when (ex is MelvevikException or IOException or UnauthorizedAccessException)
        {
            // Turns the exception into a single "$package" issue so callers always get a result.
            return InvalidPackage(ex.Message);
        }
    }

    /// <summary>
    /// Copies a package into the cache so that the destination only ever holds a file whose SHA-256
    /// matches expectedSha256. The copy goes to a temporary file that is checked before it is moved
    /// into place.
    /// </summary>
    private static async Task CachePackageAsync(
        string sourcePath,
        string destinationPath,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        // Source and destination are the same file, so there is nothing to copy. Paths are
        // compared without regard to case.
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(destinationPath),
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // An existing cache file with the right hash is kept. One with a different hash is
        // replaced below.
        if (File.Exists(destinationPath))
        {
            var existingSha = await MelvevikCrypto.ComputeFileSha256HexAsync(
                    destinationPath,
                    cancellationToken)
                .ConfigureAwait(false);
            if (string.Equals(existingSha, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // The random suffix, together with FileMode.CreateNew, keeps concurrent or leftover
        // temporary files from colliding.
        var temporaryPath = destinationPath + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var source = new FileStream(
                             sourcePath,
                             FileMode.Open,
                             FileAccess.Read,
                             FileShare.Read,
                             128 * 1024,
                             FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var destination = new FileStream(
                             temporaryPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             128 * 1024,
                             FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Forces the data to disk before the hash is checked and the file is renamed.
                destination.Flush(flushToDisk: true);
            }

            // The copy is hashed again from disk, so a bad copy never reaches the cache name.
            var copiedSha = await MelvevikCrypto.ComputeFileSha256HexAsync(
                    temporaryPath,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!string.Equals(copiedSha, expectedSha256,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new MelvevikIntegrityException(
                    "Cached package copy failed SHA-256 verification.");
            }

            // overwrite: true replaces a cache file whose hash did not match.
            File.Move(temporaryPath, destinationPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only removes copies left
            // by a failure.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Builds a result with one PackageInvalid issue under the pseudo-path "$package", because the
    /// problem concerns the whole package and no single file.
    /// </summary>
    private static MelvevikContentVerificationResult InvalidPackage(string message) =>
        new([
            new MelvevikFileIssue("$package", MelvevikFileIssueKind.PackageInvalid, message)
        ]);

    /// <summary>
    /// Characters other than letters, digits, '-', '.' and '_' become '_', the result is cut to 64
    /// characters and leading and trailing dots are trimmed. For example, "1.2.0+build 7" becomes
    /// "1.2.0_build_7". A version such as "..." trims to empty and falls back to "content".
    /// </summary>
    private static string ToSafeVersionSegment(string version)
    {
        var safe = new string(version.Select(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' or '_'
                ? character
                : '_')
            .Take(64)
            .ToArray())
            .Trim('.', ' ');
        return string.IsNullOrEmpty(safe) ? "content" : safe;
    }

    /// <summary>
    /// The smallest reserve, 256 MiB, added on top of the bytes needed.
    /// </summary>
    private const long MinimumInstallFreeSpaceBytes = 256L * 1024L * 1024L;

    /// <summary>
    /// Rejects insufficient disk space.
    /// </summary>
    private void EnsureSufficientInstallSpace(
        string sourcePackage,
        string cachedPackage,
        MelvevikPackIndex index)
    {
        // The sum of every indexed file's OriginalLength. An overflow is reported as a format
        // error instead of wrapping to a small number.
        long extractedBytes = 0;
        try
        {
            foreach (var entry in index.Files)
            {
                extractedBytes = checked(extractedBytes + entry.OriginalLength);
            }
        }
        catch (OverflowException ex)
        {
            throw new MelvevikFormatException(
                "The package declares more extracted data than this platform can address.", ex);
        }

        // No copy is counted when the package is already the cache file or a file already exists
        // at the cache path.
        var packageAlreadyCached = string.Equals(
            Path.GetFullPath(sourcePackage),
            Path.GetFullPath(cachedPackage),
            StringComparison.OrdinalIgnoreCase)
            || File.Exists(cachedPackage);
        var packageCopyBytes = packageAlreadyCached
            ? 0L
            : new FileInfo(sourcePackage).Length;

        long required;
        try
        {
            // The reserve is the larger of 256 MiB and a tenth of the data. With 1 GiB extracted
            // plus a 512 MiB copy, a tenth is about 154 MiB, so 256 MiB is used and 1.75 GiB is
            // required. With 10 GiB and no copy, the reserve is 1 GiB and 11 GiB is required.
            var reserveBytes = Math.Max(
                MinimumInstallFreeSpaceBytes,
                checked((extractedBytes + packageCopyBytes) / 10));
            required = checked(extractedBytes + packageCopyBytes + reserveBytes);
        }
        catch (OverflowException ex)
        {
            throw new MelvevikFormatException(
                "The package disk-space requirement exceeds the supported range.", ex);
        }

        try
        {
            // Free space is read on the volume that holds ContentDirectory.
            var contentVolume = Path.GetPathRoot(_paths.ContentDirectory)
                ?? throw new IOException("The content volume could not be resolved.");
            var drive = new DriveInfo(contentVolume);
            if (drive.AvailableFreeSpace < required)
            {
                throw new MelvevikIntegrityException(
                    $"Insufficient disk space for verified extraction. " +
                    $"Required at least {required:N0} bytes, " +
                    $"available {drive.AvailableFreeSpace:N0} bytes.");
            }
        }
        catch (MelvevikException)
        {
            // Melvevik exceptions, including the space error above, pass through unchanged. Only
            // IO and access errors are wrapped below.
            throw;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException)
        {
            throw new MelvevikIntegrityException(
                "Unable to verify free disk space before extraction: " + ex.Message);
        }
    }

    /// <summary>
    /// Retries every 100 ms while opening the lock file throws IOException, for example because
    /// another process holds it with FileShare.None. After 30 seconds the next IOException becomes
    /// a TimeoutException. Cancellation stops the wait at any point.
    /// </summary>
    private async Task<FileStream> AcquireContentLockAsync(
        CancellationToken cancellationToken)
    {
        // Creates the folder that holds the lock file.
        Directory.CreateDirectory(_paths.ContentDirectory);
        var waitStopwatch = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    _paths.ContentLockFile,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.Asynchronous);
            }
            catch (IOException)
                when (waitStopwatch.Elapsed < TimeSpan.FromSeconds(30))
            {
                // The exception filter is checked at catch time, so the 30-second limit applies to
                // each failed attempt.
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                throw new TimeoutException(
                    "Timed out waiting for another Melvevik content operation to finish.", ex);
            }
        }
    }
}
