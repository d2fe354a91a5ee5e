using System.Text.Json;

namespace Melvevik.Desktop.Core;

internal static class MelvevikJson
{
    /// <summary>
    /// Unindented JSON, used for the package index and for active.json alike.
    /// </summary>
    public static JsonSerializerOptions Compact { get; } = new() { WriteIndented = false };
}
