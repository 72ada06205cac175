namespace PmsCollector.Core.Print;

/// <summary>The credential an outbound print agent's requests carry.</summary>
public sealed record AgentCredential(string AgentId, string AgentSecret, string LocationId, string TenantId, string BaseUrl);
