using System.Text.Json.Serialization;

namespace PmsCollector.Core.Upload;

/// <summary>How the run ended, sent with the manifest: <c>Kind</c> is one of
/// <see cref="RunEndingKinds"/>, <c>Message</c> the owner-facing text, <c>By</c> who ended it.</summary>
public sealed record RunEnding(string Kind, string Message, string By = "pc");
