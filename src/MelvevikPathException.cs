namespace Melvevik.Desktop.Core;

/// <summary>
/// A path would leave its root, or passes through a reparse point.
/// </summary>
public sealed class MelvevikPathException(string message) : MelvevikException(message);
