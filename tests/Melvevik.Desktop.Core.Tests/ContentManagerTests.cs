using System.Security.Cryptography;
using System.Text;
using Melvevik.Desktop.Core;

namespace Melvevik.Desktop.Core.Tests;

/// <summary>
/// Each test runs in its own temporary folder with a real key pair, a content folder holding
/// a.txt and sub/b.txt, and a manager over paths rooted there.
/// </summary>
public sealed class ContentManagerTests : IDisposable
{
    private readonly string _work = Directory.CreateTempSubdirectory("melvevik-tests-").FullName;
    private readonly MelvevikSigningKeyPair _keys;
    private readonly MelvevikContentManager _manager;

    public ContentManagerTests()
    {
        _keys = MelvevikCrypto.CreateSigningKeyPair(Combine("signing.key"), Combine("signing.pub"));
        Directory.CreateDirectory(Combine("source", "sub"));
        File.WriteAllText(Combine("source", "a.txt"), "hello");
        File.WriteAllText(Combine("source", "sub", "b.txt"), "world!");
        _manager = new MelvevikContentManager(new MelvevikAppPaths(Combine("app")));
    }

    public void Dispose() => Directory.Delete(_work, recursive: true);

    private string Combine(params string[] parts) => Path.Combine([_work, .. parts]);

    private async Task<string> BuildAsync(string version, string source = "source")
    {
        var packagePath = Combine($"{version}.pack");
        await MelvevikPackBuilder.BuildAsync(new MelvevikPackBuildOptions
        {
            SourceDirectory = Combine(source),
            OutputPath = packagePath,
            ContentVersion = version,
            PrivateKeyPath = _keys.PrivateKeyPath
        });
        return packagePath;
    }

    private async Task InstallAsync(params string[] versions)
    {
        foreach (var version in versions)
            await _manager.InstallAsync(await BuildAsync(version), _keys.PublicKeyPath);
    }

    [Fact]
    public void CreateSigningKeyPair_WritesKeysThatLoadWithOneId()
    {
        using var privateKey = MelvevikCrypto.LoadPrivateKey(_keys.PrivateKeyPath);
        using var publicKey = MelvevikCrypto.LoadPublicKey(_keys.PublicKeyPath);

        Assert.Equal(_keys.KeyId, MelvevikCrypto.GetKeyId(privateKey));
        Assert.Equal(_keys.KeyId, MelvevikCrypto.GetKeyId(publicKey));
    }

