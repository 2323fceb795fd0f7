/*
 * Data shapes for a JSON file list, read and written with System.Text.Json: a version string plus
 * entries, each with a path, byte size and MD5 text. Absent fields stay empty strings, zero or an
 * empty list.
 */
using System.Text.Json.Serialization;

namespace Raptor.Launcher.Core.Models;

public sealed class FileManifest {
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("files")]
    public List<ManifestEntry> Files { get; set; } = [];
}

public sealed class ManifestEntry {
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("md5")]
    public string Md5 { get; set; } = "";
}
