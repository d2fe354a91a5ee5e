namespace Melvevik.Desktop.Core;

/// <summary>
/// Maps archive paths ('/'-separated, relative) to file system paths, refusing any that would
/// leave their root.
/// </summary>
public static class MelvevikArchivePath
{
    public static string Normalize(string relativePath) =>
        relativePath.Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>
    /// True when path is root or lies under it; "a/bc" is not within "a/b".
    /// </summary>
    public static bool IsWithin(string root, string path)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return relative == "." ||
            !(relative == ".." ||
              relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
              Path.IsPathRooted(relative));
    }

    public static string SafeCombine(string root, string archivePath)
    {
        if (string.IsNullOrEmpty(archivePath) ||
            Path.IsPathRooted(archivePath) ||
            archivePath.Split('/').Any(segment => segment is "" or "." or ".."))
        {
            throw new MelvevikPathException($"Unsafe archive path: '{archivePath}'.");
        }

        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, archivePath));
        if (!IsWithin(fullRoot, fullPath))
        {
            throw new MelvevikPathException(
                $"Archive path '{archivePath}' resolves outside its root.");
        }

        return fullPath;
    }

    /// <summary>
    /// Throws when root, a folder between root and path, or path itself is a reparse point.
    /// </summary>
    public static void EnsureNoReparsePoints(string root, string path)
    {
        var current = Path.GetFullPath(root);
        if (!IsWithin(current, path))
        {
            throw new MelvevikPathException($"'{path}' is outside '{root}'.");
        }

        var relative = Path.GetRelativePath(current, Path.GetFullPath(path));
        string[] segments = relative == "." ? [] : relative.Split(Path.DirectorySeparatorChar);
        // The empty first segment checks the root itself before each step down to path.
        foreach (var segment in segments.Prepend(""))
        {
            current = Path.Combine(current, segment);
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new MelvevikPathException($"Reparse point found at '{current}'.");
            }
        }
    }
}
