/*
 * MergeFacts carries a fixed set of booleans plus a side value, and MergeDecision pairs an action,
 * an alignment and a reason string. Decide first classifies alignment from the attacker and
 * defender flags, so every decision carries an alignment. It then picks the action through ordered
 * checks, and the first one that matches returns. FormatDecision renders a decision as one
 * key=value line for logging.
 */
using System;

namespace Diagnostics
{
    internal readonly struct MergeFacts
    {
        private readonly bool _hostEncounteredClient;
        private readonly bool _clientEncounteredPlayer;
        private readonly bool _isTracked;
        private readonly bool _encounteredRemote;
        private readonly bool _hasPlayerSide;
        private readonly bool _allowsMerge;
        private readonly bool _hostIsAttacker;
        private readonly bool _hostIsDefender;
        private readonly bool _clientIsAttacker;
        private readonly bool _clientIsDefender;
        private readonly bool _alwaysAligned;
        private readonly Authority.ScopeKind _side;

        public MergeFacts(
            bool hostEncounteredClient,
            bool clientEncounteredPlayer,
            bool isTracked,
            bool encounteredRemote,
            bool hasPlayerSide,
            bool allowsMerge,
            bool hostIsAttacker,
            bool hostIsDefender,
            bool clientIsAttacker,
            bool clientIsDefender,
            bool alwaysAligned,
            Authority.ScopeKind side)
        {
            _hostEncounteredClient = hostEncounteredClient;
            _clientEncounteredPlayer = clientEncounteredPlayer;
            _isTracked = isTracked;
            _encounteredRemote = encounteredRemote;
            _hasPlayerSide = hasPlayerSide;
            _allowsMerge = allowsMerge;
            _hostIsAttacker = hostIsAttacker;
            _hostIsDefender = hostIsDefender;
            _clientIsAttacker = clientIsAttacker;
            _clientIsDefender = clientIsDefender;
            _alwaysAligned = alwaysAligned;
            _side = side;
        }

        public bool HostEncounteredClient() => _hostEncounteredClient;
        public bool ClientEncounteredPlayer() => _clientEncounteredPlayer;
        public bool IsTracked() => _isTracked;
        public bool EncounteredRemote() => _encounteredRemote;
        public bool HasPlayerSide() => _hasPlayerSide;
        public bool AllowsMerge() => _allowsMerge;
        public bool HostIsAttacker() => _hostIsAttacker;
        public bool HostIsDefender() => _hostIsDefender;
        public bool ClientIsAttacker() => _clientIsAttacker;
        public bool ClientIsDefender() => _clientIsDefender;
        public bool AlwaysAligned() => _alwaysAligned;
        public Authority.ScopeKind Side() => _side;
    }

    internal readonly struct MergeDecision
    {
        private readonly ItemKind _action;
        private readonly HealthState _alignment;
        private readonly string _reason;

        public MergeDecision(ItemKind action, HealthState alignment, string reason)
        {
            _action = action;
            _alignment = alignment;
            // A null reason is stored as empty, so Reason() never returns null.
            _reason = reason ?? string.Empty;
        }

        public ItemKind Action() => _action;
        public HealthState Alignment() => _alignment;
        public string Reason() => _reason;
    }

    internal static class MergeDecider
    {
        internal static string FormatDecision(in MergeDecision decision)
        {
            return string.Format("action={0} alignment={1} reason={2}", decision.Action(), decision.Alignment(), decision.Reason());
        }

        internal static MergeDecision Decide(in MergeFacts facts)
        {
            // Alignment is computed before any early return, so even untracked decisions carry it.
            HealthState alignment = ClassifyAlignment(in facts);
            // Untracked parties get Value0 regardless of every other fact.
            if (!facts.IsTracked())
                return Decision(ItemKind.Value0, alignment, "untracked");

            // Merge gate: a remote encounter that has a player side, or an explicit AllowsMerge.
            // Inside the gate, the client check comes first, so when both encounter flags are true
            // the result is Value1.
            if ((facts.EncounteredRemote() && facts.HasPlayerSide()) || facts.AllowsMerge())
            {
                if (facts.ClientEncounteredPlayer())
                    return Decision(ItemKind.Value1, alignment, "client-encountered-player-remote-battle");

                if (facts.HostEncounteredClient())
                    return Decision(ItemKind.Value2, alignment, "host-encountered-client-battle");
            }

            // Reached when the gate fails or neither encounter flag was set. Example: tracked,
            // remote, no player side, merge not allowed and client encountered gives Value3; with
            // AllowsMerge true the same facts give Value1 instead.
            if (facts.ClientEncounteredPlayer() && facts.EncounteredRemote() && !facts.HasPlayerSide())
                return Decision(ItemKind.Value3, alignment, "client-encountered-pure-ai-remote-battle");

            return Decision(ItemKind.Value0, alignment, "no-merge-surface");
        }

        private static HealthState ClassifyAlignment(in MergeFacts facts)
        {
            // Same-side pairs are tested before opposite-side pairs, so a host flagged as both
            // attacker and defender, with a client attacker, classifies as Value1.
            if ((facts.HostIsAttacker() && facts.ClientIsAttacker())
                || (facts.HostIsDefender() && facts.ClientIsDefender()))
            {
                return HealthState.Value1;
            }

            if ((facts.HostIsAttacker() && facts.ClientIsDefender())
                || (facts.HostIsDefender() && facts.ClientIsAttacker()))
                return HealthState.Value2;

            // AlwaysAligned is consulted only when no attacker or defender pairing matched.
            if (facts.AlwaysAligned())
                return HealthState.Value3;

            return HealthState.Value0;
        }

        private static MergeDecision Decision(
            ItemKind action,
            HealthState alignment,
            string reason)
        {
            return new MergeDecision(action, alignment, reason);
        }
    }
}
