namespace Melvevik.Desktop.Core;

/// <summary>
/// Handles a pair of files containing the private/public keys
/// </summary>
public sealed record MelvevikSigningKeyPair(
    string PrivateKeyPath,
    string PublicKeyPath,
    string KeyId);
