/*
 * Applies host-sent blow packets to the local side of a single-player-native co-op battle.
 * HandleHostPlayerBlow handles player-versus-player duel hits. HandleHostControlledAgentBlow
 * handles hits on agents controlled by players or spectators. Each handler checks the battle id,
 * the sequence number, the agent indices mapped through _hostIndexByAgent and _agentsByHostIndex,
 * and whether the two sides are enemies. It then either registers a synthetic Blow on the local
 * main agent through ApplySyntheticPlayerBlow, or replays only a visual reaction on replica
 * agents. Both handlers record the last applied sequence before applying, and they wrap the apply
 * in _authoritativePlayerBlowApplyDepth so it is nonzero only during that call. The static helpers
 * convert between packets, Blow and engine enums, and replace unusable vectors, body parts, strike
 * types and attack types with fixed fallbacks.
 */
using System;
using Diagnostics;
using TestCommands;
using Spectating;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Localization;
using SandBox;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Validates a host player blow and applies it to the local main agent. Only a client
        /// inside a friendly PvP duel in a native battle handles it, and only while the local main
        /// is not pseudo-dead. Every failed check returns without touching the sequence state, so a
        /// dropped packet never blocks a later one.
        /// </summary>
        public void HandleHostPlayerBlow(BattlePlayerBlowPacket packet)
        {
            if (!CoopSession.IsClient) return;
            if (!CoopSession.InSpNativeBattle) return;
            if (!CoopSession.InFriendlyPvpDuel) return;
            if (_localMainPseudoDead) return;

            // Null ids become empty strings. An empty id on either side, or any ordinal
            // difference, drops the packet as belonging to another battle.
            string currentBattleId    = CoopSession.SpNativeBattleId ?? "";
            string packetBattleId = packet.BattleId ?? "";
            if (string.IsNullOrEmpty(packetBattleId)
                || string.IsNullOrEmpty(currentBattleId)
                || !string.Equals(packetBattleId, currentBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE PVP-BLOW] drop stale battleId=" + packetBattleId + " "
                    + "current=" + currentBattleId + " seq=" + packet.SequenceNumber);
                return;
            }
            // The staleness test runs only after a first blow has been applied, so the first
            // packet is never compared against the default sequence value. An equal sequence is
            // left to IsSequenceStale here, unlike the controlled-agent handler, which also drops
            // an exact repeat.
            if (_hostPlayerBlowSequenceSeen &&
                IsSequenceStale(packet.SequenceNumber, _lastAppliedHostPlayerBlowSequence))
            {
                DiagnosticLog2.Diagnostic(
                    "[CLIENT SPNATIVE PVP-BLOW] drop stale host seq=" + packet.SequenceNumber + " "
                    + "last=" + _lastAppliedHostPlayerBlowSequence);
                return;
            }

            // The attacker player id must be exactly 0 and the victim player id exactly 1. Any
            // other pairing is rejected.
            if (packet.AttackerPlayerId != 0 || packet.VictimPlayerId != 1)
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE PVP-BLOW] drop wrong players seq=" + packet.SequenceNumber + " "
                    + "attacker=" + packet.AttackerPlayerId + " victim=" + packet.VictimPlayerId);
                return;
            }

            // Falls back to the cached hero agent when the mission has no main agent or no current
            // mission.
            Agent localMain = Mission.Current?.MainAgent ?? _ourHeroAgent;
            if (localMain == null || !localMain.IsActive())
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE PVP-BLOW] drop missing local main seq=" + packet.SequenceNumber);
                return;
            }
            // The victim index in the packet must match the host index recorded for the local
            // main. The second lookup in the log line only reports what was found and does not
            // change the outcome.
            if (!_hostIndexByAgent.TryGetValue(localMain, out ushort localMainHostIndex)
                || localMainHostIndex != packet.VictimAgentIndex)
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE PVP-BLOW] drop victim index mismatch seq=" + packet.SequenceNumber + " "
                    + "packetVictim=" + packet.VictimAgentIndex + " "
                    + "localMainHostIdx=" + (_hostIndexByAgent.TryGetValue(localMain, out ushort idx) ? idx.ToString() : "none"));
                return;
            }
            // The attacker must resolve to the remote player's agent, carry the packet's attacker
            // index, be active, and be a different agent from the local main.
            if (!TryGetRemotePlayerAgent(out Agent remoteMain, out ushort remoteHostIndex)
                || remoteHostIndex != packet.AttackerAgentIndex
                || remoteMain == null || !remoteMain.IsActive() || ReferenceEquals(remoteMain, localMain))
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE PVP-BLOW] drop missing host player affector seq=" + packet.SequenceNumber + " "
                    + "attackerHostIdx=" + packet.AttackerAgentIndex);
                return;
            }
            // Blows with zero or negative damage are dropped silently, without a log line and
            // without recording the sequence.
            if (packet.InflictedDamage <= 0) return;

            // IsEnemyOf is guarded so that an exception from it counts as a failed check and drops
            // the packet, rather than escaping the handler.
            try
            {
                if (!localMain.IsEnemyOf(remoteMain))
                {
                    DiagnosticLog2.Debug(
                        "[CLIENT SPNATIVE PVP-BLOW] drop non-enemy players seq=" + packet.SequenceNumber + " "
                        + "attackerHostIdx=" + packet.AttackerAgentIndex + " "
                        + "victimHostIdx=" + packet.VictimAgentIndex);
                    return;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE PVP-BLOW] enemy validation failed seq=" + packet.SequenceNumber + ": " + ex.Message);
                return;
            }

            // The sequence is recorded before the apply. An exception thrown during the apply
            // still consumes the sequence, so a resend with the same number is then judged by
            // IsSequenceStale.
            _hostPlayerBlowSequenceSeen = true;
            _lastAppliedHostPlayerBlowSequence = packet.SequenceNumber;
            try
            {
                // The reaction step runs first, and then the damage is registered with the
                // apply-depth counter raised. The finally block lowers the counter even if
                // RegisterBlow throws, so it cannot stay raised.
                TryApplyHostPlayerBlowReactionFromDamagePacket(localMain, remoteMain, packet);
                _authoritativePlayerBlowApplyDepth++;
                try
                {
                    ApplySyntheticPlayerBlow("client", localMain, remoteMain, packet);
                }
                finally
                {
                    _authoritativePlayerBlowApplyDepth--;
                }
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE PVP-BLOW] applied host->client seq=" + packet.SequenceNumber + " "
                    + "damage=" + packet.InflictedDamage + " "
                    + "localHealth=" + localMain.Health.ToString("F1") + "/" + localMain.HealthLimit.ToString("F1"));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE PVP-BLOW] apply failed seq=" + packet.SequenceNumber + ": "
                    + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Handles a host blow on an agent controlled by a player or spectator. Non-hosts receive
        /// it, including spectators, who pass even when the local main is pseudo-dead. Packets that
        /// are valid but not for this client's controlled body fall back to a presentation-only
        /// replay on the replica agents. Damage is applied only when HostBlowPolicy accepts the
        /// attacker kind.
        /// </summary>
        public void HandleHostControlledAgentBlow(BattleControlledAgentBlowPacket packet)
        {
            if (CoopSession.IsHost) return;
            if (!CoopSession.InSpNativeBattle) return;
            if (!CoopSession.IsSpectator && _localMainPseudoDead) return;
            // A spectator expects victim player id 2, and any other client expects 1. This value
            // decides whether the blow targets this client's body.
            byte localExpectedPlayerId = CoopSession.IsSpectator
                ? (byte)2
                : (byte)1;

            string currentBattleId    = CoopSession.SpNativeBattleId ?? "";
            string packetBattleId = packet.BattleId ?? "";
            if (string.IsNullOrEmpty(packetBattleId)
                || string.IsNullOrEmpty(currentBattleId)
                || !string.Equals(packetBattleId, currentBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] drop stale battleId=" + packetBattleId + " "
                    + "current=" + currentBattleId + " seq=" + packet.SequenceNumber);
                return;
            }
            // Unlike the player-blow path, an exact repeat of the last applied sequence is dropped
            // here too, even if IsSequenceStale would accept it.
            if (_hostControlledAgentBlowSequenceSeen &&
                (packet.SequenceNumber == _lastAppliedHostControlledAgentBlowSequence ||
                IsSequenceStale(packet.SequenceNumber, _lastAppliedHostControlledAgentBlowSequence)))
            {
                DiagnosticLog2.Diagnostic(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] drop stale host seq=" + packet.SequenceNumber + " "
                    + "last=" + _lastAppliedHostControlledAgentBlowSequence);
                return;
            }
            // Non-positive damage is dropped before any presentation, so no reaction is replayed
            // for it.
            if (packet.InflictedDamage <= 0) return;
            // A blow on another owner's agent is still shown as a zero-damage reaction, but it
            // leaves sequence state and health untouched.
            if (packet.VictimPlayerId != localExpectedPlayerId)
            {
                TryApplyHostControlledAgentBlowPresentation(packet, "wrong-owner");
                DiagnosticLog2.Diagnostic(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] presentation-only wrong owner seq=" + packet.SequenceNumber + " "
                    + "packetVictimPlayer=" + packet.VictimPlayerId + " "
                    + "expected=" + localExpectedPlayerId);
                return;
            }
            // A spectator that is not currently controlling a battle agent only sees the reaction.
            if (CoopSession.IsSpectator && !IsSpectatorBattleControlActive)
            {
                TryApplyHostControlledAgentBlowPresentation(packet, "spectator-observer");
                DiagnosticLog2.Diagnostic(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] presentation-only spectator observer seq=" + packet.SequenceNumber + " "
                    + "victimHostIdx=" + packet.VictimAgentIndex);
                return;
            }

            Agent localMain = Mission.Current?.MainAgent ?? _ourHeroAgent;
            if (localMain == null || !localMain.IsActive())
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] drop missing local controlled body seq=" + packet.SequenceNumber + " "
                    + "victimHostIdx=" + packet.VictimAgentIndex);
                return;
            }
            // An index mismatch also falls back to presentation. That replay itself refuses to act
            // on the local main, so only replica agents react.
            if (!_hostIndexByAgent.TryGetValue(localMain, out ushort localMainHostIndex)
                || localMainHostIndex != packet.VictimAgentIndex)
            {
                TryApplyHostControlledAgentBlowPresentation(packet, "victim-index-mismatch");
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] drop victim index mismatch seq=" + packet.SequenceNumber + " "
                    + "packetVictim=" + packet.VictimAgentIndex + " "
                    + "localHostIdx=" + (_hostIndexByAgent.TryGetValue(localMain, out ushort idx) ? idx.ToString() : "none"));
                return;
            }
            // The attacker is resolved by host index. It must be active and must not be the local
            // main itself.
            if (!_agentsByHostIndex.TryGetValue(packet.AttackerAgentIndex, out Agent attacker)
                || attacker == null || !attacker.IsActive() || ReferenceEquals(attacker, localMain))
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] drop missing attacker seq=" + packet.SequenceNumber + " "
                    + "attackerHostIdx=" + packet.AttackerAgentIndex);
                return;
            }
            if (!AreEnemiesOrFriendlyPvpOppositeSides(localMain, attacker))
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] drop non-enemy seq=" + packet.SequenceNumber + " "
                    + "attackerHostIdx=" + packet.AttackerAgentIndex + " "
                    + "victimHostIdx=" + packet.VictimAgentIndex + " "
                    + "attackerSide=" + (attacker.Team?.Side.ToString() ?? "null") + " "
                    + "victimSide=" + (localMain.Team?.Side.ToString() ?? "null"));
                return;
            }
            // The attacker counts as spectator-controlled either by packet id 2 or by membership
            // in the tracked spectator-controlled index set.
            bool attackerIsSpectatorControlled =
                packet.AttackerPlayerId == 2
                || _spectatorControlledHostAgentIndices.Contains(packet.AttackerAgentIndex);
            bool attackerIsRemotePlayerControlled = IsRemotePlayerControlledAttacker(
                packet.AttackerAgentIndex,
                attackerIsSpectatorControlled,
                packet.AttackerPlayerId);

            // For AI or troop attackers, a matching recent local hit means the damage was already
            // taken locally. The sequence is still recorded so the same packet is not processed
            // again. Player-controlled attackers skip this check and go through the restore path
            // below.
            if (!attackerIsRemotePlayerControlled
                && TryDropHostControlledAgentBlowAlreadyHandledLocally(packet))
            {
                _hostControlledAgentBlowSequenceSeen = true;
                _lastAppliedHostControlledAgentBlowSequence = packet.SequenceNumber;
                return;
            }

            _hostControlledAgentBlowSequenceSeen = true;
            _lastAppliedHostControlledAgentBlowSequence = packet.SequenceNumber;
            try
            {
                // When the policy rejects the attacker kind, only the reaction is shown. The local
                // victim keeps authority over its own damage, and the sequence stays consumed.
                if (!HostBlowPolicy.ShouldApplyHostControlledAgentBlow(
                        attackerIsRemotePlayerControlled))
                {
                    TryApplyHostControlledAgentBlowPresentation(packet, "local-victim-authority");
                    DiagnosticLog2.Debug(
                        "[CLIENT SPNATIVE CONTROLLED-BLOW] ignored host-controlled AI/troop damage seq=" + packet.SequenceNumber + " "
                        + "attackerHostIdx=" + packet.AttackerAgentIndex + " "
                        + "victimHostIdx=" + packet.VictimAgentIndex + " "
                        + "damage=" + packet.InflictedDamage + " "
                        + "reason=local-victim-authority");
                    return;
                }

                BattleControlledAgentBlowPacket synthesisPacket = packet;
                BattlePlayerBlowPacket playerPacket = ToPlayerBlowPacket(synthesisPacket);
                // Any matching local shadow damage is undone before the host damage is registered.
                // This keeps the same hit from being counted twice, once locally and once from the
                // host.
                RestoreRecentLocalControlledBodyDamageBeforeHostRemoteBlow(synthesisPacket, localMain);
                _authoritativePlayerBlowApplyDepth++;
                try
                {
                    ApplySyntheticPlayerBlow("client-controlled", localMain, attacker, playerPacket);
                }
                finally
                {
                    _authoritativePlayerBlowApplyDepth--;
                }
                // Records the host hit with its mission time, clamping damage to at least 0, for
                // later matching against this body's hits.
                _lastAppliedHostControlledBodyHit = new BodyHitRecord(
                    synthesisPacket.AttackerAgentIndex,
                    synthesisPacket.VictimAgentIndex,
                    synthesisPacket.DamageType,
                    Mission.Current?.CurrentTime ?? 0f,
                    Math.Max(0, synthesisPacket.InflictedDamage));
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] applied seq=" + synthesisPacket.SequenceNumber + " "
                    + "attackerHostIdx=" + synthesisPacket.AttackerAgentIndex + " "
                    + "victimHostIdx=" + synthesisPacket.VictimAgentIndex + " "
                    + "attackerPlayer=" + synthesisPacket.AttackerPlayerId + " "
                    + "damage=" + synthesisPacket.InflictedDamage + " "
                    + "rawDamage=" + packet.InflictedDamage + " "
                    + "localHealth=" + localMain.Health.ToString("F1") + "/" + localMain.HealthLimit.ToString("F1") + " "
                    + "fatal=" + synthesisPacket.LocalFatal + " temporaryScale=1.00 "
                    + "spectatorAttacker=" + attackerIsSpectatorControlled + " "
                    + "remotePlayerAttacker=" + attackerIsRemotePlayerControlled);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] apply failed seq=" + packet.SequenceNumber + ": "
                    + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether the attacker is player-driven. Any packet attacker id other than 255
        /// counts as player-driven, and so does spectator control. Failing both, the host index map
        /// must hold a controlling id other than 255. Example: packet id 255, not a spectator, and
        /// map entry 1 gives true. With no entry in the map, the result is false.
        /// </summary>
        private bool IsRemotePlayerControlledAttacker(
            ushort attackerHostIndex,
            bool attackerIsSpectatorControlled,
            byte packetAttackerPlayerId)
        {
            if (packetAttackerPlayerId != 255)
                return true;

            if (attackerIsSpectatorControlled)
                return true;

            return _controllingPlayerIdByHostIndex.TryGetValue(attackerHostIndex, out byte controllingPlayerId)
                && controllingPlayerId != 255;
        }

        /// <summary>
        /// Undoes the local damage of a recent local hit that matches on attacker, victim and
        /// damage type, as judged by BodyHitMatcher against the current mission time. No match, or
        /// a non-positive local damage, leaves health unchanged.
        /// </summary>
        private void RestoreRecentLocalControlledBodyDamageBeforeHostRemoteBlow(
            BattleControlledAgentBlowPacket packet,
            Agent victim)
        {
            float now = Mission.Current?.CurrentTime ?? 0f;
            if (!BodyHitMatcher.IsRecentLocalControlledBodyHit(
                    _lastAcceptedLocalControlledBodyHit,
                    packet.AttackerAgentIndex,
                    packet.VictimAgentIndex,
                    packet.DamageType,
                    now))
            {
                return;
            }

            int localDamage = Math.Max(0, _lastAcceptedLocalControlledBodyHit.InflictedDamage);
            if (localDamage <= 0) return;

            // The cached authoritative health takes precedence over the agent's live health as the
            // base for the restore.
            float healthBeforeRestore = victim.Health;
            if (_authoritativeHealthByAgent.TryGetValue(victim, out float cachedHealth))
                healthBeforeRestore = cachedHealth;

            // The result is clamped between 1 and HealthLimit. For example, a cached 35 plus 20
            // local damage gives 55; a cached 90 plus 20 with a limit of 100 gives 100; and even a
            // 0 base never restores below 1.
            float restoredHealth = Math.Max(
                1f,
                Math.Min(victim.HealthLimit, healthBeforeRestore + localDamage));

            try
            {
                // The live health and the authoritative cache are written together so that they
                // agree afterwards.
                victim.Health                = restoredHealth;
                _authoritativeHealthByAgent[victim] = restoredHealth;
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] restored local shadow damage before remote-player host blow "
                    + "seq=" + packet.SequenceNumber + " "
                    + "attackerHostIdx=" + packet.AttackerAgentIndex + " "
                    + "victimHostIdx=" + packet.VictimAgentIndex + " "
                    + "localDamage=" + localDamage + " "
                    + "healthBeforeRestore=" + healthBeforeRestore.ToString("F1") + "/" + victim.HealthLimit.ToString("F1") + " "
                    + "restoredHealth=" + restoredHealth.ToString("F1"));
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug(
                    "[CLIENT SPNATIVE CONTROLLED-BLOW] remote-player local shadow restore failed "
                    + "seq=" + packet.SequenceNumber + " "
                    + "victimHostIdx=" + packet.VictimAgentIndex + ": "
                    + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Replays a zero-damage visual reaction on a replica victim and returns whether it ran. It
        /// returns false when either agent is missing or inactive, when the victim is the local
        /// main, when attacker and victim are the same agent, or when the replay fails.
        /// </summary>
        private bool TryApplyHostControlledAgentBlowPresentation(
            BattleControlledAgentBlowPacket packet,
            string reason)
        {
            if (!_agentsByHostIndex.TryGetValue(packet.VictimAgentIndex, out Agent victim)
                || victim == null || !victim.IsActive())
            {
                return false;
            }

            Agent localMain = Mission.Current?.MainAgent ?? _ourHeroAgent;
            if (ReferenceEquals(victim, localMain))
            {
                // Zero-damage reactions are only for remote/replica agents.
                return false;
            }

            if (!_agentsByHostIndex.TryGetValue(packet.AttackerAgentIndex, out Agent attacker)
                || attacker == null || !attacker.IsActive() || ReferenceEquals(attacker, victim))
            {
                return false;
            }

            // Converts the packet into a presentation packet that carries the damage only as a
            // non-negative source value. The replay therefore cannot change health through the
            // damage field.
            BattlePlayerBlowPresentationPacket presentationPacket =
                ToPlayerBlowPresentationPacket(packet);

            if (!BattleBlowReplayer.TryReplayBlow(
                    "CLIENT",
                    victim,
                    attacker,
                    presentationPacket,
                    out string detail))
            {
                DiagnosticLog2.Diagnostic(
                    "[CLIENT SPNATIVE CONTROLLED-REACTION] apply failed seq=" + packet.SequenceNumber + " "
                    + "reason=" + reason + " detail=" + detail);
                return false;
            }

            DiagnosticLog2.Debug(
                "[CLIENT SPNATIVE CONTROLLED-REACTION] applied zero-damage reaction seq=" + packet.SequenceNumber + " "
                + "reason=" + reason + " attackerHostIdx=" + packet.AttackerAgentIndex + " "
                + "victimHostIdx=" + packet.VictimAgentIndex + " "
                + "sourceDamage=" + packet.InflictedDamage);
            return true;
        }

        /// <summary>
        /// Returns true, after logging, when a recent local controlled-body hit matches this
        /// packet's attacker, victim and damage type. The caller then consumes the packet without
        /// applying it.
        /// </summary>
        private bool TryDropHostControlledAgentBlowAlreadyHandledLocally(
            BattleControlledAgentBlowPacket packet)
        {
            float now = Mission.Current?.CurrentTime ?? 0f;
            if (!BodyHitMatcher.IsRecentLocalControlledBodyHit(
                    _lastAcceptedLocalControlledBodyHit,
                    packet.AttackerAgentIndex,
                    packet.VictimAgentIndex,
                    packet.DamageType,
                    now))
            {
                return false;
            }

            DiagnosticLog2.Debug(
                "[CLIENT SPNATIVE CONTROLLED-BLOW] dropped host blow already handled by local controlled-body hit "
                + "seq=" + packet.SequenceNumber + " "
                + "attackerHostIdx=" + packet.AttackerAgentIndex + " "
                + "victimHostIdx=" + packet.VictimAgentIndex + " "
                + "damage=" + packet.InflictedDamage + " "
                + "type=" + (DamageTypes)packet.DamageType);
            return true;
        }

        /// <summary>
        /// Copies every field one-to-one into the player-blow shape, including raw damage and
        /// LocalFatal, so the controlled path can reuse ApplySyntheticPlayerBlow.
        /// </summary>
        private static BattlePlayerBlowPacket ToPlayerBlowPacket(
            BattleControlledAgentBlowPacket packet)
        {
            return new BattlePlayerBlowPacket
            {
                BattleId = packet.BattleId,
                SequenceNumber = packet.SequenceNumber,
                AttackerPlayerId = packet.AttackerPlayerId,
                VictimPlayerId = packet.VictimPlayerId,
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
                LocalFatal = packet.LocalFatal
            };
        }

        /// <summary>
        /// Copies the same hit geometry and enums as the player-blow copy, but drops LocalFatal and
        /// replaces the damage with SourceDamage clamped to at least 0.
        /// </summary>
        private static BattlePlayerBlowPresentationPacket ToPlayerBlowPresentationPacket(
            BattleControlledAgentBlowPacket packet)
        {
            return new BattlePlayerBlowPresentationPacket
            {
                BattleId = packet.BattleId,
                SequenceNumber = packet.SequenceNumber,
                AttackerPlayerId = packet.AttackerPlayerId,
                VictimPlayerId = packet.VictimPlayerId,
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
                SourceDamage = Math.Max(0, packet.InflictedDamage)
            };
        }

        /// <summary>
        /// Serializes a locally observed Blow into a player-blow packet stamped with the current
        /// battle id. Every out-of-range or degenerate value is normalized the same way the
        /// receiving side decodes it.
        /// </summary>
        private static BattlePlayerBlowPacket BuildPlayerBlowPacket(
            byte attackerPlayerId,
            byte victimPlayerId,
            ushort attackerHostIndex,
            ushort victimHostIndex,
            Agent attackerAgent,
            Agent victimAgent,
            ushort sequenceNumber,
            in Blow blow,
            in AttackCollisionData attackCollisionData,
            bool localFatal)
        {
            // The direction falls back to the attacker's look direction, and the swing direction
            // falls back to that result. Both end up unit length.
            Vec3 direction = NormalizeOrFallback(blow.Direction, attackerAgent.LookDirection);
            Vec3 swingDirection = NormalizeOrFallback(blow.SwingDirection, direction);
            Vec3 globalPosition = blow.GlobalPosition;
            // A near-zero hit position is replaced with the victim's position raised by half the
            // eye height, with a minimum of 0.5. For example, an eye height of 1.7 adds 0.85,
            // while 0.8 adds 0.5.
            if (globalPosition.LengthSquared <= 0.0001f)
            {
                globalPosition = victimAgent.Position;
                globalPosition.z += Math.Max(
                    0.5f,
                    victimAgent.GetEyeGlobalHeight() * 0.5f);
            }

            // When the blow carries no body part, the collision's hit body part is used. Anything
            // outside Head through Legs then becomes Chest.
            BoneBodyPartType bodyPart =
                blow.VictimBodyPart == BoneBodyPartType.None
                    ? attackCollisionData.VictimHitBodyPart
                    : blow.VictimBodyPart;
            if (!IsKnownBodyPart(bodyPart))
                bodyPart = BoneBodyPartType.Chest;

            // Strike types other than thrust are sent as swing.
            StrikeType strikeType =
                blow.StrikeType == StrikeType.Thrust
                    ? StrikeType.Thrust
                    : StrikeType.Swing;
            AgentAttackType attackType =
                IsKnownAttackType(blow.AttackType)
                    ? blow.AttackType
                    : AgentAttackType.Standard;
            DamageTypes damageType = blow.DamageType;

            return new BattlePlayerBlowPacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? "",
                SequenceNumber = sequenceNumber,
                AttackerPlayerId = attackerPlayerId,
                VictimPlayerId = victimPlayerId,
                AttackerAgentIndex = attackerHostIndex,
                VictimAgentIndex = victimHostIndex,
                GlobalX = globalPosition.x,
                GlobalY = globalPosition.y,
                GlobalZ = globalPosition.z,
                DirectionX = direction.x,
                DirectionY = direction.y,
                DirectionZ = direction.z,
                SwingX = swingDirection.x,
                SwingY = swingDirection.y,
                SwingZ = swingDirection.z,
                BaseMagnitude = Math.Max(0f, blow.BaseMagnitude),
                DefenderStunPeriod = Math.Max(0f, blow.DefenderStunPeriod),
                BlowFlags = (int)blow.BlowFlag,
                BoneIndex = blow.BoneIndex,
                VictimBodyPart = (sbyte)bodyPart,
                StrikeType = (byte)strikeType,
                AttackType = (byte)attackType,
                DamageType = (byte)damageType,
                InflictedDamage = Math.Max(0, blow.InflictedDamage),
                LocalFatal = localFatal
            };
        }

        /// <summary>
        /// Rebuilds a Blow from a packet and registers it directly on the victim. The victim's own
        /// hit handling then takes the damage with the packet's numbers. The affector supplies the
        /// blow owner and the fallback directions.
        /// </summary>
        private static void ApplySyntheticPlayerBlow(
            string role,
            Agent victim,
            Agent affectorAgent,
            BattlePlayerBlowPacket packet)
        {
            // Damage is forced to at least 1. A packet with 0 therefore still registers 1 point,
            // although both handlers drop non-positive damage earlier.
            int inflictedDamage = Math.Max(1, packet.InflictedDamage);
            DamageTypes damageType = (DamageTypes)packet.DamageType;
            StrikeType strikeType = DecodeStrikeType(packet.StrikeType);
            AgentAttackType attackType = DecodeAttackType(packet.AttackType);
            BoneBodyPartType bodyPart = DecodeBodyPart(packet.VictimBodyPart);
            Vec3 direction = NormalizeOrFallback(
                new Vec3(packet.DirectionX, packet.DirectionY, packet.DirectionZ),
                affectorAgent.LookDirection);
            Vec3 swingDirection = NormalizeOrFallback(
                new Vec3(packet.SwingX, packet.SwingY, packet.SwingZ),
                direction);
            // Uses the same fallback hit position as BuildPlayerBlowPacket, so both sides agree
            // when the sent position was zero.
            Vec3 globalPosition = new Vec3(packet.GlobalX, packet.GlobalY, packet.GlobalZ);
            if (globalPosition.LengthSquared <= 0.0001f)
            {
                globalPosition = victim.Position;
                globalPosition.z += Math.Max(
                    0.5f,
                    victim.GetEyeGlobalHeight() * 0.5f);
            }

            // Magnitude and stun are derived by BattleBlowReplayer from the packet values and the
            // effective damage.
            float magnitude = BattleBlowReplayer.ClampBaseMagnitude(
                packet.BaseMagnitude,
                inflictedDamage);
            float stunPeriod = BattleBlowReplayer.ComputeStunPeriod(
                packet.DefenderStunPeriod,
                packet.BaseMagnitude,
                inflictedDamage);
            BlowFlags blowFlags = (BlowFlags)packet.BlowFlags;
            // ShrugOff is cleared whenever a positive stun period is applied, so a flag copied
            // from the packet does not sit alongside that stun.
            if (stunPeriod > 0f)
                blowFlags &= ~BlowFlags.ShrugOff;
            // The blow is marked as already calculated and carries the packet's damage directly.
            var blow = new Blow(affectorAgent.Index)
            {
                DamageType = damageType,
                BoneIndex = packet.BoneIndex,
                VictimBodyPart = bodyPart,
                GlobalPosition = globalPosition,
                BaseMagnitude = magnitude,
                InflictedDamage = inflictedDamage,
                SwingDirection = swingDirection,
                Direction = direction,
                DefenderStunPeriod = stunPeriod,
                StrikeType = strikeType,
                AttackType = attackType,
                BlowFlag = blowFlags,
                DamageCalculated = true
            };
            // Fills the weapon record as a melee blow with no weapon item.
            blow.WeaponRecord.FillAsMeleeBlow(null, null, -1, -1);

            // Builds the collision data through the engine's debug factory. Only the attack-type
            // flag, the thrust flag, the strike and damage types, the bone, the body part, the
            // attack direction, the stun, the swing and position vectors and the victim velocity
            // depend on the packet. The remaining arguments are fixed literals.
            AttackCollisionData attackCollisionData = AttackCollisionData.GetAttackCollisionDataForDebugPurpose(
                false,
                false,
                attackType != AgentAttackType.Standard,
                true,
                false,
                false,
                false,
                false,
                false,
                strikeType == StrikeType.Thrust,
                false,
                false,
                CombatCollisionResult.StrikeAgent,
                -1,
                (int)strikeType,
                (int)damageType,
                packet.BoneIndex,
                bodyPart,
                -1,
                ToAttackDirection(swingDirection, affectorAgent),
                -1,
                CombatHitResultFlags.NormalHit,
                0.5f,
                0.5f,
                0f,
                stunPeriod,
                0f,
                0f,
                0f,
                0f,
                Vec3.Up,
                swingDirection,
                globalPosition,
                Vec3.Zero,
                Vec3.Zero,
                victim.Velocity,
                Vec3.Up);
            // Logs the call with the values actually placed in the Blow, after clamping, just
            // before it is registered.
            NativeBreadcrumbs.LogCall(
                role,
                "PlayerBlow.RegisterBlow",
                victim,
                null,
                "seq=" + packet.SequenceNumber + " "
                + "damage=" + blow.InflictedDamage + " "
                + "owner=" + blow.OwnerId + " "
                + "baseMag=" + blow.BaseMagnitude.ToString("F1") + " "
                + "stun=" + blow.DefenderStunPeriod.ToString("F2") + " "
                + "flags=" + blow.BlowFlag,
                true);
            victim.RegisterBlow(blow, ref attackCollisionData);
        }

        /// <summary>
        /// Maps a swing vector onto one of four attack directions, relative to the attacker's
        /// horizontal facing. For example, facing (0,1) gives right (1,0). A swing of (0.2,-0.9)
        /// has a forward dot of -0.9, which outweighs the right dot of 0.2, so the result is
        /// AttackUp.
        /// </summary>
        private static Agent.UsageDirection ToAttackDirection(
            Vec3 swingDirection,
            Agent affectorAgent)
        {
            Vec2 swing = swingDirection.AsVec2;
            // A flat or zero swing falls back to the look direction. If that is also flat, the
            // result is AttackLeft.
            if (swing.LengthSquared < 0.0001f)
                swing = affectorAgent.LookDirection.AsVec2;
            if (swing.LengthSquared < 0.0001f)
                return Agent.UsageDirection.AttackLeft;

            // A zero horizontal facing falls back to Vec2.Forward before normalizing, so the right
            // vector is always defined.
            Vec2 forward = affectorAgent.LookDirection.AsVec2;
            if (forward.LengthSquared < 0.0001f)
                forward = Vec2.Forward;
            forward.Normalize();
            Vec2 right = new Vec2(forward.y, -forward.x);
            float forwardDot = Vec2.DotProduct(swing, forward);
            float rightDot = Vec2.DotProduct(swing, right);
            // A tie between the forward and right magnitudes falls to the sideways branch.
            if (Math.Abs(forwardDot) > Math.Abs(rightDot))
            {
                return forwardDot >= 0f
                    ? Agent.UsageDirection.AttackDown
                    : Agent.UsageDirection.AttackUp;
            }
            return rightDot >= 0f
                ? Agent.UsageDirection.AttackRight
                : Agent.UsageDirection.AttackLeft;
        }

        /// <summary>
        /// Returns the unit-length value, or the unit-length fallback, or Vec3.Forward when both
        /// are near zero. For example, (3,0,4) has length 5 and becomes (0.6,0,0.8).
        /// </summary>
        private static Vec3 NormalizeOrFallback(Vec3 value, Vec3 fallback)
        {
            if (value.LengthSquared <= 0.0001f)
                value = fallback;
            if (value.LengthSquared <= 0.0001f)
                return Vec3.Forward;

            // The second length check guards the division after the squared-length checks have
            // passed.
            float length = value.Length;
            if (length <= 0.0001f)
                return Vec3.Forward;
            return new Vec3(value.x / length, value.y / length, value.z / length);
        }

        /// <summary>
        /// Only the enum range from Head through Legs counts as known, so None and any out-of-range
        /// cast are rejected.
        /// </summary>
        private static bool IsKnownBodyPart(BoneBodyPartType bodyPart)
        {
            return bodyPart >= BoneBodyPartType.Head
                && bodyPart <= BoneBodyPartType.Legs;
        }

        /// <summary>
        /// Decodes a sent body part and substitutes Chest for anything unknown, matching the
        /// sender's fallback.
        /// </summary>
        private static BoneBodyPartType DecodeBodyPart(sbyte value)
        {
            BoneBodyPartType bodyPart = (BoneBodyPartType)value;
            return IsKnownBodyPart(bodyPart) ? bodyPart : BoneBodyPartType.Chest;
        }

        /// <summary>
        /// Only the exact thrust value decodes as thrust. Every other byte becomes swing.
        /// </summary>
        private static StrikeType DecodeStrikeType(byte value)
        {
            return value == (byte)StrikeType.Thrust
                ? StrikeType.Thrust
                : StrikeType.Swing;
        }

        /// <summary>
        /// Accepts the enum range from Standard through Collision.
        /// </summary>
        private static bool IsKnownAttackType(AgentAttackType attackType)
        {
            return attackType >= AgentAttackType.Standard
                && attackType <= AgentAttackType.Collision;
        }

        /// <summary>
        /// Unknown attack-type bytes decode as Standard.
        /// </summary>
        private static AgentAttackType DecodeAttackType(byte value)
        {
            AgentAttackType attackType = (AgentAttackType)value;
            return IsKnownAttackType(attackType) ? attackType : AgentAttackType.Standard;
        }
    }
}
