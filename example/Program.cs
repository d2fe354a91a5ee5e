// Builds the given folder into two signed packs and runs them through every job of the content
// manager, printing the active build after each step.
using Melvevik.Desktop.Core;

if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <content-folder>");
    return 1;
}

var work = Directory.CreateTempSubdirectory("melvevik-example-").FullName;
var keys = MelvevikCrypto.CreateSigningKeyPair(
    Path.Combine(work, "signing.key"),
    Path.Combine(work, "signing.pub"));
Console.WriteLine($"work folder {work}, key id {keys.KeyId}");

var manager = new MelvevikContentManager(new MelvevikAppPaths(Path.Combine(work, "app")));
foreach (var version in new[] { "1", "2" })
{
    var packagePath = Path.Combine(work, $"content-{version}.pack");
    var index = await MelvevikPackBuilder.BuildAsync(new MelvevikPackBuildOptions
    {
        SourceDirectory = args[0],
        OutputPath = packagePath,
        ContentVersion = version,
        PrivateKeyPath = keys.PrivateKeyPath
    });
    Console.WriteLine($"built pack {version}: {index.Files.Count} files");
    await manager.InstallAsync(packagePath, keys.PublicKeyPath);
    Show($"install {version}", await manager.GetActiveAsync());
}

Report("verify", await manager.VerifyActiveAsync(keys.PublicKeyPath));
var active = (await manager.GetActiveAsync())!;
var damaged = Directory.EnumerateFiles(active.ContentRoot, "*", SearchOption.AllDirectories).First();
File.Delete(damaged);
Console.WriteLine($"deleted {damaged}");
Report("verify", await manager.VerifyActiveAsync(keys.PublicKeyPath));

var repair = await manager.RepairActiveAsync(keys.PublicKeyPath);
Show($"repair (repaired: {repair.WasRepaired})", repair.Active);
Report("verify", await manager.VerifyActiveAsync(keys.PublicKeyPath));
Show("rollback", await manager.RollbackAsync(keys.PublicKeyPath));
return 0;

static void Show(string step, ActiveContentRecord? record) => Console.WriteLine(
    $"{step}: active {record?.Version} at {record?.ContentRoot}, previous {record?.Previous?.Version ?? "none"}");

static void Report(string step, MelvevikContentVerificationResult result)
{
    Console.WriteLine($"{step}: {(result.IsValid ? "valid" : $"{result.Issues.Count} issue(s)")}");
    foreach (var issue in result.Issues)
        Console.WriteLine($"  {issue.Kind} {issue.Path}: {issue.Message}");
}
