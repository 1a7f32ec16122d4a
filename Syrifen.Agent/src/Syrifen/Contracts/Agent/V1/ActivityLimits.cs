/*
 * Holds fixed limits and short string codes for port events, sign-in event kinds and sign-in
 * channels, all as public constants.
 */
namespace Syrifen.Contracts.Agent.V1;

public static class ActivityLimits
{
    public const int KeepDays = 7;
    public const int IntervalSeconds = 60;
    public const int MaxPortEvents = 500;
    public const int MaxUsage = 1000;
    public const int MaxSignIns = 1000;
    public const int TopClients = 5;
    public const int NetworkDedupeMinutes = 15;

    /// <summary>
    /// Being const, these codes are copied into every assembly that uses them, so a changed value
    /// takes effect there only after rebuilding.
    /// </summary>
    public const string PortOpened = "opened";
    public const string PortClosed = "closed";
    public const string PortOwnerChanged = "owner";
    public const string PortSeen = "seen";

    public const string SignIn = "signin";
    public const string SignOut = "signout";
    public const string Disconnect = "disconnect";
    public const string Reconnect = "reconnect";
    public const string Failed = "failed";

    /// <summary>
    /// Codes for the channel a sign-in came through.
    /// </summary>
    public const string ViaConsole = "console";
    public const string ViaRdp = "rdp";
    public const string ViaNetwork = "network";
    public const string ViaUnlock = "unlock";
    public const string ViaOther = "other";
}
