namespace Melvevik.Desktop.Core;

/// <summary>
/// Folders and files of one content installation. Everything lives under ContentDirectory, so
/// staging, versions and packages share one volume.
/// </summary>
public sealed class MelvevikAppPaths
{
    public MelvevikAppPaths(string rootDirectory)
    {
        ContentDirectory = Path.Combine(Path.GetFullPath(rootDirectory), "content");
    }

    /// <summary>
    /// Paths under the current user's local application data folder.
    /// </summary>
    public static MelvevikAppPaths ForCurrentUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Melvevik"));

    public string ContentDirectory { get; }
    public string StagingDirectory => Path.Combine(ContentDirectory, "staging");
    public string VersionsDirectory => Path.Combine(ContentDirectory, "versions");
    public string PackagesDirectory => Path.Combine(ContentDirectory, "packages");
    public string ActiveContentFile => Path.Combine(ContentDirectory, "active.json");
    public string ContentLockFile => Path.Combine(ContentDirectory, "content.lock");

    public void EnsureDirectories()
    {
        Directory.CreateDirectory(StagingDirectory);
        Directory.CreateDirectory(VersionsDirectory);
        Directory.CreateDirectory(PackagesDirectory);
    }
}
