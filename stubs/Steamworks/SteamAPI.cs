// Stand-in for Steamworks.NET: the callback pump. Results of the stand-in's calls are queued
// and handed to the registered Callback<T>/CallResult<T> handlers when RunCallbacks is called.
// Steam starts a game for an accepted lobby invite with `+connect_lobby <id>` on its command line;
// the first Init queues that lobby's GameLobbyJoinRequested_t.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        private static readonly object s_gate = new object();
        private static List<Action> s_queued = new List<Action>();
        private static ulong s_lastCall;
        private static bool s_initialized;

        public static bool Init()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "+connect_lobby");
            if (!s_initialized && at >= 0 && at + 1 < args.Length && ulong.TryParse(args[at + 1], out ulong lobby))
            {
                Post(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(lobby) });
            }

            s_initialized = true;
            return true;
        }

        /// <summary>Delivers what was queued before this call; what the handlers queue waits for the next call.</summary>
        public static void RunCallbacks()
        {
            List<Action> due;
            lock (s_gate)
            {
                due = s_queued;
                s_queued = new List<Action>();
            }

            foreach (Action deliver in due)
            {
                deliver();
            }
        }

        internal static void Post<T>(T value)
        {
            Queue(() => Callback<T>.Dispatch(value));
        }

        internal static SteamAPICall_t PostCallResult<T>(T value)
        {
            SteamAPICall_t call;
            lock (s_gate)
            {
                call = new SteamAPICall_t(++s_lastCall);
            }

            Queue(() => CallResult<T>.Complete(call, value));
            return call;
        }

        private static void Queue(Action deliver)
        {
            lock (s_gate)
            {
                s_queued.Add(deliver);
            }
        }
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> s_registered = new List<Callback<T>>();
        private readonly DispatchDelegate m_Func;

        private Callback(DispatchDelegate func)
        {
            m_Func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            lock (s_registered)
            {
                s_registered.Add(callback);
            }

            return callback;
        }

        public void Dispose()
        {
            lock (s_registered)
            {
                s_registered.Remove(this);
            }
        }

        internal static void Dispatch(T value)
        {
            Callback<T>[] listeners;
            lock (s_registered)
            {
                listeners = s_registered.ToArray();
            }

            foreach (Callback<T> listener in listeners)
            {
                listener.m_Func?.Invoke(value);
            }
        }
    }

    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private static readonly Dictionary<ulong, CallResult<T>> s_waiting = new Dictionary<ulong, CallResult<T>>();
        private APIDispatchDelegate m_Func;
        private ulong m_hAPICall;

        private CallResult(APIDispatchDelegate func)
        {
            m_Func = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            return new CallResult<T>(func);
        }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
            {
                m_Func = func;
            }

            Cancel();
            lock (s_waiting)
            {
                m_hAPICall = hAPICall.m_SteamAPICall;
                s_waiting[m_hAPICall] = this;
            }
        }

        public void Cancel()
        {
            lock (s_waiting)
            {
                if (m_hAPICall != 0 && s_waiting.TryGetValue(m_hAPICall, out CallResult<T> waiting) && waiting == this)
                {
                    s_waiting.Remove(m_hAPICall);
                }

                m_hAPICall = 0;
            }
        }

        public void Dispose()
        {
            Cancel();
        }

        internal static void Complete(SteamAPICall_t call, T value)
        {
            CallResult<T> target;
            lock (s_waiting)
            {
                if (!s_waiting.Remove(call.m_SteamAPICall, out target))
                {
                    return;
                }

                target.m_hAPICall = 0;
            }

            target.m_Func?.Invoke(value, false);
        }
    }
}
