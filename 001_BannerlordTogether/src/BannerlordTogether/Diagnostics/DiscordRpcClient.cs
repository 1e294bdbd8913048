/*
 * Publishes a Discord Rich Presence activity for the game over Discord's local IPC named pipes.
 * Connect opens one discord-ipc-N pipe per call, sends the handshake frame and then an initial
 * activity; later UpdatePresence calls resend the activity at most once a second. Every frame goes
 * through SendPacket, and a pipe error there clears the shared pipe and connection flag through
 * MarkPipeFailed, so Connect must be called again to resume. Dispose clears the activity, sends a
 * close frame and releases the pipe; after it, Connect always returns false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Diagnostics;

namespace BannerlordTogether.Diagnostics;

internal sealed class DiscordRpcClient : IDisposable
{
    private const string ApplicationName = "Bannerlord Together";
    private const string Details = "Mount & Blade II: Bannerlord";
    private const string DefaultState = "Bannerlord With Friends!";
    private const string InviteLabel = "Join our Discord";
    private const string InviteUrl = "https://invite.example/join";
    private const int MaxPipeIndex = 10;
    private const int ConnectTimeoutMilliseconds = 50;
    private const string ClientId = "YOUR_DISCORD_CLIENT_ID";

    /// <summary>
    /// Sent as the pid field of every SET_ACTIVITY payload.
    /// </summary>
    private readonly int _processId = Process.GetCurrentProcess().Id;
    private DateTime _nextActivityUpdate = DateTime.UtcNow;
    private static readonly TimeSpan MinimumActivityUpdateInterval = TimeSpan.FromSeconds(1);
    private NamedPipeClientStream? _pipe;
    /// <summary>
    /// Each Connect call tries just one pipe, so failing calls cycle the index 0, 1, ..., 9 and
    /// then back to 0.
    /// </summary>
    private int _nextPipeIndex;
    private bool _disposed;
    private bool _isConnected;

    public bool IsConnected => _isConnected;

    public bool Connect()
    {
        if (_disposed || string.IsNullOrWhiteSpace(ClientId))
        {
            return false;
        }

        if (_isConnected)
        {
            return true;
        }

        var pipeIndex = _nextPipeIndex;
        var pipe = new NamedPipeClientStream(
            ".",
            $"discord-ipc-{pipeIndex}",
            PipeDirection.InOut);
        // The index advances before the attempt, so a failed call leaves the next call pointed at
        // the following pipe; for example, index 9 gives (9 + 1) % 10 = 0.
        _nextPipeIndex = (pipeIndex + 1) % MaxPipeIndex;

        try
        {
            pipe.Connect(ConnectTimeoutMilliseconds);
            // _pipe must be set before the handshake because SendPacket reads the field, not this
            // local.
            _pipe = pipe;

            // Opcode 0 is the handshake frame, carrying protocol version 1 and the client id.
            var handshake = $"{{\"v\":1,\"client_id\":\"{ClientId}\"}}";
            if (!SendPacket(0, handshake))
            {
                throw new IOException("Discord IPC handshake write failed.");
            }

            // Set before SendPresence because SendPresence returns false while _isConnected is
            // false.
            _isConnected = true;
            if (!SendPresence())
            {
                throw new IOException("Discord IPC initial presence write failed.");
            }

            DiagnosticLog2.Info(
                $"[DISCORD-RPC] Connected pipe=discord-ipc-{pipeIndex} clientId={ClientId}");
            return true;
        }
        catch (Exception ex) when (ex is
            TimeoutException or
            IOException or
            UnauthorizedAccessException)
        {
            DiagnosticLog2.Info(
                $"[DISCORD-RPC] PipeAttemptFailed index={pipeIndex} error={ex.GetType().Name}: {ex.Message}");
            pipe.Dispose();
            // _pipe is cleared only if this attempt had stored its pipe there. A timeout in
            // pipe.Connect never assigns it, and a failed write has already nulled it through
            // MarkPipeFailed.
            if (ReferenceEquals(_pipe, pipe))
            {
                _pipe = null;
            }
            _isConnected = false;
        }

        // Returns false after one failed attempt; the next call tries the next pipe index.
        DiagnosticLog2.Info("[DISCORD-RPC] Failed to connect to any discord-ipc-* pipe.");
        return false;
    }

    public void UpdatePresence(string state = DefaultState)
    {
        if (!_isConnected || _pipe is null)
        {
            return;
        }

        // Throttle: a call at t=0 sends and sets the next allowed time to t+1s. A call at t+0.4s
        // returns without sending and is not queued, so the state it carried is lost until a later
        // call.
        var now = DateTime.UtcNow;
        if (now < _nextActivityUpdate)
        {
            return;
        }

        _nextActivityUpdate = now.Add(MinimumActivityUpdateInterval);

        // The result is ignored; a failed send has already set IsConnected to false through
        // MarkPipeFailed.
        SendPresence(state);
    }

    public bool SendPresence(string state = DefaultState)
    {
        if (!_isConnected || _pipe is null)
        {
            return false;
        }

        var payload = BuildActivityPayload(
            setActivity: true,
            details: Details,
            state: DisplayState(state));
        // Opcode 1 is the ordinary command frame.
        return SendPacket(1, payload);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            // First sends SET_ACTIVITY with a null activity to clear the shown presence before the
            // pipe is closed.
            if (_isConnected && _pipe is not null)
            {
                var clearPayload = BuildActivityPayload(setActivity: false);
                SendPacket(1, clearPayload);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info("[DISCORD-RPC] ClearPresenceFailed error=" + ex.GetType().Name + ": " + ex.Message);
        }

        try
        {
            // If clearing failed, MarkPipeFailed has already nulled _pipe, so no close frame is
            // tried.
            if (_pipe is not null)
            {
                // Opcode 2 is the close frame.
                SendPacket(2, "{}");
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Info("[DISCORD-RPC] CloseFailed error=" + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Runs even when a send threw an exception type that SendPacket does not handle, so
            // the pipe is always released and the state reset.
            _pipe?.Dispose();
            _pipe = null;
            _isConnected = false;
        }
    }

    private string BuildActivityPayload(
        bool setActivity,
        string details = ApplicationName,
        string state = Details)
    {
        // A fresh nonce for each payload, written as 32 hex digits without dashes ("N" format).
        var nonce = Guid.NewGuid().ToString("N");
        // When setActivity is false, the details and state arguments are ignored and the activity
        // is sent as null.
        return setActivity
            ? $"{{\"cmd\":\"SET_ACTIVITY\",\"args\":{{\"pid\":{_processId},\"activity\":{{\"details\":\"{Escape(details)}\",\"state\":\"{Escape(state)}\",\"buttons\":[{{\"label\":\"{Escape(InviteLabel)}\",\"url\":\"{Escape(InviteUrl)}\"}}]}}}},\"nonce\":\"{nonce}\"}}"
            : $"{{\"cmd\":\"SET_ACTIVITY\",\"args\":{{\"pid\":{_processId},\"activity\":null}},\"nonce\":\"{nonce}\"}}";
    }

    private bool SendPacket(int opcode, string payload)
    {
        var pipe = _pipe;
        if (pipe is null)
        {
            return false;
        }

        // Frame layout: a 4-byte opcode, then the 4-byte UTF-8 payload length, both in the
        // machine's byte order through BitConverter, then the payload. For example, opcode 1 with
        // a 20-byte payload gives header values 1 and 20.
        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var header = new byte[8];
        Array.Copy(BitConverter.GetBytes(opcode), 0, header, 0, 4);
        Array.Copy(BitConverter.GetBytes(payloadBytes.Length), 0, header, 4, 4);

        try
        {
            // A pipe the other end has already closed is treated as failed without trying a write.
            if (!pipe.IsConnected)
            {
                MarkPipeFailed($"SendPacketDisconnected opcode={opcode}");
                return false;
            }

            pipe.Write(header, 0, header.Length);
            pipe.Write(payloadBytes, 0, payloadBytes.Length);
            pipe.Flush();
            return true;
        }
        catch (Exception ex) when (IsPipeFailure(ex))
        {
            MarkPipeFailed($"SendPacketFailed opcode={opcode}", ex);
            return false;
        }
    }

    private void MarkPipeFailed(string operation, Exception? ex = null)
    {
        if (ex is null)
        {
            DiagnosticLog2.Info("[DISCORD-RPC] " + operation);
        }
        else
        {
            DiagnosticLog2.Info(
                "[DISCORD-RPC] " + operation +
                " error=" + ex.GetType().Name + ": " + ex.Message);
        }

        // State is cleared before disposing, so IsConnected and _pipe already read as disconnected
        // even if Dispose throws.
        _isConnected = false;
        var pipe = _pipe;
        _pipe = null;

        try
        {
            pipe?.Dispose();
        }
        catch (Exception disposeEx) when (IsPipeFailure(disposeEx))
        {
            DiagnosticLog2.Info(
                "[DISCORD-RPC] DisposeAfterFailureFailed error=" + disposeEx.GetType().Name +
                ": " + disposeEx.Message);
        }
    }

    /// <summary>
    /// Exception types treated as a broken pipe; any other type passes through SendPacket and
    /// MarkPipeFailed to the caller.
    /// </summary>
    private static bool IsPipeFailure(Exception ex)
    {
        return ex is IOException or ObjectDisposedException or InvalidOperationException or UnauthorizedAccessException;
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the backslashes added for quotes are not doubled
    /// again; for example, a"b becomes a\"b.
    /// </summary>
    private static string Escape(string value)
    {
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static string DisplayState(string? state)
    {
        // A null or blank state falls back to DefaultState.
        return string.IsNullOrWhiteSpace(state) ? DefaultState : state;
    }
}
