/*
 * Relays melee and missile hits between the host simulation and remote players during a native
 * single-player battle, with small vector, angle and sequence helpers. OnAgentHit is the entry
 * point on the host. Hits on the client-controlled proxy or a spectator-controlled agent are sent
 * to their owner as blow packets, and the local damage is then undone. Hits on other agents are
 * broadcast as health updates. HandleClientPlayerBlowPresentation and HandleClientPlayerBlow take
 * the reverse path: they check the battle id, sequence, player ids and agent indices before
 * replaying a client hit on the host's main agent. Shared fields carry the last applied sequence
 * numbers, a suppression timestamp and depth counters, and these make each hit act only once.
 */
using System;
using Diagnostics;
using BannerlordTogether;
using BannerlordTogether.Network;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using Spectating;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
        /// <summary>
        /// Clears every bit in the fixed mask and keeps all other bits, so passing in flags that
        /// already lack those bits returns them unchanged.
        /// </summary>
        private static Agent.EventControlFlag ClearGaitEventFlags(Agent.EventControlFlag flags)
        {
            return flags & ~(Agent.EventControlFlag)0x71800u;
        }

        /// <summary>
        /// Adds the controller only when the agent has none yet, so repeated calls still leave a
        /// single puppet controller on the agent.
        /// </summary>
        private static void EnsureMountedPuppetController(Agent agent)
        {
            if (agent.GetController<SpNativeMountedPuppetController>() == null)
                agent.AddController(typeof(SpNativeMountedPuppetController));
        }

        /// <summary>
        /// Distance on the ground plane, ignoring z; for example (0,0,5) and (3,4,0) are 5 apart.
        /// </summary>
        private static float PlanarDistance(Vec3 a, Vec3 b)
        {
            return (float)Math.Sqrt(PlanarDistanceSquared(a, b));
        }

        /// <summary>
        /// Squared planar distance with no square root; use it to compare against a squared
        /// threshold.
        /// </summary>
        private static float PlanarDistanceSquared(Vec3 a, Vec3 b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            return (dx * dx) + (dy * dy);
        }

        /// <summary>
        /// Interpolates each component on its own, with no clamp on amount: 0.5 gives the midpoint,
        /// and 2 overshoots past the target by the full gap.
        /// </summary>
        private static Vec3 Lerp(Vec3 from, Vec3 to, float amount)
        {
            return new Vec3(
                from.x + ((to.x - from.x) * amount),
                from.y + ((to.y - from.y) * amount),
                from.z + ((to.z - from.z) * amount));
        }

        /// <summary>
        /// Moves along the shorter arc because the gap is wrapped first. From 3 to -3 the raw gap
        /// is -6, which wraps to about 0.283, so half way gives about 3.14. The result itself is
        /// not wrapped back into range.
        /// </summary>
        private static float LerpAngleRadians(float from, float to, float amount)
        {
            return from + (NormalizeAngleRadians(to - from) * amount);
        }

        /// <summary>
        /// Length of the horizontal velocity; a velocity of (3,4) gives 5.
        /// </summary>
        private static float PlanarSpeed(Vec2 velocity)
        {
            return (float)Math.Sqrt((velocity.x * velocity.x) + (velocity.y * velocity.y));
        }

        /// <summary>
        /// Squared length with no square root, for cheap comparisons against a squared limit.
        /// </summary>
        private static float Vec2LengthSquared(Vec2 value)
        {
            return (value.x * value.x) + (value.y * value.y);
        }

        /// <summary>
        /// Wraps by whole turns into the range -π to π, one turn per loop pass. For example 7
        /// becomes about 0.717, and -4 becomes about 2.283. A very large input needs many passes.
        /// </summary>
        private static float NormalizeAngleRadians(float angle)
        {
            while (angle > Math.PI)
                angle -= (float)(Math.PI * 2.0);
            while (angle < -Math.PI)
                angle += (float)(Math.PI * 2.0);
            return angle;
        }

        /// <summary>
        /// Wrap-aware check that incoming is behind lastApplied. Incoming 5 after 10 gives
        /// (ushort)(-5) = 65531, which is over 32768, so it is stale. Incoming 3 after 65530 gives
        /// 9, so it counts as newer across the wrap. An equal value gives 0 and is not stale.
        /// </summary>
        private static bool IsSequenceStale(ushort incoming, ushort lastApplied)
        {
            return unchecked((ushort)(incoming - lastApplied)) > 32768;
        }

        /// <summary>
        /// Sends a host-main hit on the client proxy to the client. A presentation packet always
        /// goes out. A damage packet follows only in a friendly PvP duel between enemies. Returns
        /// true once the presentation is sent, and false when any guard fails or sending throws.
        /// </summary>
        private bool TrySendHostPlayerBlowToClient(Agent victim, Agent affectorAgent, in Blow blow, in AttackCollisionData attackCollisionData, float proxyHealthAfterHit)
        {
            if (CoopSession.Server == null)
                return false;
            if (victim == null || affectorAgent == null)
                return false;
            if (victim != _clientControlledAgent)
                return false;

            // A hit delivered by a mount is credited to its rider, so a host riding into the proxy
            // still counts as the host's attack.
            Agent hostTruthAttacker = affectorAgent.IsMount && affectorAgent.RiderAgent != null
                ? affectorAgent.RiderAgent
                : affectorAgent;
            // Only the host's own main agent qualifies; hits from other agents go through
            // TrySendHostControlledAgentBlowToOwner.
            if (Mission.Current?.MainAgent != hostTruthAttacker)
                return false;
            if (blow.InflictedDamage <= 0)
                return false;

            // If IsEnemyOf throws, the pair is treated as not enemies, so only the presentation
            // packet is sent and no damage packet follows.
            bool enemies;
            try
            {
                enemies = victim.IsEnemyOf(hostTruthAttacker);
            }
            catch
            {
                enemies = false;
            }

            try
            {
                // Pre-increment, so the first send uses 1, and 65535 wraps to 0. The presentation
                // and damage packets for one hit share this number.
                ushort sequence = ++_hostPlayerBlowSequence;
                // Player ids follow GetControlledBlowAttackerPlayerId: 0 is the host main and 1 is
                // the client proxy. Negative agent indices are clamped to 0 before the ushort
                // cast.
                BattlePlayerBlowPresentationPacket presentationPacket = BattleBlowReplayer.BuildPresentationPacket(
                    0,
                    1,
                    unchecked((ushort)Math.Max(0, hostTruthAttacker.Index)),
                    unchecked((ushort)Math.Max(0, victim.Index)),
                    hostTruthAttacker,
                    victim,
                    sequence,
                    in blow,
                    in attackCollisionData);
                byte[] presentationPayload = PacketSerializer.SerializeSpNativeBattlePlayerBlowPresentation(presentationPacket);
                // The presentation goes out with BroadcastRaw, while the damage packet below uses
                // BroadcastRawReliable.
                CoopSession.Server.BroadcastRaw(presentationPayload);
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PLAYER-REACTION] sent host->client seq={presentationPacket.SequenceNumber} " +
                    $"attackerIdx={presentationPacket.AttackerAgentIndex} victimIdx={presentationPacket.VictimAgentIndex} " +
                    $"sourceDamage={presentationPacket.SourceDamage} pvp={CoopSession.InFriendlyPvpDuel} enemies={enemies}");

                // Outside a PvP duel, or between non-enemies, the presentation alone counts as
                // handled. OnAgentHit then skips the controlled-blow path for this hit.
                if (!CoopSession.InFriendlyPvpDuel || !enemies)
                    return true;

                // The hit is marked fatal when the proxy's health after the local hit is below 1.
                BattlePlayerBlowPacket packet = BuildPlayerBlowPacket(
                    0,
                    1,
                    hostTruthAttacker,
                    victim,
                    sequence,
                    in blow,
                    in attackCollisionData,
                    proxyHealthAfterHit < 1f);
                byte[] payload = PacketSerializer.SerializeSpNativeBattlePlayerBlow(packet);
                CoopSession.Server.BroadcastRawReliable(payload);
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PVP-BLOW] sent host->client seq={packet.SequenceNumber} " +
                    $"battleId={(packet.BattleId ?? "(none)")} attackerIdx={packet.AttackerAgentIndex} " +
                    $"victimIdx={packet.VictimAgentIndex} damage={packet.InflictedDamage} " +
                    $"type={(DamageTypes)packet.DamageType} fatal={packet.LocalFatal} " +
                    $"rawAffectorIdx={affectorAgent.Index}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PVP-BLOW] send failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends a hit on a remote-owned agent as a controlled-agent blow packet. victimPlayerId is
        /// 1 for the client proxy and 2 for a spectator-controlled agent. Returns true when the
        /// payload was broadcast.
        /// </summary>
        private bool TrySendHostControlledAgentBlowToOwner(
            Agent victim,
            Agent affectorAgent,
            in Blow blow,
            in AttackCollisionData attackCollisionData,
            float proxyHealthAfterHit,
            byte victimPlayerId,
            int? targetPeerId = null)
        {
            if (CoopSession.Server == null)
                return false;
            if (victim == null || affectorAgent == null)
                return false;
            if (blow.InflictedDamage <= 0)
                return false;

            Agent hostTruthAttacker = affectorAgent.IsMount && affectorAgent.RiderAgent != null
                ? affectorAgent.RiderAgent
                : affectorAgent;
            // Self-inflicted hits are not relayed, including a mount's rider hitting the mount's
            // own rider slot.
            if (hostTruthAttacker == null || hostTruthAttacker == victim)
                return false;
            // For the client victim (id 1), hits from the host main or the client proxy itself are
            // rejected. Host-main hits on the client go through TrySendHostPlayerBlowToClient.
            // Spectator victims (id 2) accept those attackers.
            if (victimPlayerId != 2 && (hostTruthAttacker == Mission.Current?.MainAgent || hostTruthAttacker == _clientControlledAgent))
                return false;

            ushort attackerHostIndex = unchecked((ushort)Math.Max(0, hostTruthAttacker.Index));
            int spectatorPeerId;
            SpectatorControlState spectatorState;
            // An attacker driven by a spectator may only land relayed hits in a PvP duel against
            // an opposing player-owned victim; otherwise the hit is dropped.
            if (TryGetSpectatorStateForHostIndex(attackerHostIndex, out spectatorPeerId, out spectatorState)
                && !ShouldAllowFriendlyPvpSpectatorControlBlowAgainstControlledVictim(victim, hostTruthAttacker, victimPlayerId))
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE CONTROLLED-BLOW] rejected spectator attacker " +
                    $"attackerIdx={attackerHostIndex} victimIdx={victim.Index} " +
                    $"victimPlayer={victimPlayerId} pvp={CoopSession.InFriendlyPvpDuel} attackerSide={hostTruthAttacker.Team?.Side.ToString() ?? "null"} victimSide={victim.Team?.Side.ToString() ?? "null"}");
                return false;
            }

            // Yields 1, 0, 2 or 255 for the packet's attacker field; see
            // GetControlledBlowAttackerPlayerId.
            byte attackerPlayerId = GetControlledBlowAttackerPlayerId(hostTruthAttacker, attackerHostIndex);
            try
            {
                // This counter is separate from _hostPlayerBlowSequence, so the two packet kinds
                // number independently.
                ushort sequence = ++_hostControlledAgentBlowSequence;
                BattleControlledAgentBlowPacket packet = ToControlledAgentBlowPacket(
                    BuildPlayerBlowPacket(
                        attackerPlayerId,
                        victimPlayerId,
                        hostTruthAttacker,
                        victim,
                        sequence,
                        in blow,
                        in attackCollisionData,
                        proxyHealthAfterHit < 1f),
                    victimPlayerId);
                byte[] payload = PacketSerializer.SerializeSpNativeBattleControlledAgentBlow(packet);
                bool sent;
                // Both branches broadcast reliably; targetPeerId only changes what the log line
                // reports.
                if (targetPeerId.HasValue)
                {
                    CoopSession.Server.BroadcastRawReliable(payload);
                    sent = true;
                }
                else
                {
                    CoopSession.Server.BroadcastRawReliable(payload);
                    sent = true;
                }
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE CONTROLLED-BLOW] sent seq={packet.SequenceNumber} " +
                    $"targetPeer={(targetPeerId.HasValue ? targetPeerId.Value.ToString() + "+observers" : "broadcast")} " +
                    $"attackerPlayer={packet.AttackerPlayerId} victimPlayer={packet.VictimPlayerId} " +
                    $"attackerIdx={packet.AttackerAgentIndex} victimIdx={packet.VictimAgentIndex} damage={packet.InflictedDamage} " +
                    $"type={(DamageTypes)packet.DamageType} fatal={packet.LocalFatal} sent={sent} rawAffectorIdx={affectorAgent.Index}");
                return sent;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE CONTROLLED-BLOW] send failed victimPlayer={victimPlayerId} victimIdx={victim.Index}: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Maps an attacker to a player id. The client proxy is 1 and the host main is 0. Any agent
        /// currently tracked as spectator-controlled is 2, and every other agent is 255. The checks
        /// run in that order, so an agent matching two roles gets the first one.
        /// </summary>
        private byte GetControlledBlowAttackerPlayerId(Agent attacker, ushort attackerHostIndex)
        {
            if (attacker == _clientControlledAgent)
            {
                return 1;
            }

            Agent hostMainAgent = Mission.Current?.MainAgent;
            if (attacker == hostMainAgent)
            {
                return 0;
            }

            int ignoredPeerId;
            SpectatorControlState ignoredState;
            if (TryGetSpectatorStateForHostIndex(attackerHostIndex, out ignoredPeerId, out ignoredState))
            {
                return 2;
            }

            return 255;
        }

        /// <summary>
        /// Copies every field of the player blow packet one to one, except VictimPlayerId, which is
        /// taken from the argument.
        /// </summary>
        private static BattleControlledAgentBlowPacket ToControlledAgentBlowPacket(BattlePlayerBlowPacket packet, byte victimPlayerId)
        {
            return new BattleControlledAgentBlowPacket
            {
                BattleId = packet.BattleId,
                SequenceNumber = packet.SequenceNumber,
                AttackerPlayerId = packet.AttackerPlayerId,
                VictimPlayerId = victimPlayerId,
                AttackerAgentIndex = packet.AttackerAgentIndex,
                VictimAgentIndex = packet.VictimAgentIndex,
                GlobalX = packet.GlobalX,
                GlobalY = packet.GlobalY,
                GlobalZ = packet.GlobalZ,
                DirectionX = packet.DirectionX,
                DirectionY = packet.DirectionY,
                DirectionZ = packet.DirectionZ,
                SwingX = packet.SwingX,
                SwingY = packet.SwingY,
                SwingZ = packet.SwingZ,
                BaseMagnitude = packet.BaseMagnitude,
                DefenderStunPeriod = packet.DefenderStunPeriod,
                BlowFlags = packet.BlowFlags,
                BoneIndex = packet.BoneIndex,
                VictimBodyPart = packet.VictimBodyPart,
                StrikeType = packet.StrikeType,
                AttackType = packet.AttackType,
                DamageType = packet.DamageType,
                InflictedDamage = packet.InflictedDamage,
                LocalFatal = packet.LocalFatal,
            };
        }

        /// <summary>
        /// Permits a spectator-driven attack only in a friendly PvP duel, only against the client
        /// (1) or a spectator (2), and only when AreEnemiesOrFriendlyPvpOppositeSides holds for the
        /// pair.
        /// </summary>
        private static bool ShouldAllowFriendlyPvpSpectatorControlBlowAgainstControlledVictim(Agent victim, Agent attacker, byte victimPlayerId)
        {
            if (!CoopSession.InFriendlyPvpDuel)
                return false;
            if (victimPlayerId != 1
                && victimPlayerId != 2)
                return false;

            return AreEnemiesOrFriendlyPvpOppositeSides(victim, attacker);
        }

        /// <summary>
        /// In a PvP duel, undoes damage the client proxy deals to the host main in the host's own
        /// simulation, because the client's blow packet is applied as the real hit. Returns true
        /// when the damage was undone, so OnAgentHit stops.
        /// </summary>
        private bool TrySuppressFriendlyPvpClientProxyHitOnHostMain(Agent affectedAgent, Agent affectorAgent, in Blow blow)
        {
            if (!CoopSession.InFriendlyPvpDuel)
                return false;
            // While an authoritative client blow is being applied, the depth is above zero. The
            // resulting hit must not be undone here.
            if (_authoritativePlayerBlowApplyDepth > 0)
                return false;
            if (affectedAgent == null || affectorAgent == null)
                return false;
            if (affectedAgent != Mission.Current?.MainAgent)
                return false;

            Agent attacker = affectorAgent.IsMount && affectorAgent.RiderAgent != null
                ? affectorAgent.RiderAgent
                : affectorAgent;
            if (attacker != _clientControlledAgent)
                return false;
            if (blow.InflictedDamage <= 0)
                return false;

            try
            {
                float beforeHealth = affectedAgent.Health;
                // Health already includes the hit here, so the damage is added back and clamped to
                // between 1 and HealthLimit. Health 40 after 25 damage with limit 100 becomes 65.
                float restored = Math.Max(1f, Math.Min(affectedAgent.HealthLimit, beforeHealth + blow.InflictedDamage));
                affectedAgent.Health = restored;
                // Starts the 0.35 s window that RecentlySuppressedClientProxyHitOnHostMain reads.
                // The window stops a client packet for the same hit from replaying a reaction the
                // local simulation already played.
                _lastSuppressedClientProxyHitOnHostMainTime = Mission.Current?.CurrentTime ?? -1000f;

                DiagnosticLog2.WriteLine(
                    "[HOST SPNATIVE PVP-BLOW] suppressed local proxy damage to host main; waiting for client blow packet " +
                    $"hostIdx={affectedAgent.Index} clientProxyIdx={attacker.Index} rawAffectorIdx={affectorAgent.Index} " +
                    $"damage={blow.InflictedDamage} healthAfterLocal={beforeHealth:F1}/{affectedAgent.HealthLimit:F1} " +
                    $"restoreHealth={restored:F1}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PVP-BLOW] suppress proxy damage failed: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Replays the client's hit reaction on the host main, without changing health. Any packet
        /// is dropped when it has the wrong battle or an old sequence, is not client-on-host, lacks
        /// an active agent, or has indices that differ from the live ones.
        /// </summary>
        public void HandleClientPlayerBlowPresentation(BattlePlayerBlowPresentationPacket packet)
        {
            if (!CoopSession.IsHost)
                return;
            if (!CoopSession.InSpNativeBattle)
                return;

            string activeBattleId = CoopSession.SpNativeBattleId ?? "";
            // An empty id on either side is always a mismatch, so packets are dropped when no
            // battle id is set.
            if (string.IsNullOrEmpty(packet.BattleId) || string.IsNullOrEmpty(activeBattleId) || !string.Equals(packet.BattleId, activeBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PLAYER-REACTION] drop stale battleId={packet.BattleId} " +
                    $"current={activeBattleId} seq={packet.SequenceNumber}");
                return;
            }

            if (IsClientPlayerBlowPresentationAlreadySeen(packet.SequenceNumber))
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PLAYER-REACTION] drop stale/duplicate client seq={packet.SequenceNumber} " +
                      $"last={_lastAppliedClientPlayerBlowPresentationSequence}");
                return;
            }

            // Only client (1) attacking host (0) is replayed here.
            if (packet.AttackerPlayerId != 1
                || packet.VictimPlayerId != 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PLAYER-REACTION] drop wrong players seq={packet.SequenceNumber} " +
                    $"attacker={packet.AttackerPlayerId} victim={packet.VictimPlayerId}");
                return;
            }

            Agent clientProxy = _clientControlledAgent;
            Agent hostMain = Mission.Current?.MainAgent;
            if (clientProxy == null || hostMain == null || !clientProxy.IsActive() || !hostMain.IsActive())
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PLAYER-REACTION] drop missing players seq={packet.SequenceNumber} " +
                    $"affector={(clientProxy != null ? clientProxy.Index.ToString() : "none")} victim={(hostMain != null ? hostMain.Index.ToString() : "none")}");
                return;
            }

            // The indices are compared with the same clamp-and-cast used when sending, so an index
            // of -1 compares as 0.
            if (packet.AttackerAgentIndex != unchecked((ushort)Math.Max(0, clientProxy.Index))
                || packet.VictimAgentIndex != unchecked((ushort)Math.Max(0, hostMain.Index)))
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PLAYER-REACTION] drop index mismatch seq={packet.SequenceNumber} " +
                    $"packetAttacker={packet.AttackerAgentIndex} clientProxy={clientProxy.Index} " +
                    $"packetVictim={packet.VictimAgentIndex} hostMain={hostMain.Index}");
                return;
            }

            // If the host's simulation already suppressed this hit moments ago, only the sequence
            // is recorded. This keeps the reaction from playing twice and still blocks a late
            // duplicate.
            if (RecentlySuppressedClientProxyHitOnHostMain())
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PLAYER-REACTION] skip seq={packet.SequenceNumber} reason=local-sim-already-reacted");
                _clientPlayerBlowPresentationSequenceSeen = true;
                _lastAppliedClientPlayerBlowPresentationSequence = packet.SequenceNumber;
                return;
            }

            // The sequence is stored before the replay, so a replay that fails still consumes it
            // and is not retried.
            _clientPlayerBlowPresentationSequenceSeen = true;
            _lastAppliedClientPlayerBlowPresentationSequence = packet.SequenceNumber;
            string presentationFailureReason;
            if (!BattleBlowReplayer.TryReplayBlow("HOST", hostMain, clientProxy, packet, out presentationFailureReason))
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PLAYER-REACTION] apply failed seq={packet.SequenceNumber} " +
                    $"reason={presentationFailureReason}");
            }
        }

        /// <summary>
        /// True when the last suppression happened between 0 and 0.35 s ago. For example, a
        /// suppression at 12.0 and a check at 12.2 gives 0.2, which counts as recent. A suppression
        /// time later than now gives a negative gap and does not count.
        /// </summary>
        private bool RecentlySuppressedClientProxyHitOnHostMain()
        {
            float now = Mission.Current?.CurrentTime ?? -1000f;
            return now - _lastSuppressedClientProxyHitOnHostMainTime >= 0f
                   && now - _lastSuppressedClientProxyHitOnHostMainTime <= 0.35f;
        }

        /// <summary>
        /// False until any presentation sequence has been recorded. After that it matches both an
        /// exact repeat and anything IsSequenceStale puts behind the last value.
        /// </summary>
        private bool IsClientPlayerBlowPresentationAlreadySeen(ushort sequenceNumber)
        {
            return _clientPlayerBlowPresentationSequenceSeen
                   && (sequenceNumber == _lastAppliedClientPlayerBlowPresentationSequence
                       || IsSequenceStale(sequenceNumber, _lastAppliedClientPlayerBlowPresentationSequence));
        }

        /// <summary>
        /// Plays the hit reaction from a damage packet when no presentation with the same number
        /// was applied. Presentation and damage packets share one record of the last sequence, so
        /// when both carry the same number, whichever arrives first plays the reaction.
        /// </summary>
        private void TryApplyClientPlayerBlowReactionFromDamagePacket(Agent victim, Agent affector, BattlePlayerBlowPacket packet)
        {
            if (IsClientPlayerBlowPresentationAlreadySeen(packet.SequenceNumber))
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PLAYER-REACTION] skip from-damage seq={packet.SequenceNumber} " +
                    $"reason=presentation-already-applied");
                return;
            }

            if (RecentlySuppressedClientProxyHitOnHostMain())
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PLAYER-REACTION] skip from-damage seq={packet.SequenceNumber} " +
                    $"reason=local-sim-already-reacted");
                _clientPlayerBlowPresentationSequenceSeen = true;
                _lastAppliedClientPlayerBlowPresentationSequence = packet.SequenceNumber;
                return;
            }

            // Converts the damage packet into presentation form so that TryReplayBlow can use it.
            BattlePlayerBlowPresentationPacket presentationPacket = BattleBlowReplayer.ToPresentationPacket(packet);
            _clientPlayerBlowPresentationSequenceSeen = true;
            _lastAppliedClientPlayerBlowPresentationSequence = packet.SequenceNumber;
            string presentationFailureReason;
            if (!BattleBlowReplayer.TryReplayBlow("HOST", victim, affector, presentationPacket, out presentationFailureReason))
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PLAYER-REACTION] apply from-damage failed seq={packet.SequenceNumber} " +
                    $"reason={presentationFailureReason}");
            }
        }

        /// <summary>
        /// Applies a client-on-host damage packet in a friendly PvP duel. It uses the same battle,
        /// player and index checks as the presentation handler, then adds a check that the two are
        /// enemies.
        /// </summary>
        public void HandleClientPlayerBlow(BattlePlayerBlowPacket packet)
        {
            if (!CoopSession.IsHost)
                return;
            if (!CoopSession.InSpNativeBattle)
                return;
            if (!CoopSession.InFriendlyPvpDuel)
                return;

            string activeBattleId = CoopSession.SpNativeBattleId ?? "";
            if (string.IsNullOrEmpty(packet.BattleId) || string.IsNullOrEmpty(activeBattleId) || !string.Equals(packet.BattleId, activeBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PVP-BLOW] drop stale battleId={packet.BattleId} " +
                    $"current={activeBattleId} seq={packet.SequenceNumber}");
                return;
            }

            // Unlike the presentation path, this check does not reject a repeat of the last
            // sequence; it rejects only values IsSequenceStale puts behind it.
            if (_clientPlayerBlowSequenceSeen && IsSequenceStale(packet.SequenceNumber, _lastAppliedClientPlayerBlowSequence))
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PVP-BLOW] drop stale client seq={packet.SequenceNumber} " +
                      $"last={_lastAppliedClientPlayerBlowSequence}");
                return;
            }

            if (packet.AttackerPlayerId != 1
                || packet.VictimPlayerId != 0)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PVP-BLOW] drop wrong players seq={packet.SequenceNumber} " +
                    $"attacker={packet.AttackerPlayerId} victim={packet.VictimPlayerId}");
                return;
            }

            Agent clientProxy = _clientControlledAgent;
            Agent hostMain = Mission.Current?.MainAgent;
            if (clientProxy == null || hostMain == null || !clientProxy.IsActive() || !hostMain.IsActive())
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PVP-BLOW] drop missing players seq={packet.SequenceNumber} " +
                    $"affector={(clientProxy != null ? clientProxy.Index.ToString() : "none")} victim={(hostMain != null ? hostMain.Index.ToString() : "none")}");
                return;
            }

            if (packet.AttackerAgentIndex != unchecked((ushort)Math.Max(0, clientProxy.Index))
                || packet.VictimAgentIndex != unchecked((ushort)Math.Max(0, hostMain.Index)))
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PVP-BLOW] drop index mismatch seq={packet.SequenceNumber} " +
                    $"packetAttacker={packet.AttackerAgentIndex} clientProxy={clientProxy.Index} " +
                    $"packetVictim={packet.VictimAgentIndex} hostMain={hostMain.Index}");
                return;
            }

            if (packet.InflictedDamage <= 0)
                return;

            bool enemies;
            try
            {
                // If IsEnemyOf throws, the packet is dropped rather than applied.
                enemies = hostMain.IsEnemyOf(clientProxy);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PVP-BLOW] enemy validation failed seq={packet.SequenceNumber}: {ex.Message}");
                return;
            }
            if (!enemies)
            {
                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PVP-BLOW] drop non-enemy players seq={packet.SequenceNumber} " +
                    $"attackerIdx={clientProxy.Index} victimIdx={hostMain.Index}");
                return;
            }

            // The sequence is recorded before applying, so a packet whose apply throws is not
            // retried.
            _clientPlayerBlowSequenceSeen = true;
            _lastAppliedClientPlayerBlowSequence = packet.SequenceNumber;
            try
            {
                // The reaction runs before the damage. It is skipped when a presentation for this
                // sequence already played it.
                TryApplyClientPlayerBlowReactionFromDamagePacket(hostMain, clientProxy, packet);
                // Raising the depth makes TrySuppressFriendlyPvpClientProxyHitOnHostMain decline
                // during the synthetic blow. The finally block lowers it again even if the apply
                // throws.
                _authoritativePlayerBlowApplyDepth++;
                try
                {
                    ApplySyntheticPlayerBlow("host", hostMain, clientProxy, packet);
                }
                finally
                {
                    _authoritativePlayerBlowApplyDepth--;
                }

                DiagnosticLog2.WriteLine(
                    $"[HOST SPNATIVE PVP-BLOW] applied client->host seq={packet.SequenceNumber} " +
                    $"damage={packet.InflictedDamage} hostHealth={hostMain.Health:F1}/{hostMain.HealthLimit:F1}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE PVP-BLOW] apply failed seq={packet.SequenceNumber}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Host-side hit hook. The first matching branch handles the hit, in this order: client
        /// proxy, spectator-controlled agent, suppressed PvP proxy hit, suppressed proxy missile.
        /// Any other hit is broadcast as a reliable health update.
        /// </summary>
        public override void OnAgentHit(Agent affectedAgent, Agent affectorAgent, in MissionWeapon affectorWeapon, in Blow blow, in AttackCollisionData attackCollisionData)
        {
            base.OnAgentHit(affectedAgent, affectorAgent, in affectorWeapon, in blow, in attackCollisionData);

            if (!CoopSession.IsHost)
                return;
            if (!CoopSession.InSpNativeBattle)
                return;
            if (CoopSession.Server == null)
                return;
            if (affectedAgent == null)
                return;
            if (affectedAgent.Character == null)
                return;

            try
            {
                // Once the client player is down, hits on the proxy skip this branch and fall
                // through to the paths below.
                if (affectedAgent == _clientControlledAgent && !_clientPlayerDown)
                {
                    float healthAfterHit = affectedAgent.Health;
                    bool pvpBlowSent = TrySendHostPlayerBlowToClient(
                        affectedAgent,
                        affectorAgent,
                        in blow,
                        in attackCollisionData,
                        healthAfterHit);
                    bool controlledBlowSent = false;
                    // The controlled-blow path is tried only when no host-player blow was sent, so
                    // a hit is never relayed both ways.
                    if (!pvpBlowSent)
                    {
                        controlledBlowSent = TrySendHostControlledAgentBlowToOwner(
                            affectedAgent,
                            affectorAgent,
                            in blow,
                            in attackCollisionData,
                            healthAfterHit,
                            1);
                    }
                    if (pvpBlowSent)
                    {
                        // Holds action replay under the same sequence number just used for the
                        // presentation packet.
                        _playerPresentationMirror.HoldActionReplay(affectedAgent, "host-hit-client-proxy", _hostPlayerBlowSequence);
                    }
                    // The proxy is reset to full health, at least 1, after every local hit,
                    // whether or not anything was sent. The client's own simulation decides its
                    // real health.
                    float restoredHealth = Math.Max(1f, affectedAgent.HealthLimit);
                    affectedAgent.Health = restoredHealth;
                    DiagnosticLog2.WriteLine(
                        $"[HOST SPNATIVE CLIENT-DAMAGE-GUARD] ignored host-local damage to client proxy idx={affectedAgent.Index} " +
                        $"char={affectedAgent.Character?.StringId ?? "?"} healthAfterHit={healthAfterHit:F1}/{affectedAgent.HealthLimit:F1} " +
                        $"restoreHealth={restoredHealth:F1} affectorIdx={(affectorAgent != null ? affectorAgent.Index.ToString() : "none")} affector={affectorAgent?.Character?.StringId ?? "none"} " +
                        $"pvpBlowSent={pvpBlowSent} controlledBlowSent={controlledBlowSent}");
                    return;
                }

                ushort agentIndex = unchecked((ushort)Math.Max(0, affectedAgent.Index));
                int spectatorPeerId;
                SpectatorControlState spectatorState;
                // This branch applies only to a live spectator-controlled agent. The hit agent
                // must be the tracked agent or the current controlled index, and ghost control
                // skips it.
                if (TryGetSpectatorStateForHostIndex(agentIndex, out spectatorPeerId, out spectatorState)
                    && spectatorState != null
                    && (affectedAgent == spectatorState.Agent || IsCurrentSpectatorControlledHostIndex(agentIndex))
                    && !spectatorState.IsGhostControlled)
                {
                    // While a spectator's local down is being applied, the hit is not undone and
                    // falls through to the paths below.
                    if (_spectatorLocalDownApplyDepth <= 0)
                    {
                        float healthAfterHit = affectedAgent.Health;
                        bool controlledBlowSent = TrySendHostControlledAgentBlowToOwner(
                            affectedAgent,
                            affectorAgent,
                            in blow,
                            in attackCollisionData,
                            healthAfterHit,
                            2,
                            spectatorPeerId);
                        float restoredHealth = Math.Max(1f, affectedAgent.HealthLimit);
                        affectedAgent.Health = restoredHealth;
                        DiagnosticLog2.WriteLine(
                            $"[HOST SPNATIVE SPECTATOR-DAMAGE-GUARD] ignored host-local damage to spectator proxy idx={affectedAgent.Index} " +
                            $"char={affectedAgent.Character?.StringId ?? "?"} healthAfterHit={healthAfterHit:F1}/{affectedAgent.HealthLimit:F1} " +
                            $"restoreHealth={restoredHealth:F1} affectorIdx={(affectorAgent != null ? affectorAgent.Index.ToString() : "none")} affector={affectorAgent?.Character?.StringId ?? "none"} " +
                            $"controlledBlowSent={controlledBlowSent}");
                        return;
                    }
                }

                // When a suppressor undoes the hit, no health update is broadcast for it.
                if (TrySuppressFriendlyPvpClientProxyHitOnHostMain(affectedAgent, affectorAgent, in blow))
                    return;

                if (TrySuppressClientProxyMissileGameplayDamage(affectedAgent, affectorAgent, in blow, in attackCollisionData))
                    return;

                // The health is recorded per clamped index before broadcasting, so agents with a
                // negative index all share slot 0.
                _lastKnownHostHealthByAgentIndex[agentIndex] = affectedAgent.Health;
                byte[] payload = PacketSerializer.SerializeSpNativeBattleAgentHealth(new BattleAgentHealthPacket
                {
                    AgentIndex = agentIndex,
                    Health = affectedAgent.Health,
                });
                CoopSession.Server.BroadcastRawReliable(payload);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine("[HOST SPNATIVE] OnAgentHit broadcast failed: " + ex.Message);
            }
        }
    }
}
