namespace Melvevik.Desktop.Core;

/// <summary>
/// Previous is the rollback target that the install recorded, or null when there is none.
/// </summary>
public sealed record MelvevikInstallResult(
    ActiveContentRecord Active,
    MelvevikContentReference? Previous,
    string PackageSha256);
