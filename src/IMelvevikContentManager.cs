/*
 * Declares the asynchronous contract for the active content: reading its record, installing a
 * package checked against a public key file, and verifying, repairing or rolling back what is
 * active. Every operation takes a cancellation token that defaults to none.
 */
namespace Melvevik.Desktop.Core;

public interface IMelvevikContentManager
{
    System.Threading.Tasks.Task<ActiveContentRecord> GetActiveAsync(System.Threading.CancellationToken cancellationToken = default);
    System.Threading.Tasks.Task<MelvevikInstallResult> InstallAsync(string packagePath, string publicKeyPath, System.Threading.CancellationToken cancellationToken = default);
    System.Threading.Tasks.Task<MelvevikInstallResult> InstallReplacingUntrustedAsync(string packagePath, string publicKeyPath, System.Threading.CancellationToken cancellationToken = default);
    System.Threading.Tasks.Task<MelvevikContentVerificationResult> VerifyActiveAsync(string publicKeyPath, System.Threading.CancellationToken cancellationToken = default);
    System.Threading.Tasks.Task<MelvevikRepairResult> RepairActiveAsync(string publicKeyPath, System.Threading.CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike install, verify and repair, rollback returns the resulting active record rather than
    /// a dedicated result type.
    /// </summary>
    System.Threading.Tasks.Task<ActiveContentRecord> RollbackAsync(string publicKeyPath, System.Threading.CancellationToken cancellationToken = default);
}
