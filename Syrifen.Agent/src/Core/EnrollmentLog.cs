/*
 * Builds the entries of the enrolment log and the diagnostics written into them. Write stamps the
 * first of its lines with the local time, indents the rest, and appends the block to enrolment.log
 * under AgentPaths.Logs, dropping any error. TokenTag names a token by a ten-character prefix of
 * its SHA-256 hex, so the token itself never reaches the file. ProbeAsync checks the server
 * address in two steps, name resolution and then a TCP connect to the first address, each with its
 * own time limit, and returns one line. Advice turns an ApiOutcome, HTTP status and error text
 * into one sentence; the methods share no state.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Syrifen.Agent.Net;

namespace Syrifen.Agent.Core;

/// <summary>
/// <c>logs/enrolment.log</c>: one block per enrolment attempt, written for the operator who has to
/// find out why a machine never shows up in the console.
/// </summary>
public static class EnrollmentLog
{
    /// <summary>
    /// Cap handed to BoundedFile.Append with each block: 1024 * 1024 = 1,048,576 bytes.
    /// </summary>
    const long MaxBytes = 1024 * 1024;
    /// <summary>
    /// Applied separately to the DNS lookup and to the TCP connect, so one probe can take up to
    /// about ten seconds.
    /// </summary>
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The first line is stamped with the time; the rest are indented below it.</summary>
    public static void Write(params string[] lines)
    {
        // Example: Write("Enrolling", "HTTP 401") yields the local time as yyyy-MM-dd HH:mm:ss,
        // two spaces and "Enrolling", then "    HTTP 401" indented four spaces, then a blank line.
        var block = new StringBuilder();
        for (var i = 0; i < lines.Length; i++)
            block.Append(i == 0 ? $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  " : "    ").AppendLine(lines[i]);
        // The blank line separates attempts in the file; with no lines passed, the block is only
        // this blank line.
        block.AppendLine();
        // Every exception from the append is caught and dropped, so a locked file or full disk
        // never reaches the caller and that attempt simply goes unlogged.
        try { BoundedFile.Append(Path.Combine(AgentPaths.Logs, "enrolment.log"), block.ToString(), MaxBytes); } catch { }
    }

    /// <summary>Names a token in the log without revealing it: the start of its SHA-256.</summary>
    public static string TokenTag(string token)
        => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..10];

    /// <summary>One line: does the server's host resolve, and does its port accept a TCP connection.</summary>
    public static async Task<string> ProbeAsync(string? baseUrl, CancellationToken ct)
    {
        // Null, relative or unparsable addresses and file URIs end the probe before any network
        // work; the message quotes the raw input, so null shows as ''.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri.IsFile)
            return $"'{baseUrl}' is not a usable server address";

        // addresses holds the candidates to connect to; resolved is the first half of the returned
        // line and is reused in every TCP message below.
        IPAddress[] addresses;
        string resolved;
        // Uri.Host keeps the brackets of an IPv6 literal, as in "[::1]", and they must be trimmed
        // for TryParse; a literal address skips DNS entirely.
        if (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var literal))
        {
            addresses = [literal];
            resolved = $"{uri.Host} is an IP address";
        }
        else
        {
            // Linked source: the lookup stops on the caller's token or after ProbeTimeout,
            // whichever comes first.
            using var dnsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            dnsCts.CancelAfter(ProbeTimeout);
            // The when filter tells the two cancellations apart: a cancelled caller token
            // propagates the exception, and only the probe's own timeout becomes a message.
            try { addresses = await Dns.GetHostAddressesAsync(uri.Host, dnsCts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { return $"DNS: {uri.Host} did not resolve within {ProbeTimeout.TotalSeconds:0} s"; }
            catch (SocketException e)
            { return $"DNS: {uri.Host} does not resolve ({e.SocketErrorCode}): check the name and this machine's DNS servers"; }
            // An empty answer would make addresses[0] below throw, so it ends the probe here.
            if (addresses.Length == 0) return $"DNS: {uri.Host} resolves to no address";
            // At most three addresses are listed, though only the first is tried below.
            resolved = $"DNS: {uri.Host} -> {string.Join(", ", addresses.Take(3))}";
        }

        // uri.Port is the explicit port or the scheme default, e.g. 443 for an https address with
        // no port; only addresses[0] is tried.
        var target = new IPEndPoint(addresses[0], uri.Port);
        // The socket family follows the target, so an IPv6 address gets an IPv6 socket.
        using var tcp = new Socket(target.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        // A fresh linked source, so the connect gets its full timeout however long DNS took.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ProbeTimeout);
        // Times only the connect, not the lookup.
        var watch = Stopwatch.StartNew();
        try
        {
            await tcp.ConnectAsync(target, cts.Token);
            return $"{resolved}; TCP {target} accepts connections ({watch.ElapsedMilliseconds} ms)";
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only on the probe's own timeout; the caller's cancellation is rethrown by
            // the filter.
            return $"{resolved}; TCP {target}: no answer within {ProbeTimeout.TotalSeconds:0} s (a firewall drops it, or the host is down)";
        }
        catch (SocketException e)
        {
            // Common socket errors get a plain cause; any other code is shown by name.
            var why = e.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => "refuses the connection (nothing listens on that port, or a firewall rejects it)",
                SocketError.HostUnreachable or SocketError.NetworkUnreachable => "is unreachable from this machine (no route)",
                SocketError.TimedOut => "timed out (a firewall drops it, or the host is down)",
                _ => $"failed ({e.SocketErrorCode})"
            };
            // Result shape: "DNS: <host> -> <addresses>; TCP <address:port> refuses the connection
            // (...)".
            return $"{resolved}; TCP {target} {why}";
        }
    }

    /// <summary>One sentence telling the operator what to do about a failed enrolment.</summary>
    public static string Advice(ApiOutcome outcome, int status, string? error) => outcome switch
    {
        ApiOutcome.Ok or ApiOutcome.NoContent => "nothing; the server accepted the enrolment.",
        ApiOutcome.NotConfigured => "reinstall with --install --server <api url> --token <enrolment token>.",
        ApiOutcome.Unauthorized when status == 403 =>
            "the console refuses this machine: check it is not blocked or bound to another token in the console, then reinstall with a new --token.",
        ApiOutcome.Unauthorized =>
            "the token was refused: create or reopen an enrolment token in the console (Admin > Enrolment tokens) and reinstall with --token <new token>.",
        ApiOutcome.Gone => "the console no longer accepts this enrolment (token deleted or machine retired): reinstall with a new --token.",
        ApiOutcome.NotFound =>
            "the server answered 404: check that --server points at the Syrifen API (scheme, host, port and path), then reinstall with the right --server.",
        ApiOutcome.Throttled => "the server is busy or rate-limiting: nothing to do, the agent waits and tries again.",
        ApiOutcome.BadRequest =>
            $"the server rejected the request as invalid (HTTP {status}): check that this agent version is supported by the console and update it if it is older.",
        _ when status == 0 && error is not null && (error.Contains("SSL", StringComparison.OrdinalIgnoreCase) || error.Contains("certificate", StringComparison.OrdinalIgnoreCase)) =>
            "the server's TLS certificate is not trusted here: install its issuing certificate authority on this machine or use the address the certificate names.",
        _ when status == 0 =>
            "the server could not be reached: check the address given with --server, DNS, the firewall and any proxy between this machine and the server (see the network line).",
        _ when status >= 500 => $"the server failed internally (HTTP {status}): wait and let the agent retry; if it persists, check the console server's own logs.",
        _ => $"unexpected HTTP {status}: check that --server points at the Syrifen console API and not at a proxy or another site."
    };
}
