/*
 * Positional records that carry one device report: identity and setup fields, hourly usage
 * counters, events, speed results and a per-app tally. MtrDto stands apart, with its own device
 * id, time, target and text.
 */
namespace ValroRio.Central;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record ReportDto(
    string DeviceId,
    string DeviceName,
    string CustomerCode,
    string AppVersion,
    string Os,
    string Gateways,
    bool LanSplit,
    List<UsageHourDto> Usage,
    List<EventDto> Events,
    List<SpeedDto> Speeds,
    Dictionary<string, long> AppsToday);

/// <summary>
/// Each hour holds LAN download and upload counters in their own fields, next to Down and Up.
/// </summary>
public sealed record UsageHourDto(
    DateTimeOffset Hour,
    long Down,
    long Up,
    long LanDown,
    long LanUp);

public sealed record EventDto(
    DateTimeOffset Time,
    string Target,
    string Kind,
    string Detail);

public sealed record SpeedDto(
    DateTimeOffset Time,
    string Server,
    double DownMbps,
    double UpMbps,
    double PingMs,
    double JitterMs);

public sealed record MtrDto(
    string DeviceId,
    DateTimeOffset Time,
    string Target,
    string Text);