    [Fact]
    public async Task BuildAsync_IndexListsFilesWithSizesAndHashes()
    {
        var index = await MelvevikPackBuilder.BuildAsync(new MelvevikPackBuildOptions
        {
            SourceDirectory = Combine("source"),
            OutputPath = Combine("out.pack"),
            ContentVersion = "1",
            PrivateKeyPath = _keys.PrivateKeyPath
        });

        Assert.Equal(_keys.KeyId, index.KeyId);
        Assert.Equal(["a.txt", "sub/b.txt"], index.Files.Select(entry => entry.Path));
        Assert.Equal([5L, 6L], index.Files.Select(entry => entry.OriginalLength));
        Assert.Equal(
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("world!"))).ToLowerInvariant(),
            index.Files[1].Sha256);
    }

    [Fact]
    public async Task InstallAsync_PlacesFilesAndKeepsFormerBuildAsPrevious()
    {
        await InstallAsync("1", "2");

        var active = await new MelvevikContentManager(_manager.Paths).GetActiveAsync();
        Assert.Equal("2", active!.Version);
        Assert.Equal("world!", File.ReadAllText(Path.Combine(active.ContentRoot, "sub", "b.txt")));
        Assert.Equal("1", active.Previous!.Version);
        Assert.True(File.Exists(active.Previous.PackagePath));
    }

    [Fact]
    public async Task InstallReplacingUntrustedAsync_DropsPrevious()
    {
        await InstallAsync("1");

        var result = await _manager.InstallReplacingUntrustedAsync(
            await BuildAsync("2"), _keys.PublicKeyPath);

        Assert.Null(result.Previous);
        Assert.Null((await _manager.GetActiveAsync())!.Previous);
    }

    [Fact]
    public async Task GetActiveAsync_IsNullBeforeInstallAndTheRecordAfter()
    {
        Assert.Null(await _manager.GetActiveAsync());

        var result = await _manager.InstallAsync(await BuildAsync("1"), _keys.PublicKeyPath);

        Assert.Equal(result.Active, await _manager.GetActiveAsync());
    }

    [Fact]
    public async Task VerifyActiveAsync_ReportsChangedDeletedAndAddedFiles()
    {
        await InstallAsync("1");
        Assert.True((await _manager.VerifyActiveAsync(_keys.PublicKeyPath)).IsValid);

        var root = (await _manager.GetActiveAsync())!.ContentRoot;
        File.WriteAllText(Path.Combine(root, "a.txt"), "jello");
        File.Delete(Path.Combine(root, "sub", "b.txt"));
        File.WriteAllText(Path.Combine(root, "extra.txt"), "x");

        var result = await _manager.VerifyActiveAsync(_keys.PublicKeyPath);
        Assert.Equal(
            [("a.txt", MelvevikFileIssueKind.HashMismatch),
             ("extra.txt", MelvevikFileIssueKind.Unexpected),
             ("sub/b.txt", MelvevikFileIssueKind.Missing)],
            result.Issues.Select(issue => (issue.Path, issue.Kind)));
    }

    [Fact]
    public async Task RepairActiveAsync_ReinstallsDamagedBuildFromCachedPackage()
    {
        await InstallAsync("1", "2");
        var damaged = (await _manager.GetActiveAsync())!;
        File.Delete(Path.Combine(damaged.ContentRoot, "a.txt"));

        var repair = await _manager.RepairActiveAsync(_keys.PublicKeyPath);

        Assert.True(repair.WasRepaired);
        Assert.False(repair.VerificationBefore.IsValid);
        Assert.NotEqual(damaged.ContentRoot, repair.Active!.ContentRoot);
        Assert.Equal(damaged.Previous, repair.Active.Previous);
        Assert.True((await _manager.VerifyActiveAsync(_keys.PublicKeyPath)).IsValid);
    }

    [Fact]
    public async Task RollbackAsync_SwapsActiveAndPrevious()
    {
        await InstallAsync("1", "2");

        var rolledBack = await _manager.RollbackAsync(_keys.PublicKeyPath);
        Assert.Equal(("1", "2"), (rolledBack.Version, rolledBack.Previous!.Version));
        Assert.Equal("1", (await _manager.GetActiveAsync())!.Version);

        Assert.Equal("2", (await _manager.RollbackAsync(_keys.PublicKeyPath)).Version);
    }

    [Fact]
    public async Task InstallAsync_RefusesTamperedPackageAndWrongKey_ActiveStays()
    {
        await InstallAsync("1");
        var packagePath = await BuildAsync("2");
        var otherKeys = MelvevikCrypto.CreateSigningKeyPair(Combine("other.key"), Combine("other.pub"));
        await Assert.ThrowsAsync<MelvevikIntegrityException>(
            () => _manager.InstallAsync(packagePath, otherKeys.PublicKeyPath));

        var bytes = File.ReadAllBytes(packagePath);
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(packagePath, bytes);
        await Assert.ThrowsAsync<MelvevikIntegrityException>(
            () => _manager.InstallAsync(packagePath, _keys.PublicKeyPath));

        Assert.Equal("1", (await _manager.GetActiveAsync())!.Version);
    }

    [Fact]
    public void SafeCombine_RefusesPathsLeavingTheRoot()
    {
        Assert.Throws<MelvevikPathException>(() => MelvevikArchivePath.SafeCombine(_work, "../outside.txt"));
        Assert.Throws<MelvevikPathException>(() => MelvevikArchivePath.SafeCombine(_work, "/etc/passwd"));
        Assert.Throws<MelvevikPathException>(() => MelvevikArchivePath.SafeCombine(_work, "sub//b.txt"));
        Assert.False(MelvevikArchivePath.IsWithin(Combine("a", "b"), Combine("a", "bc")));
    }

    [Fact]
    public async Task RollbackAndRepair_ThrowWithoutPreviousBuildOrCachedPackage()
    {
        await InstallAsync("1");
        await Assert.ThrowsAsync<MelvevikIntegrityException>(
            () => _manager.RollbackAsync(_keys.PublicKeyPath));

        var active = (await _manager.GetActiveAsync())!;
        File.Delete(Path.Combine(active.ContentRoot, "a.txt"));
        File.Delete(active.PackagePath);
        await Assert.ThrowsAsync<MelvevikIntegrityException>(
            () => _manager.RepairActiveAsync(_keys.PublicKeyPath));
    }

    [Fact]
    public async Task BuildAsync_RefusesEmptyFolderAndEmptyVersion()
    {
        Directory.CreateDirectory(Combine("empty"));
        await Assert.ThrowsAsync<MelvevikFormatException>(() => BuildAsync("1", "empty"));
        await Assert.ThrowsAsync<ArgumentException>(() => BuildAsync(""));
    }
}
