/*
 * Checks an installed content directory against a package index and collects every problem as an
 * issue instead of stopping at the first one. Each indexed file is checked in turn for presence,
 * reparse points, size and SHA-256. A separate walk of the directory tree then reports files the
 * index does not list and any reparse points it finds. The issues are returned sorted by path and
 * then by kind, so the output order is stable. Two early exits each return issues without any
 * per-file checks: a missing root directory, and a root that is a reparse point.
 */
using System.IO;

namespace Melvevik.Desktop.Core;

/// <summary>
/// Verifies installed content against a signed package index.
/// </summary>
public static class MelvevikContentVerifier
{
    /// <summary>
    /// Checks each indexed file under contentRoot for presence, size and SHA-256, and reports files
    /// that the index does not list.
    /// </summary>
    public static async Task<MelvevikContentVerificationResult> VerifyAsync(
        string contentRoot,
        MelvevikPackIndex index,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contentRoot);
        ArgumentNullException.ThrowIfNull(index);

        var root = Path.GetFullPath(contentRoot);
        var issues = new List<MelvevikFileIssue>();
        if (!Directory.Exists(root))
        {
            // When the root is missing, every indexed file is reported as Missing, so an empty
            // index gives an empty, valid-looking result.
            issues.AddRange(index.Files.Select(entry => new MelvevikFileIssue(
                entry.Path,
                MelvevikFileIssueKind.Missing,
                "Installed content root does not exist.")));
            return new MelvevikContentVerificationResult(issues);
        }

        try
        {
            // Detect reparse points before creating a direct directory listing
            // through the rooted link.
            MelvevikArchivePath.EnsureNoReparsePoints(root, root);
        }
        catch (MelvevikPathException ex)
        {
            // The whole tree is rejected with a single "." issue and nothing under it is read.
            return new MelvevikContentVerificationResult([
                new MelvevikFileIssue(".", MelvevikFileIssueKind.ReparsePoint, ex.Message)
            ]);
        }

        // Case-insensitive, to match the path ordering used at the end.
        var expected = new HashSet<string>(
            index.Files.Select(entry => entry.Path),
            StringComparer.OrdinalIgnoreCase);

        foreach (var entry in index.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Combines the index path with the root through MelvevikArchivePath.SafeCombine rather
            // than Path.Combine.
            var path = MelvevikArchivePath.SafeCombine(root, entry.Path);
            if (!File.Exists(path))
            {
                issues.Add(new MelvevikFileIssue(
                    entry.Path,
                    MelvevikFileIssueKind.Missing,
                    "Expected file is missing."));
                continue;
            }

            try
            {
                MelvevikArchivePath.EnsureNoReparsePoints(root, path);
            }
            catch (MelvevikPathException ex)
            {
                issues.Add(new MelvevikFileIssue(
                    entry.Path,
                    MelvevikFileIssueKind.ReparsePoint,
                    ex.Message));
                continue;
            }

            var fileInfo = new FileInfo(path);
            // The cheap size check comes first, so a file of the wrong size is never hashed.
            if (fileInfo.Length != entry.OriginalLength)
            {
                issues.Add(new MelvevikFileIssue(
                    entry.Path,
                    MelvevikFileIssueKind.SizeMismatch,
                    $"Expected {entry.OriginalLength} bytes, found {fileInfo.Length}."));
                continue;
            }

            var actualSha = await MelvevikCrypto.ComputeFileSha256HexAsync(path, cancellationToken)
                .ConfigureAwait(false);
            if (!string.Equals(actualSha, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new MelvevikFileIssue(
                    entry.Path,
                    MelvevikFileIssueKind.HashMismatch,
                    $"Expected SHA-256 {entry.Sha256}, found {actualSha}."));
            }
        }

        // This walk adds reparse-point issues to the same list as it runs, so they are included in
        // the sort below.
        foreach (var relativePath in EnumerateInstalledFilesSafely(root, issues))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!expected.Contains(relativePath))
            {
                issues.Add(new MelvevikFileIssue(
                    relativePath,
                    MelvevikFileIssueKind.Unexpected,
                    "Unexpected file exists in the installed content root."));
            }
        }

        // Sorted by path without regard to case, then by kind, so repeated runs list the issues in
        // the same order.
        return new MelvevikContentVerificationResult(issues
            .OrderBy(issue => issue.Path, StringComparer.OrdinalIgnoreCase)
            .ThenBy(issue => issue.Kind)
            .ToArray());
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and yields each regular file's normalized
    /// relative path, so it can be compared with index paths. Reparse points are reported as issues
    /// and never followed, including ones that are directories.
    /// </summary>
    private static IEnumerable<string> EnumerateInstalledFilesSafely(
        string root,
        ICollection<MelvevikFileIssue> issues)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                var relative = MelvevikArchivePath.Normalize(Path.GetRelativePath(root, entry));
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    issues.Add(new MelvevikFileIssue(
                        relative,
                        MelvevikFileIssueKind.ReparsePoint,
                        "Reparse point found in installed content."));
                    continue;
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    // Directories are queued to be visited later, not yielded. Only files can be
                    // reported as Unexpected.
                    pending.Push(entry);
                    continue;
                }

                yield return relative;
            }
        }
    }
}
