using System.Text.Json.Serialization;

namespace PmsCollector.Core.Upload;

/// <summary>One command the portal hands down in a heartbeat answer (<see cref="RunCommandKinds"/>).
/// It is queued when an operator acts in the portal and rides on the next heartbeat's answer.</summary>
public sealed record RunCommand(string Id, string Kind, string At, string ByUserId);

/// <summary>The portal's heartbeat answer. Besides ok it carries the queued <c>Commands</c> (an older
/// answer may lack them).</summary>
public sealed record HeartbeatAck(bool Ok, List<RunCommand>? Commands = null);
