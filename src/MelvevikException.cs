namespace Melvevik.Desktop.Core;

/// <summary>
/// Base of the library's own failures, so callers can catch them apart from other exceptions.
/// </summary>
public class MelvevikException(string message, Exception? innerException = null)
    : Exception(message, innerException);
