/*
 * Immutable records carrying the data for redeem, profile and presign exchanges; a redeem request
 * pairs a code with collector details, and the redeem response returns run and session
 * identifiers.
 */
using System.Collections.Generic;
using System.Net.Http.Json;

namespace PmsCollector.Core.Upload;

/// <summary>
/// Only the first five values are required; the later ones default to null when left out.
/// </summary>
public sealed record CollectorInfo(
    string Version,
    string Os,
    string Resolution,
    string MargVersion,
    string MargPath,
    string? NativeResolution = null,
    double? DpiScale = null,
    bool? DisplaySwitched = null,
    bool? OfficePresent = null,
    string? RenderProfile = null,
    bool? Seeded = null,
    string? ExcelFileBlock = null,
    IReadOnlyList<string>? TrialRecipes = null);

public sealed record CompanyInfo(string? Code, string? Name, string? FinancialYear);
public sealed record RedeemRequest(string Code, CollectorInfo Collector);

public sealed record ProfileRequest(
    PmsCollector.Core.Diagnostics.SystemProfile Profile);

public sealed record ProfileAck(bool Ok);

/// <summary>
/// ExpiresAt is kept as a raw string and UploadMode may be null, so no date or mode parsing happens
/// here.
/// </summary>
public sealed record RedeemResponse(
    string RunId, string SessionToken, string ExpiresAt, string? UploadMode);

public sealed record PresignFileRequest(string Name, string ContentType, long Bytes);
