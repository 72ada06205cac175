using System.Text.Json.Serialization;

namespace PmsCollector.Core.Upload;

/// <summary>포탈 heartbeat 응답의 실행 경계 표식. 값: "none" | "interrupted". 장애 꼬리표가 아니라 PC↔포탈이
/// 같은 실행으로 보는지 경계를 표시하고, 그 경계 이후 행을 잇는다.</summary>
public sealed record RunEnding(string Kind, string Message, string By = "pc");
