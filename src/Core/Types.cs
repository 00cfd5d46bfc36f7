/*
 * Shared index constants and enums used across the app's core and controls.
 */
namespace ValroRio.Core;

/// <summary>
/// Receive and transmit slots for three traffic classes; Count sizes arrays indexed by these slots.
/// </summary>
public static class AppSlot
{
    public const int LanRx = 0;
    public const int LanTx = 1;
    public const int PrivRx = 2;
    public const int PrivTx = 3;
    public const int InetRx = 4;
    public const int InetTx = 5;
    public const int Count = 6;
}

public enum Level { Ok, Info, Warn, Bad }

public enum NetClass { Ignore, Lan, Private, Internet }

public enum ProbeStatus { Reply, TtlExpired, Unreachable, Timeout, Error }

public enum SpeedPhase { Ping, Download, Upload }
