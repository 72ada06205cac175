namespace PmsCollector.Core.Upload;

/// <summary>Where one file of a presign answer is to be PUT.</summary>
public sealed record PresignUpload(string Name, string Url, string ContentType);

/// <summary>POST /collector/presign response.</summary>
public sealed record PresignResponse(List<PresignUpload> Uploads);

/// <summary>POST /collector/presign body.</summary>
public sealed record PresignRequest(List<PresignFileRequest> Files);
