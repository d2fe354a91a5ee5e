namespace Melvevik.Desktop.Core;

/// <summary>
/// Content, a package or its signature failed verification, or an operation could not be
/// completed safely.
/// </summary>
public sealed class MelvevikIntegrityException(string message) : MelvevikException(message);
