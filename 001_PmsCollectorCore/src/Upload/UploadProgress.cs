namespace PmsCollector.Core.Upload;

/// <summary>Where an upload stands: the stage, the file at hand, and how many of the files are done.</summary>
public sealed record UploadProgress(string Stage, string? FileName, int Done, int Total);
