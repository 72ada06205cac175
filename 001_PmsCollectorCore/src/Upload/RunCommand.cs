using System.Text.Json.Serialization;

namespace PmsCollector.Core.Upload;

/// <summary>포탈이 heartbeat 응답으로 내려주는 명령 한 건. 운영자가 포탈에서 "실행"을 누르면 Pending 으로 생기고
/// 다음 heartbeat 에 붙어 내려온다. Queued 가 되면 PC 가 그 주기 스케줄을 지금 돌린다.</summary>
public sealed record RunCommand(string Id, string Kind, string At, string ByUserId);

/// <summary>포탈 heartbeat 응답. ok 외에 큐에 쌓인 <c>Commands</c> 를 싣는다 (구버전 응답에는 없을 수 있다).</summary>
public sealed record HeartbeatAck(bool Ok, List<RunCommand>? Commands = null);
