// Stand-in for Steamworks.NET: the relay (P2P sockets). Nothing reaches a network: a listen socket
// is a local socket file under the temp dir named after the listening user's id and virtual port,
// and a connection to a user's id is a local stream to that file, so a client process reaches a
// host process on the same machine. Frames are a kind byte, a 4-byte length and the payload.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace Steamworks
{
    public static class Constants
    {
        public const int k_nSteamNetworkingSend_Unreliable = 0;
        public const int k_nSteamNetworkingSend_Reliable = 8;
    }

    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
    }

    public struct HSteamNetConnection
    {
        public uint m_HSteamNetConnection;

        public HSteamNetConnection(uint value)
        {
            m_HSteamNetConnection = value;
        }
    }

    public struct HSteamListenSocket
    {
        public uint m_HSteamListenSocket;

        public HSteamListenSocket(uint value)
        {
            m_HSteamListenSocket = value;
        }
    }

    public struct SteamNetworkingIdentity
    {
        private ulong m_steamID64;

        public void SetSteamID64(ulong steamID)
        {
            m_steamID64 = steamID;
        }

        public ulong GetSteamID64()
        {
            return m_steamID64;
        }
    }

    public struct SteamNetworkingConfigValue_t
    {
    }

    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
        public int m_eEndReason;
    }

    public struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public ESteamNetworkingConnectionState m_eState;
        public int m_nPing;
        public float m_flConnectionQualityLocal;
        public float m_flConnectionQualityRemote;
        public float m_flOutBytesPerSec;
        public float m_flInBytesPerSec;
        public int m_nSendRateBytesPerSecond;
        public int m_cbPendingUnreliable;
        public int m_cbPendingReliable;
        public int m_cbSentUnackedReliable;
        public long m_usecQueueTime;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;

        public static void Release(IntPtr pMsg)
        {
            var message = Marshal.PtrToStructure<SteamNetworkingMessage_t>(pMsg);
            Marshal.FreeHGlobal(message.m_pData);
            Marshal.FreeHGlobal(pMsg);
        }

        internal static IntPtr Allocate(byte[] data)
        {
            var message = new SteamNetworkingMessage_t { m_pData = Marshal.AllocHGlobal(data.Length), m_cbSize = data.Length };
            Marshal.Copy(data, 0, message.m_pData, data.Length);
            IntPtr pMsg = Marshal.AllocHGlobal(Marshal.SizeOf<SteamNetworkingMessage_t>());
            Marshal.StructureToPtr(message, pMsg, false);
            return pMsg;
        }
    }

    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess()
        {
        }
    }

    public static class SteamNetworkingSockets
    {
        private const byte HelloFrame = 0;
        private const byte AcceptFrame = 1;
        private const byte DataFrame = 2;
        private static readonly string s_root = Path.Combine(Path.GetTempPath(), "steamworks-standin");
        private static readonly object s_gate = new object();
        private static readonly Dictionary<uint, Connection> s_connections = new Dictionary<uint, Connection>();
        private static readonly Dictionary<uint, Listener> s_listeners = new Dictionary<uint, Listener>();
        private static uint s_lastHandle;

        private sealed class Connection
        {
            public uint Handle;
            public Socket Socket;
            public uint ListenSocket;
            public ulong RemoteSteamId;
            public ESteamNetworkingConnectionState State;
            public long LastMessageNumber;
            public readonly object WriteGate = new object();
            public readonly ConcurrentQueue<byte[]> Received = new ConcurrentQueue<byte[]>();
        }

        private sealed class Listener
        {
            public Socket Socket;
            public string Path;
        }

        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            string path = SocketPath(SteamUser.GetSteamID().m_SteamID, nLocalVirtualPort);
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                Directory.CreateDirectory(s_root);
                File.Delete(path);
                socket.Bind(new UnixDomainSocketEndPoint(path));
                socket.Listen(16);
            }
            catch (Exception ex) when (ex is SocketException or IOException or UnauthorizedAccessException)
            {
                socket.Dispose();
                return default;
            }

            uint handle;
            lock (s_gate)
            {
                handle = ++s_lastHandle;
                s_listeners[handle] = new Listener { Socket = socket, Path = path };
            }

            StartThread(() => AcceptLoop(socket, handle));
            return new HSteamListenSocket(handle);
        }

        public static bool CloseListenSocket(HSteamListenSocket hSocket)
        {
            Listener listener;
            lock (s_gate)
            {
                if (!s_listeners.Remove(hSocket.m_HSteamListenSocket, out listener))
                {
                    return false;
                }
            }

            listener.Socket.Dispose();
            File.Delete(listener.Path);
            return true;
        }

        /// <summary>Reports Connecting, then Connected once the host accepts, or ProblemDetectedLocally when nobody listens.</summary>
        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            var connection = new Connection { RemoteSteamId = identityRemote.GetSteamID64() };
            lock (s_gate)
            {
                connection.Handle = ++s_lastHandle;
                s_connections[connection.Handle] = connection;
                SetState(connection, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting);
            }

            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                socket.Connect(new UnixDomainSocketEndPoint(SocketPath(connection.RemoteSteamId, nRemoteVirtualPort)));
                connection.Socket = socket;
                Write(connection, HelloFrame, BitConverter.GetBytes(SteamUser.GetSteamID().m_SteamID));
                StartThread(() => ReadLoop(connection));
            }
            catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
            {
                socket.Dispose();
                lock (s_gate)
                {
                    SetState(connection, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally);
                }
            }

            return new HSteamNetConnection(connection.Handle);
        }

        public static EResult AcceptConnection(HSteamNetConnection hConn)
        {
            lock (s_gate)
            {
                Connection connection = Find(hConn);
                if (connection == null || connection.ListenSocket == 0
                    || connection.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
                {
                    return EResult.k_EResultFail;
                }

                try
                {
                    Write(connection, AcceptFrame, Array.Empty<byte>());
                }
                catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
                {
                    return EResult.k_EResultFail;
                }

                SetState(connection, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
                return EResult.k_EResultOK;
            }
        }

        /// <summary>A connection closed here reports nothing more here; the peer sees ClosedByPeer.</summary>
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
        {
            Connection connection;
            lock (s_gate)
            {
                if (!s_connections.Remove(hPeer.m_HSteamNetConnection, out connection))
                {
                    return false;
                }

                connection.State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_None;
            }

            connection.Socket?.Dispose();
            return true;
        }

        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
        {
            pOutMessageNumber = 0;
            Connection connection = Find(hConn);
            if (connection == null || connection.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
            {
                return EResult.k_EResultFail;
            }

            var data = new byte[cbData];
            Marshal.Copy(pData, data, 0, data.Length);
            try
            {
                Write(connection, DataFrame, data);
            }
            catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
            {
                return EResult.k_EResultFail;
            }

            pOutMessageNumber = Interlocked.Increment(ref connection.LastMessageNumber);
            return EResult.k_EResultOK;
        }

        /// <summary>Each message handed out is freed by SteamNetworkingMessage_t.Release. An unknown handle gives -1.</summary>
        public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            Connection connection = Find(hConn);
            if (connection == null)
            {
                return -1;
            }

            int count = 0;
            while (count < nMaxMessages && connection.Received.TryDequeue(out byte[] data))
            {
                ppOutMessages[count++] = SteamNetworkingMessage_t.Allocate(data);
            }

            return count;
        }

        public static bool GetConnectionInfo(HSteamNetConnection hConn, out SteamNetConnectionInfo_t pInfo)
        {
            lock (s_gate)
            {
                Connection connection = Find(hConn);
                pInfo = connection != null ? Info(connection) : default;
                return connection != null;
            }
        }

        /// <summary>Local streams send at once: nothing is pending or queued and the quality is full.</summary>
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            Connection connection = Find(hConn);
            if (connection == null)
            {
                return EResult.k_EResultFail;
            }

            pStatus = new SteamNetConnectionRealTimeStatus_t
            {
                m_eState = connection.State,
                m_flConnectionQualityLocal = 1f,
                m_flConnectionQualityRemote = 1f,
            };
            return EResult.k_EResultOK;
        }

        private static void AcceptLoop(Socket listener, uint listenHandle)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    return;
                }

                var connection = new Connection { Socket = socket, ListenSocket = listenHandle };
                StartThread(() => ReadLoop(connection));
            }
        }

        /// <summary>On the host the first frame names the remote user, and only then is the connection reported.</summary>
        private static void ReadLoop(Connection connection)
        {
            try
            {
                using var stream = new NetworkStream(connection.Socket, false);
                using var reader = new BinaryReader(stream);
                while (true)
                {
                    byte kind = reader.ReadByte();
                    byte[] payload = reader.ReadBytes(reader.ReadInt32());
                    lock (s_gate)
                    {
                        if (kind == HelloFrame && connection.Handle == 0)
                        {
                            connection.RemoteSteamId = BitConverter.ToUInt64(payload, 0);
                            connection.Handle = ++s_lastHandle;
                            s_connections[connection.Handle] = connection;
                            SetState(connection, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting);
                        }
                        else if (connection.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_None)
                        {
                            return;
                        }
                        else if (kind == AcceptFrame)
                        {
                            SetState(connection, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
                        }
                        else
                        {
                            connection.Received.Enqueue(payload);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
            }

            lock (s_gate)
            {
                if (connection.Handle != 0 && connection.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_None)
                {
                    SetState(connection, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer);
                }
            }

            connection.Socket.Dispose();
        }

        private static void Write(Connection connection, byte kind, byte[] payload)
        {
            var frame = new byte[5 + payload.Length];
            frame[0] = kind;
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 1);
            payload.CopyTo(frame, 5);
            lock (connection.WriteGate)
            {
                connection.Socket.Send(frame);
            }
        }

        /// <summary>Called under s_gate; the status callback goes out on the next RunCallbacks.</summary>
        private static void SetState(Connection connection, ESteamNetworkingConnectionState state)
        {
            connection.State = state;
            SteamAPI.Post(new SteamNetConnectionStatusChangedCallback_t
            {
                m_hConn = new HSteamNetConnection(connection.Handle),
                m_info = Info(connection),
            });
        }

        private static SteamNetConnectionInfo_t Info(Connection connection)
        {
            var identity = new SteamNetworkingIdentity();
            identity.SetSteamID64(connection.RemoteSteamId);
            return new SteamNetConnectionInfo_t
            {
                m_identityRemote = identity,
                m_hListenSocket = new HSteamListenSocket(connection.ListenSocket),
                m_eState = connection.State,
            };
        }

        private static Connection Find(HSteamNetConnection hConn)
        {
            lock (s_gate)
            {
                return s_connections.TryGetValue(hConn.m_HSteamNetConnection, out Connection connection) ? connection : null;
            }
        }

        private static string SocketPath(ulong steamId, int virtualPort)
        {
            return Path.Combine(s_root, "relay-" + steamId + "-" + virtualPort + ".sock");
        }

        private static void StartThread(ThreadStart run)
        {
            new Thread(run) { IsBackground = true, Name = "Steam stand-in relay" }.Start();
        }
    }
}
