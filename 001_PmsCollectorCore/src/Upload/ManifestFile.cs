namespace PmsCollector.Core.Upload;

/// <summary>One uploaded file as the manifest vouches for it: the service checks size and hash.</summary>
public sealed record ManifestFile(string Name, long Bytes, string Sha256);
