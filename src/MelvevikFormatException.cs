namespace Melvevik.Desktop.Core;

/// <summary>
/// A package, index or key file does not follow the expected format.
/// </summary>
public sealed class MelvevikFormatException(string message, Exception? innerException = null)
    : MelvevikException(message, innerException);
