/*
 * Immutable repair outcome: repaired flag, active content, prior verification, optional
 * reinstallation result.
 */
namespace Melvevik.Desktop.Core;

public sealed record MelvevikRepairResult(
    bool WasRepaired,
    ActiveContentRecord? Active,
    MelvevikContentVerificationResult VerificationBefore,
    MelvevikInstallResult? Reinstallation);
