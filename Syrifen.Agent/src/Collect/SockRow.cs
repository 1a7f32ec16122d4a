/*
 * One socket record: protocol (TCP by default), local endpoint, optional remote address, numeric
 * state, owning PID and IPv6 flag.
 */
namespace Syrifen.Agent.Collect;

internal sealed class SockRow
{
    public string Protocol = "TCP";
    public string LocalAddress = string.Empty;
    public int LocalPort;
    public string? RemoteAddress;
    public int State;
    public int Pid;
    public bool V6;
}
