/*
 * Turns hits the local player lands in the client's own simulation into packets for the host, and
 * replays host-sent blow reactions onto the local main agent. Damage to ordinary enemies goes out
 * as a reliable damage request, while hits on the remote player's agent always send an unreliable
 * presentation packet and, only during a friendly PvP duel between enemies, a reliable
 * authoritative blow; otherwise the local health loss is undone. Mounts downed by the local player
 * are reported once per rider. Incoming reactions arrive either as presentation packets or
 * alongside damage packets; both paths share the last-applied sequence state, so a sequence
 * recorded by one is skipped by the other.
 */
using BannerlordTogether.Network;
using Diagnostics;
using Spectating;
using System;
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        /// <summary>
        /// Builds one log line describing a hit on the local main agent. Where both the blow and
        /// the collision data carry a field, it prints them as "blow/collision" so the two can be
        /// compared. A missing affector prints "none" for each field, or "false" for its active
        /// flag.
        /// </summary>
        private string BuildLocalMainHitDiagnostic(
            ushort hostIndex,
            Agent victim,
            Agent affectorAgent,
            in MissionWeapon affectorWeapon,
            in Blow blow,
            in AttackCollisionData attackCollisionData,
            float healthAfterLocalHit,
            bool localFatal)
        {
            ushort affectorHostIndex = GetHostIndexForLocalDamageAffector(affectorAgent);
            string affectorIndex = affectorAgent != null ? affectorAgent.Index.ToString() : "none";
            string affectorCharacter = affectorAgent?.Character?.StringId ?? "none";
            string affectorActive = affectorAgent != null ? affectorAgent.IsActive().ToString() : "false";
            string affectorState = affectorAgent != null ? affectorAgent.State.ToString() : "none";
            string itemId = affectorWeapon.Item?.StringId ?? "none";
            string weaponClass = affectorWeapon.CurrentUsageItem?.WeaponClass.ToString() ?? "none";
            string ammoClass = affectorWeapon.CurrentUsageItem?.AmmoClass.ToString() ?? "none";
            // Adds the damage back, treating negative damage as zero. For example, 40 health left
            // after a 25-point hit gives 65; with damage -3 it stays 40.
            float approximateHealthBeforeHit = healthAfterLocalHit + Math.Max(0, blow.InflictedDamage);
            // Both speeds are vector lengths: one from the collision data's missile velocity, the
            // other from the blow's weapon record, so a mismatch between them shows up in the log.
            float collisionMissileSpeed = attackCollisionData.MissileVelocity.Length;
            float blowMissileSpeed = blow.WeaponRecord.Velocity.Length;
            return "[CLIENT SPNATIVE LOCAL-HIT] mainAgent " +
                $"hostIdx={hostIndex} localIdx={victim.Index} " +
                $"fatal={localFatal} damage={blow.InflictedDamage} selfDamage={blow.SelfInflictedDamage} " +
                $"healthAfterLocal={healthAfterLocalHit:F1}/{victim.HealthLimit:F1} " +
                $"approxHealthBefore={approximateHealthBeforeHit:F1}/{victim.HealthLimit:F1} " +
                $"affectorHostIdx={FormatAffectorIndex(affectorHostIndex)} " +
                $"affectorLocalIdx={affectorIndex} " +
                $"affector={affectorCharacter} " +
                $"affectorActive={affectorActive} " +
                $"affectorState={affectorState} " +
                $"item={itemId} " +
                $"usage={weaponClass} " +
                $"ammoClass={ammoClass} " +
                $"blowMissile={blow.IsMissile} collisionMissile={attackCollisionData.IsMissile} " +
                $"damageType={blow.DamageType}/{(DamageTypes)attackCollisionData.DamageType} " +
                $"strike={blow.StrikeType}/{(StrikeType)attackCollisionData.StrikeType} " +
                $"attackType={blow.AttackType} victimBodyPart={blow.VictimBodyPart}/{attackCollisionData.VictimHitBodyPart} " +
                $"bone={blow.BoneIndex}/{attackCollisionData.CollisionBoneIndex} " +
                $"weaponClass={blow.WeaponRecord.WeaponClass} weaponSlotOrMissile={blow.WeaponRecord.AffectorWeaponSlotOrMissileIndex}/" +
                $"{attackCollisionData.AffectorWeaponSlotOrMissileIndex} " +
                $"baseMag={blow.BaseMagnitude:F2}/{attackCollisionData.BaseMagnitude:F2} " +
                $"moveDmgMod={blow.MovementSpeedDamageModifier:F2}/{attackCollisionData.MovementSpeedDamageModifier:F2} " +
                $"absorbed={blow.AbsorbedByArmor:F1}/{attackCollisionData.AbsorbedByArmor} " +
                $"missileSpeed={collisionMissileSpeed:F2} blowMissileSpeed={blowMissileSpeed:F2} " +
                $"missileBaseSpeed={attackCollisionData.MissileStartingBaseSpeed:F2} " +
                $"missileTotalDamage={attackCollisionData.MissileTotalDamage:F2} " +
                $"missileHasPhysics={attackCollisionData.MissileHasPhysics} missileBlocked={attackCollisionData.MissileBlockedWithWeapon} " +
                $"shieldBlock={attackCollisionData.AttackBlockedWithShield} shieldBack={attackCollisionData.CollidedWithShieldOnBack} " +
                $"horseCharge={attackCollisionData.IsHorseCharge} chargeVelocity={attackCollisionData.ChargeVelocity:F2} " +
                $"fall={attackCollisionData.IsFallDamage}/{blow.IsFallDamage} fallSpeed={attackCollisionData.FallSpeed:F2} " +
                $"collisionResult={attackCollisionData.CollisionResult} hitFlags={attackCollisionData.CollisionHitResultFlags} " +
                $"collisionPos=" + FormatVec3(attackCollisionData.CollisionGlobalPosition) +
                $" missileStart=" + FormatVec3(attackCollisionData.MissileStartingPosition) +
                $" victimVelocity=" + FormatVec3(attackCollisionData.VictimAgentCurVelocity) +
                $" ownerId={blow.OwnerId} blowFlags={blow.BlowFlag} damageCalculated={blow.DamageCalculated}";
        }

        /// <summary>
        /// Prints each axis with one decimal. For example, (12.345, 0, -3.06) becomes
        /// "(12.3,0.0,-3.1)".
        /// </summary>
        private static string FormatVec3(Vec3 value)
        {
            return $"({value.x:F1},{value.y:F1},{value.z:F1})";
        }

        /// <summary>
        /// Runs after a local hit on a mount and sends a mount-down packet only when every gate
        /// passes: sending is allowed, the local main is not pseudo-dead, the hit did damage and
        /// left the mount below 1 health, the local player caused it, and the rider resolves to a
        /// mapped enemy agent other than the local player.
        /// </summary>
        private void HandleClientLocalMountDamageAfterHit(
            Agent mount,
            Agent affectorAgent,
            in Blow blow)
        {
            if (!CanLocalPeerSendBattleDamagePackets)
            {
                return;
            }

            if (_localMainPseudoDead)
            {
                return;
            }

            // Only a mount brought down by the local player's effective hit is reported.
            if (blow.InflictedDamage <= 0)
            {
                return;
            }
            if (mount.Health >= 1f)
            {
                return;
            }
            if (!IsLocalClientPlayerDamageAffector(affectorAgent))
            {
                return;
            }

            // Falls back to the stored hero agent when the mission has no main agent, so the gates
            // still work in that state.
            Agent localMainAgent = Mission.Current?.MainAgent ?? _ourHeroAgent;
            if (localMainAgent == null)
            {
                return;
            }

            if (!TryResolveRiderForLocalMount(mount, out ushort riderHostIndex, out Agent riderAgent))
            {
                return;
            }
            // The local player's own mount is never reported, whether the rider matches the
            // mission main agent or the stored hero.
            if (riderAgent == localMainAgent || riderAgent == _ourHeroAgent)
            {
                return;
            }

            // If the enemy check throws, the hit is treated as not on an enemy and nothing is
            // sent.
            try
            {
                if (!riderAgent.IsEnemyOf(localMainAgent))
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            // Report each rider's mount loss at most once.
            if (!_reportedLocalMountDownRiderIndices.Add(riderHostIndex))
            {
                return;
            }

            // Both positions are read now so the packet carries where rider and mount stood at the
            // moment of the hit.
            Vec3 riderPosition = riderAgent.Position;
            Vec3 mountPosition = mount.Position;
            // The sequence counter is incremented in unchecked context, so it wraps at its
            // maximum. The mount index is clamped into 0..65534, so 70000 becomes 65534 and a
            // negative index becomes 0, and the value never reaches ushort.MaxValue.
            var packet = new BattleAgentMountDownPacket
            {
                SequenceNumber = unchecked(++_clientMountDownSequence),
                RiderAgentIndex = riderHostIndex,
                MountAgentIndex = (ushort)Math.Min(65534, Math.Max(0, mount.Index)),
                AffectorAgentIndex = GetHostIndexForLocalDamageAffector(affectorAgent),
                AgentState = 3,
                IsKilled = false,
                RiderX = riderPosition.x,
                RiderY = riderPosition.y,
                RiderZ = riderPosition.z,
                LookAngle = riderAgent.MovementDirectionAsAngle,
                MountX = mountPosition.x,
                MountY = mountPosition.y,
                MountZ = mountPosition.z
            };
            // Serialization and the reliable send share one try block, so a failure in either
            // lands in the catch below.
            try
            {
                byte[] serializedPacket = PacketSerializer.SerializeSpNativeBattleAgentMountDown(packet);
                CoopSession.Client.SendRawReliableUnordered(serializedPacket);
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE MOUNT-DOWN] sent seq={packet.SequenceNumber} " +
                    $"riderHostIdx={packet.RiderAgentIndex} riderLocalIdx={riderAgent.Index} " +
                    $"mountLocalIdx={mount.Index} damage={blow.InflictedDamage} " +
                    $"healthAfterLocal={mount.Health:F1}/{mount.HealthLimit:F1}");
            }
            catch (Exception exception)
            {
                // Removing the rider from the reported set lets a later hit report this mount loss
                // again. The sequence number consumed above is not given back.
                _reportedLocalMountDownRiderIndices.Remove(riderHostIndex);
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE MOUNT-DOWN] send failed riderHostIdx={riderHostIndex} " +
                    $"mountLocalIdx={mount.Index}: {exception.Message}");
            }
        }

        /// <summary>
        /// Finds the host index and agent of the mount's rider. It first tries the mount's direct
        /// rider, if that agent has a host index. Otherwise it scans the host-index map for an
        /// active agent whose MountAgent is this mount, which still finds the rider when the mount
        /// no longer holds it; the first match in iteration order wins. On failure it outputs 0 and
        /// null.
        /// </summary>
        private bool TryResolveRiderForLocalMount(
            Agent mount,
            out ushort riderHostIndex,
            out Agent riderAgent)
        {
            Agent directRider = mount.RiderAgent;
            if (directRider != null &&
                _hostIndexByAgent.TryGetValue(directRider, out riderHostIndex))
            {
                riderAgent = directRider;
                return true;
            }

            foreach (KeyValuePair<ushort, Agent> mapped in _agentsByHostIndex)
            {
                Agent candidate = mapped.Value;
                if (candidate != null && candidate.IsActive() && candidate.MountAgent == mount)
                {
                    riderHostIndex = mapped.Key;
                    riderAgent = candidate;
                    return true;
                }
            }

            riderHostIndex = 0;
            riderAgent = null;
            return false;
        }

        /// <summary>
        /// Sends a damage request for a local hit on a non-player victim and returns true only once
        /// the packet has been handed to the client transport. Every rejected gate, and any
        /// exception while serializing or sending, returns false without side effects beyond the
        /// log.
        /// </summary>
        private bool TrySendClientDamageRequest(
            Agent victim,
            Agent affectorAgent,
            ushort victimHostIndex,
            in Blow blow,
            bool localFatal)
        {
            if (!CanLocalPeerSendBattleDamagePackets)
            {
                return false;
            }

            if (_localMainPseudoDead)
            {
                return false;
            }

            if (blow.InflictedDamage <= 0)
            {
                return false;
            }
            if (!IsLocalClientPlayerDamageAffector(affectorAgent))
            {
                return false;
            }
            // A hit on the remote player's own agent is left to TrySendClientPlayerBlowRequest,
            // unless spectator battle control is active, in which case it is sent here as ordinary
            // damage.
            if (TryGetRemotePlayerAgent(out Agent remotePlayerAgent, out ushort remotePlayerHostIndex) &&
                victim == remotePlayerAgent &&
                victimHostIndex == remotePlayerHostIndex &&
                !IsSpectatorBattleControlActive)
            {
                return false;
            }

            // Damage to the local player, by either reference to it, is never reported from this
            // side.
            Agent localPlayer = Mission.Current?.MainAgent ?? _ourHeroAgent;
            if (localPlayer == null || victim == localPlayer || victim == _ourHeroAgent)
            {
                return false;
            }
            // The victim must be an enemy, be on the opposite side in a friendly PvP duel, or be
            // the hideout boss after its dialog has ended.
            if (!AreEnemiesOrFriendlyPvpOppositeSides(victim, localPlayer) &&
                !ShouldAllowClientHideoutBossDamage(victim, localPlayer))
            {
                return false;
            }

            ushort affectorHostIndex = GetHostIndexForLocalDamageAffector(affectorAgent);
            // An affector without a host index cannot be named to the host, so no packet is built.
            if (affectorHostIndex == ushort.MaxValue)
            {
                return false;
            }

            try
            {
                // The sequence increments before serialization, so a failed send still consumes a
                // number. Damage is clamped to zero or more, and the damage type travels as a
                // byte.
                BattleClientDamagePacket packet = new BattleClientDamagePacket
                {
                    SequenceNumber = unchecked(++_clientDamageSequence),
                    AffectorAgentIndex = affectorHostIndex,
                    VictimAgentIndex = victimHostIndex,
                    Damage = Math.Max(0f, blow.InflictedDamage),
                    DamageType = (byte)blow.DamageType,
                    LocalFatal = localFatal
                };
                byte[] payload = PacketSerializer.SerializeSpNativeBattleClientDamage(packet);
                CoopSession.Client.SendRawReliableUnordered(payload);
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE DAMAGE] sent seq={packet.SequenceNumber} " +
                    $"affectorHostIdx={packet.AffectorAgentIndex} victimHostIdx={packet.VictimAgentIndex} " +
                    $"damage={packet.Damage:F1} type={(DamageTypes)packet.DamageType} localFatal={packet.LocalFatal}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE DAMAGE] send failed victimHostIdx={victimHostIndex}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true only inside an SP-native battle after the client has seen the boss dialog
        /// end, when the victim is not the local player, the player and enemy teams exist and
        /// differ, the local player is on the player-side team and the victim is on the mission's
        /// player-enemy team.
        /// </summary>
        private static bool ShouldAllowClientHideoutBossDamage(Agent victim, Agent localPlayer)
        {
            // Boss damage is only permitted once the boss dialog has ended.
            if (!CoopSession.InSpNativeBattle)
            {
                return false;
            }
            if (!HideoutStageSyncBehavior.ClientObservedBossDialogEnd)
            {
                return false;
            }

            Mission mission = Mission.Current;
            if (mission == null || victim == null || localPlayer == null)
            {
                return false;
            }
            if (victim == localPlayer || victim == mission.MainAgent)
            {
                return false;
            }

            // When the mission has no player team, the local player's own team stands in for it,
            // so the final team check passes as long as that team exists.
            Team localSideTeam = mission.PlayerTeam ?? localPlayer.Team;
            Team bossTeam = mission.PlayerEnemyTeam;
            if (localSideTeam == null || bossTeam == null || bossTeam == localSideTeam)
            {
                return false;
            }

            return localPlayer.Team == localSideTeam && victim.Team == bossTeam;
        }

        /// <summary>
        /// Decides whether a hit between two agents counts as hostile. The engine's enemy check
        /// comes first. If it returns false or throws, the exception is only logged and the
        /// opposite-side rule applies, but only during a friendly PvP duel. For example, an
        /// attacker-side agent hitting a defender-side agent during a duel gives true even when the
        /// engine does not call them enemies.
        /// </summary>
        private static bool AreEnemiesOrFriendlyPvpOppositeSides(Agent first, Agent second)
        {
            if (first == null || second == null)
            {
                return false;
            }

            try
            {
                if (first.IsEnemyOf(second))
                {
                    return true;
                }
            }
            catch (Exception ex) { DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE DAMAGE] enemy side check failed: {ex.GetType().Name}: {ex.Message}"); }

            // An agent without a team counts as side None, which fails the side rule below.
            BattleSideEnum firstSide = first.Team?.Side ?? BattleSideEnum.None;
            BattleSideEnum secondSide = second.Team?.Side ?? BattleSideEnum.None;
            return CoopSession.InFriendlyPvpDuel &&
                firstSide != BattleSideEnum.None &&
                secondSide != BattleSideEnum.None &&
                firstSide != secondSide;
        }

        /// <summary>
        /// Handles a local hit on the remote player's agent and returns true only when the
        /// authoritative blow was sent. It is gated on permission to send battle control packets
        /// rather than damage packets. Both the presentation and the blow packet carry the same
        /// sequence number.
        /// </summary>
        private bool TrySendClientPlayerBlowRequest(
            Agent victim,
            Agent affectorAgent,
            ushort victimHostIndex,
            in Blow blow,
            in AttackCollisionData attackCollisionData,
            bool localFatal,
            float healthAfterLocalHit)
        {
            if (!CanLocalPeerSendBattleControlPackets)
            {
                return false;
            }
            if (_localMainPseudoDead)
            {
                return false;
            }

            // Only hits on the remote player's agent take this path.
            if (blow.InflictedDamage <= 0)
            {
                return false;
            }
            if (!IsLocalClientPlayerDamageAffector(affectorAgent))
            {
                return false;
            }
            if (!TryGetRemotePlayerAgent(out Agent remotePlayerAgent, out ushort remotePlayerHostIndex))
            {
                return false;
            }
            if (victim != remotePlayerAgent || victimHostIndex != remotePlayerHostIndex)
            {
                return false;
            }

            ushort affectorHostIndex = GetHostIndexForLocalDamageAffector(affectorAgent);
            if (affectorHostIndex == ushort.MaxValue)
            {
                return false;
            }

            // A hit made by a mount with a rider is credited to the rider, both in the enemy check
            // and in the packets.
            Agent requestAttacker = affectorAgent.IsMount && affectorAgent.RiderAgent != null
                ? affectorAgent.RiderAgent
                : affectorAgent;
            // If the enemy check throws, the agents count as not enemies, which sends only the
            // presentation and restores the victim's health.
            bool enemiesAtSend;
            try { enemiesAtSend = victim.IsEnemyOf(requestAttacker); }
            catch { enemiesAtSend = false; }

            try
            {
                // The presentation packet is sent for every such hit; the authoritative
                // blow only during a friendly PvP duel between enemies.
                ushort presentationSequence = unchecked(++_clientPlayerBlowSequence);
                // The sequence incremented above is passed to both packet builders, so the two
                // packets for one hit share it.
                BattlePlayerBlowPresentationPacket presentationRequest = BattleBlowReplayer.BuildPresentationPacket(
                    1,
                    0,
                    affectorHostIndex,
                    victimHostIndex,
                    requestAttacker,
                    victim,
                    presentationSequence,
                    blow,
                    attackCollisionData);
                byte[] presentationPayload = PacketSerializer
                    .SerializeSpNativeBattlePlayerBlowPresentation(presentationRequest);
                // The presentation goes unreliably, while the authoritative blow below goes
                // reliably.
                CoopSession.Client.SendRawUnreliable(presentationPayload);
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] sent client->host seq={presentationRequest.SequenceNumber} " +
                    $"attackerHostIdx={presentationRequest.AttackerAgentIndex} victimHostIdx={presentationRequest.VictimAgentIndex} " +
                    $"sourceDamage={presentationRequest.SourceDamage} pvp={CoopSession.InFriendlyPvpDuel} enemies={enemiesAtSend}");

                if (!CoopSession.InFriendlyPvpDuel || !enemiesAtSend)
                {
                    // Without an authoritative blow the local hit is visual only, so its health loss is undone.
                    RestoreVisualOnlyPlayerHit(
                        victim,
                        victimHostIndex,
                        healthAfterLocalHit,
                        blow.InflictedDamage,
                        "client->host");
                    return false;
                }

                // Reached only in a friendly PvP duel with the attacker and victim enemies at send
                // time.
                BattlePlayerBlowPacket packet = BuildPlayerBlowPacket(
                    1,
                    0,
                    affectorHostIndex,
                    victimHostIndex,
                    requestAttacker,
                    victim,
                    presentationSequence,
                    blow,
                    attackCollisionData,
                    localFatal);
                byte[] payload = PacketSerializer.SerializeSpNativeBattlePlayerBlow(packet);
                CoopSession.Client.SendRawReliableUnordered(payload);
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PVP-BLOW] sent client->host seq={packet.SequenceNumber} " +
                    $"battleId={packet.BattleId ?? "(none)"} attackerHostIdx={packet.AttackerAgentIndex} " +
                    $"victimHostIdx={packet.VictimAgentIndex} damage={packet.InflictedDamage} " +
                    $"type={(DamageTypes)packet.DamageType} localFatal={packet.LocalFatal}");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PVP-BLOW] send failed victimHostIdx={victimHostIndex}: {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Undoes the health loss of a hit that the host will not apply. It adds the damage back,
        /// capped at the health limit and floored at 1. For example, with limit 100, 90 left and 20
        /// damage it gives 100, and with -5 left and 3 damage it gives 1. The result is also stored
        /// as the agent's authoritative health.
        /// </summary>
        private void RestoreVisualOnlyPlayerHit(
            Agent victim,
            ushort victimHostIndex,
            float healthAfterLocalHit,
            int inflictedDamage,
            string direction)
        {
            if (victim == null)
            {
                return;
            }

            try
            {
                float restoredHealth = Math.Max(
                    1f,
                    Math.Min(victim.HealthLimit, healthAfterLocalHit + Math.Max(0, inflictedDamage)));
                victim.Health = restoredHealth;
                _authoritativeHealthByAgent[victim] = restoredHealth;
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] restored visual-only hit direction={direction} " +
                    $"victimHostIdx={victimHostIndex} localIdx={victim.Index} damage={inflictedDamage} " +
                    $"healthAfterLocal={healthAfterLocalHit:F1}/{victim.HealthLimit:F1} restoreHealth={restoredHealth:F1}");
            }
            catch (Exception exception)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] visual-only restore failed direction={direction} " +
                    $"victimHostIdx={victimHostIndex}: {exception.GetType().Name}: {exception.Message}");
            }
        }

        /// <summary>
        /// Applies a host-sent blow presentation to the local main agent. The checks run in order:
        /// client role and not spectator, in an SP-native battle, not pseudo-dead, matching battle
        /// id, not stale or duplicate, expected player ids, a live local main whose host index
        /// matches the victim, and a live remote host agent matching the attacker. The first failed
        /// check drops the packet, with a log line from the battle id check onward.
        /// </summary>
        public void HandleHostPlayerBlowPresentation(BattlePlayerBlowPresentationPacket packet)
        {
            if (!CoopSession.IsClient || CoopSession.IsSpectator)
            {
                return;
            }
            if (!CoopSession.InSpNativeBattle)
            {
                return;
            }
            if (_localMainPseudoDead)
            {
                return;
            }

            // Battle ids are compared ordinally, and an empty id on either side drops the packet,
            // so packets from another battle are never replayed.
            string currentBattleId = CoopSession.SpNativeBattleId ?? "";
            if (string.IsNullOrEmpty(packet.BattleId) ||
                string.IsNullOrEmpty(currentBattleId) ||
                !string.Equals(packet.BattleId, currentBattleId, StringComparison.Ordinal))
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] drop stale battleId={packet.BattleId} " +
                    $"current={currentBattleId} seq={packet.SequenceNumber}");
                return;
            }
            if (IsHostPlayerBlowPresentationAlreadySeen(packet.SequenceNumber))
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] drop stale/duplicate host seq={packet.SequenceNumber} " +
                    $"last={_lastAppliedHostPlayerBlowPresentationSequence}");
                return;
            }
            // These ids are the reverse of the 1 and 0 this client passes when building its own
            // requests.
            if (packet.AttackerPlayerId != 0 ||
                packet.VictimPlayerId != 1)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] drop wrong players seq={packet.SequenceNumber} " +
                    $"attacker={packet.AttackerPlayerId} victim={packet.VictimPlayerId}");
                return;
            }

            Agent localMainAgent = Mission.Current?.MainAgent ?? _ourHeroAgent;
            if (localMainAgent == null || !localMainAgent.IsActive())
            {
                DiagnosticLog2.WriteLine($"[CLIENT SPNATIVE PLAYER-REACTION] drop missing local main seq={packet.SequenceNumber}");
                return;
            }
            if (!_hostIndexByAgent.TryGetValue(localMainAgent, out ushort localHostIndex) ||
                localHostIndex != packet.VictimAgentIndex)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] drop victim index mismatch seq={packet.SequenceNumber} " +
                    $"packetVictim={packet.VictimAgentIndex} localMainHostIdx={(_hostIndexByAgent.TryGetValue(localMainAgent, out ushort currentHostIndex) ? currentHostIndex.ToString() : "none")}");
                return;
            }
            if (!TryGetRemotePlayerAgent(out Agent hostPlayerAgent, out ushort hostPlayerIndex) ||
                hostPlayerIndex != packet.AttackerAgentIndex ||
                hostPlayerAgent == null || !hostPlayerAgent.IsActive() || hostPlayerAgent == localMainAgent)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] drop missing host player affector seq={packet.SequenceNumber} " +
                    $"attackerHostIdx={packet.AttackerAgentIndex}");
                return;
            }
            // A hit the local simulation has just reacted to is not replayed again, but its
            // sequence is still recorded so the damage-packet path will not replay it either.
            if (RecentlySuppressedHostRepresentationHitOnLocalMain())
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] skip seq={packet.SequenceNumber} " +
                    "reason=local-sim-already-reacted");
                _hostPlayerBlowPresentationSequenceSeen = true;
                _lastAppliedHostPlayerBlowPresentationSequence = packet.SequenceNumber;
                return;
            }
            // The sequence is recorded before the replay, so a failed replay is logged and not
            // retried.
            _hostPlayerBlowPresentationSequenceSeen = true;
            _lastAppliedHostPlayerBlowPresentationSequence = packet.SequenceNumber;

            if (!BattleBlowReplayer.TryReplayBlow(
                    "CLIENT",
                    localMainAgent,
                    hostPlayerAgent,
                    packet,
                    out string failure))
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] apply failed seq={packet.SequenceNumber} reason={failure}");
            }
        }

        /// <summary>
        /// True when the last suppressed hit on the local main was between 0 and 0.35 seconds ago.
        /// For example, suppressed at 12.0 gives true at 12.2 and false at 12.5, and a recorded
        /// time later than now gives false. With no mission, the -1000 fallback makes the
        /// difference negative for any recorded time above -1000.
        /// </summary>
        private bool RecentlySuppressedHostRepresentationHitOnLocalMain()
        {
            float time = Mission.Current?.CurrentTime ?? -1000f;
            return time - _lastSuppressedHostRepresentationHitOnLocalMainTime >= 0f &&
                   time - _lastSuppressedHostRepresentationHitOnLocalMainTime <= 0.35f;
        }

        /// <summary>
        /// Before any sequence is recorded, every packet is accepted. After that, a packet is
        /// rejected if it equals the last applied sequence or if IsSequenceStale judges it older.
        /// </summary>
        private bool IsHostPlayerBlowPresentationAlreadySeen(ushort sequenceNumber)
        {
            return _hostPlayerBlowPresentationSequenceSeen &&
                   (sequenceNumber == _lastAppliedHostPlayerBlowPresentationSequence ||
                    IsSequenceStale(sequenceNumber, _lastAppliedHostPlayerBlowPresentationSequence));
        }

        /// <summary>
        /// Replays the host player's blow reaction from a reliable damage packet, converted to
        /// presentation form. It uses the same sequence bookkeeping and suppression window as
        /// HandleHostPlayerBlowPresentation, so whichever packet arrives first drives the reaction.
        /// </summary>
        private void TryApplyHostPlayerBlowReactionFromDamagePacket(
            Agent victim,
            Agent affector,
            BattlePlayerBlowPacket packet)
        {
            // The reaction is replayed from the damage packet only when its paired
            // presentation packet has not been applied yet.
            if (IsHostPlayerBlowPresentationAlreadySeen(packet.SequenceNumber))
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] skip from-damage seq={packet.SequenceNumber} " +
                    "reason=presentation-already-applied");
                return;
            }
            if (RecentlySuppressedHostRepresentationHitOnLocalMain())
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] skip from-damage seq={packet.SequenceNumber} " +
                    "reason=local-sim-already-reacted");
                _hostPlayerBlowPresentationSequenceSeen = true;
                _lastAppliedHostPlayerBlowPresentationSequence = packet.SequenceNumber;
                return;
            }
            // Conversion happens before the sequence is recorded, so an exception here leaves the
            // sequence unrecorded.
            BattlePlayerBlowPresentationPacket presentationPacket = BattleBlowReplayer.ToPresentationPacket(packet);
            // As on the presentation path, the sequence is recorded before replaying, so a failure
            // is logged but the presentation packet for the same sequence will be dropped.
            _hostPlayerBlowPresentationSequenceSeen = true;
            _lastAppliedHostPlayerBlowPresentationSequence = packet.SequenceNumber;
            if (!BattleBlowReplayer.TryReplayBlow(
                    "CLIENT",
                    victim,
                    affector,
                    presentationPacket,
                    out string failure))
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE PLAYER-REACTION] apply from-damage failed seq={packet.SequenceNumber} reason={failure}");
            }
        }
    }
}
