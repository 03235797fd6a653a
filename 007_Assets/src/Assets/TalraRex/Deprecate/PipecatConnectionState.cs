/*
 * Mutable snapshot of a link's connection and reconnect status, kept in public fields, with
 * reconnect counters and nullable UTC times that may be unset.
 */
using System;

/// <summary>
/// 链路状态快照。
/// </summary>
public class PipecatConnectionState
{
  public bool isConnected;
  public bool isReconnecting;
  public bool retriesExhausted;
  public bool limitReached;
  public DateTime? limitResetsAtUtc;
  /// <summary>当前断线段内的重连尝试次数。</summary>
  public int currentReconnectAttempts;
  /// <summary>客户端累计发起的重连握手总数（非成功次数）。</summary>
  public int totalReconnectAttempts;
  public int totalSuccessfulReconnects;
  public DateTime? disconnectedAtUtc;
  public DateTime? lastConnectedAtUtc;
  public DateTime? lastReconnectAttemptUtc;
  public DateTime? nextReconnectAttemptUtc;
}
