/*
 * Turns melee hits into network packets and replays them on the host, and holds the host's copy of
 * the client's agent in place when the client stops. BuildPlayerBlowPacket flattens a native Blow
 * and its collision data into a BattlePlayerBlowPacket, and ApplySyntheticPlayerBlow rebuilds and
 * registers a Blow from that packet. Both use the same fallbacks for direction, position, body
 * part, strike type and attack type, so a packet decodes to what was encoded.
 * PushClientTransformSample buffers timestamped position and facing samples, and
 * TryGetClientPlaybackTransform picks or blends one and sets _pendingPlaybackStopped.
 * ApplyClientProxyStoppedClamp reads that flag, with _clientProxyStoppedClampActive tracking
 * transitions, so the settle pulse and the release each run once per stop.
 */
using BannerlordTogether;
using Battle2 = TestCommands;
using BattlePacketFactory = Spectating;
using Logger = Diagnostics;
using System;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// HOST-side mission behavior for SpNativeBattle.
    /// Keeps the CLIENT's proxy agent under replicated control, replays player
    /// blows and holds the proxy in place while the client is stopped.
    /// </summary>
    public sealed partial class SpNativeBattleHostMissionBehavior : MissionLogic
    {
        /// <summary>
        /// Registers a hit on a mount that is big enough to take all of its health, so the mount
        /// goes down through the normal blow path. isKilled only picks the damage type: Cut when
        /// true, Blunt otherwise.
        /// </summary>
        private static void ApplySyntheticMountDownBlow(Agent mount, Agent affectorAgent, bool isKilled)
        {
            // Takes the larger of current health and health limit, adds 1, and rounds up, so the
            // hit exceeds both. Example: Health 80.3, HealthLimit 100 gives ceil(101) = 101.
            int damage = Math.Max(1, (int)Math.Ceiling(Math.Max(mount.Health, mount.HealthLimit) + 1f));
            DamageTypes damageType = isKilled ? DamageTypes.Cut : DamageTypes.Blunt;
            BoneBodyPartType bodyPart = BoneBodyPartType.Chest;

            Blow blow = new Blow(affectorAgent.Index)
            {
                DamageType = damageType,
                BoneIndex = mount.Monster.HeadLookDirectionBoneIndex,
                VictimBodyPart = bodyPart,
                GlobalPosition = mount.Position,
                BaseMagnitude = damage,
                InflictedDamage = damage,
                SwingDirection = affectorAgent.LookDirection,
                Direction = affectorAgent.LookDirection,
                DamageCalculated = true,
            };
            // Lifts the hit point from the feet to mid-body at half the eye height, with a floor
            // of 0.5. Eye height 1.6 adds 0.8, and eye height 0.6 adds 0.5 instead of 0.3.
            blow.GlobalPosition.z += Math.Max(0.5f, mount.GetEyeGlobalHeight() * 0.5f);
            // Marks the weapon record as a melee blow with no item and -1 slot indices, because
            // this hit has no real weapon behind it.
            blow.WeaponRecord.FillAsMeleeBlow(null, null, -1, -1);

            // Builds the collision data with the same damage type, bone and body part as the blow,
            // so RegisterBlow sees one consistent hit. The victim's own velocity is passed in.
            AttackCollisionData attackCollisionData = AttackCollisionData.GetAttackCollisionDataForDebugPurpose(
                false, false, false, true, false, false, false, false, false, false, false, false,
                CombatCollisionResult.StrikeAgent,
                -1, 0,
                (int)damageType,
                blow.BoneIndex,
                bodyPart,
                -1,
                Agent.UsageDirection.AttackLeft,
                -1,
                CombatHitResultFlags.NormalHit,
                0.5f, 1f, 0f, 0f, 0f, 0f, 0f, 0f,
                Vec3.Up,
                blow.Direction,
                blow.GlobalPosition,
                Vec3.Zero,
                Vec3.Zero,
                mount.Velocity,
                Vec3.Up);

            // Writes the breadcrumb before RegisterBlow, so it is recorded even if registration
            // throws.
            Battle2.NativeBreadcrumbs.LogCall("host", "MountDown.RegisterBlow", mount, null,
                $"damage={blow.InflictedDamage} owner={blow.OwnerId}", true);
            mount.RegisterBlow(blow, ref attackCollisionData);
        }

        /// <summary>
        /// Registers a chest hit for a damage amount reported by the client. It has the same shape
        /// as the mount-down blow, but damage and damage type come from the caller.
        /// </summary>
        private static void ApplySyntheticClientDamageBlow(
            Agent victim,
            Agent affectorAgent,
            float damage,
            DamageTypes damageType)
        {
            // Rounds up and sets a floor of 1, so every reported hit lands. 12.2 becomes 13, while
            // 0 or a negative value becomes 1.
            int inflictedDamage = Math.Max(1, (int)Math.Ceiling(damage));
            BoneBodyPartType bodyPart = BoneBodyPartType.Chest;

            Blow blow = new Blow(affectorAgent.Index)
            {
                DamageType = damageType,
                BoneIndex = victim.Monster.HeadLookDirectionBoneIndex,
                VictimBodyPart = bodyPart,
                GlobalPosition = victim.Position,
                BaseMagnitude = inflictedDamage,
                InflictedDamage = inflictedDamage,
                SwingDirection = affectorAgent.LookDirection,
                Direction = affectorAgent.LookDirection,
                DamageCalculated = true,
            };
            blow.GlobalPosition.z += Math.Max(0.5f, victim.GetEyeGlobalHeight() * 0.5f);
            blow.WeaponRecord.FillAsMeleeBlow(null, null, -1, -1);

            AttackCollisionData attackCollisionData = AttackCollisionData.GetAttackCollisionDataForDebugPurpose(
                false, false, false, true, false, false, false, false, false, false, false, false,
                CombatCollisionResult.StrikeAgent,
                -1, 0,
                (int)damageType,
                blow.BoneIndex,
                bodyPart,
                -1,
                Agent.UsageDirection.AttackLeft,
                -1,
                CombatHitResultFlags.NormalHit,
                0.5f, 1f, 0f, 0f, 0f, 0f, 0f, 0f,
                Vec3.Up,
                blow.Direction,
                blow.GlobalPosition,
                Vec3.Zero,
                Vec3.Zero,
                victim.Velocity,
                Vec3.Up);

            Battle2.NativeBreadcrumbs.LogCall("host", "ClientDamage.RegisterBlow", victim, null,
                $"damage={blow.InflictedDamage} owner={blow.OwnerId}", true);
            victim.RegisterBlow(blow, ref attackCollisionData);
        }

        /// <summary>
        /// Packs a blow that happened on this machine into a packet that ApplySyntheticPlayerBlow
        /// can replay. Every field is sanitized here, so the receiver gets unit directions, a
        /// usable position and known enum values.
        /// </summary>
        private static BattlePlayerBlowPacket BuildPlayerBlowPacket(
            byte attackerPlayerId,
            byte victimPlayerId,
            Agent attackerAgent,
            Agent victimAgent,
            ushort sequenceNumber,
            in Blow blow,
            in AttackCollisionData attackCollisionData,
            bool localFatal)
        {
            // Direction falls back to the attacker's look direction, and swing then falls back to
            // that normalized direction. Both are unit length or Vec3.Forward.
            Vec3 direction = NormalizeOrFallback(blow.Direction, attackerAgent.LookDirection);
            Vec3 swing = NormalizeOrFallback(blow.SwingDirection, direction);
            Vec3 globalPosition = blow.GlobalPosition;
            // A position at or near the world origin is treated as unset and replaced with the
            // victim's mid-body point, computed the same way as in the synthetic blows.
            if (globalPosition.LengthSquared <= ClientStoppedInputThresholdSquared)
            {
                globalPosition = victimAgent.Position;
                globalPosition.z += Math.Max(0.5f, victimAgent.GetEyeGlobalHeight() * 0.5f);
            }

            // If the blow has no body part, the one from collision data is used. Anything outside
            // Head..Legs becomes Chest.
            BoneBodyPartType bodyPart = blow.VictimBodyPart == BoneBodyPartType.None
                ? attackCollisionData.VictimHitBodyPart
                : blow.VictimBodyPart;
            if (!IsKnownBodyPart(bodyPart))
            {
                bodyPart = BoneBodyPartType.Chest;
            }

            // Only Thrust is kept and every other strike type becomes Swing, matching
            // DecodeStrikeType on the receiving side.
            StrikeType strikeType = blow.StrikeType == StrikeType.Thrust
                ? StrikeType.Thrust
                : StrikeType.Swing;
            // Attack types outside Standard..Collision become Standard, matching DecodeAttackType.
            AgentAttackType attackType = IsKnownAttackType(blow.AttackType)
                ? blow.AttackType
                : AgentAttackType.Standard;
            DamageTypes damageType = blow.DamageType;

            // A missing battle id is sent as an empty string. Negative agent indices are clamped
            // to 0 before the ushort cast, and magnitude, stun and damage have a floor of 0.
            return new BattlePlayerBlowPacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? string.Empty,
                SequenceNumber = sequenceNumber,
                AttackerPlayerId = attackerPlayerId,
                VictimPlayerId = victimPlayerId,
                AttackerAgentIndex = (ushort)Math.Max(0, attackerAgent.Index),
                VictimAgentIndex = (ushort)Math.Max(0, victimAgent.Index),
                GlobalX = globalPosition.x,
                GlobalY = globalPosition.y,
                GlobalZ = globalPosition.z,
                DirectionX = direction.x,
                DirectionY = direction.y,
                DirectionZ = direction.z,
                SwingX = swing.x,
                SwingY = swing.y,
                SwingZ = swing.z,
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
        /// Rebuilds a Blow from a packet and registers it on the victim, with affectorAgent as its
        /// owner. role only labels the breadcrumb.
        /// </summary>
        private static void ApplySyntheticPlayerBlow(
            string role,
            Agent victim,
            Agent affectorAgent,
            BattlePlayerBlowPacket packet)
        {
            // Damage has a floor of 1 here, so a packet carrying 0 still produces a 1-point hit.
            int inflictedDamage = Math.Max(1, packet.InflictedDamage);
            DamageTypes damageType = (DamageTypes)packet.DamageType;
            // The decoders apply the same fallbacks as BuildPlayerBlowPacket, so a value that
            // survived encoding comes back unchanged.
            StrikeType strikeType = DecodeStrikeType(packet.StrikeType);
            AgentAttackType attackType = DecodeAttackType(packet.AttackType);
            BoneBodyPartType bodyPart = DecodeBodyPart(packet.VictimBodyPart);

            // Directions and position are normalized and defaulted exactly as on the encoding
            // side, because a packet may carry zero vectors.
            Vec3 direction = NormalizeOrFallback(new Vec3(packet.DirectionX, packet.DirectionY, packet.DirectionZ), affectorAgent.LookDirection);
            Vec3 swing = NormalizeOrFallback(new Vec3(packet.SwingX, packet.SwingY, packet.SwingZ), direction);
            Vec3 globalPosition = new Vec3(packet.GlobalX, packet.GlobalY, packet.GlobalZ);
            if (globalPosition.LengthSquared <= ClientStoppedInputThresholdSquared)
            {
                globalPosition = victim.Position;
                globalPosition.z += Math.Max(0.5f, victim.GetEyeGlobalHeight() * 0.5f);
            }

            // Magnitude and stun period are not used raw. They are derived through
            // BattleBlowReplayer from the packet values and the final inflicted damage.
            float baseMagnitude = BattlePacketFactory.BattleBlowReplayer.ClampBaseMagnitude(packet.BaseMagnitude, inflictedDamage);
            float defenderStunPeriod = BattlePacketFactory.BattleBlowReplayer.ComputeStunPeriod(packet.DefenderStunPeriod, packet.BaseMagnitude, inflictedDamage);
            BlowFlags blowFlags = (BlowFlags)packet.BlowFlags;
            // When the replayed hit carries a stun, ShrugOff is removed, so the flags do not mark
            // the hit as shrugged off while also applying a stun.
            if (defenderStunPeriod > 0f)
            {
                blowFlags &= ~BlowFlags.ShrugOff;
            }

            Blow blow = new Blow(affectorAgent.Index)
            {
                DamageType = damageType,
                BoneIndex = packet.BoneIndex,
                VictimBodyPart = bodyPart,
                GlobalPosition = globalPosition,
                BaseMagnitude = baseMagnitude,
                InflictedDamage = inflictedDamage,
                SwingDirection = swing,
                Direction = direction,
                DefenderStunPeriod = defenderStunPeriod,
                StrikeType = strikeType,
                AttackType = attackType,
                BlowFlag = blowFlags,
                DamageCalculated = true
            };
            // Marks the weapon record as a melee blow with no item, as the other synthetic blows
            // do.
            blow.WeaponRecord.FillAsMeleeBlow(null, null, -1, -1);

            // Unlike the fixed synthetic blows, this collision data follows the packet. One flag
            // is set for a non-standard attack type and another for thrust. Strike type, damage
            // type, bone, body part and stun period are passed in, and the attack direction comes
            // from the swing vector.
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
                -1, (int)strikeType, (int)damageType,
                packet.BoneIndex,
                bodyPart,
                -1,
                ToAttackDirection(swing, affectorAgent),
                -1,
                CombatHitResultFlags.NormalHit,
                0.5f, 0.5f, 0f, defenderStunPeriod, 0f, 0f, 0f, 0f,
                Vec3.Up, swing, globalPosition, Vec3.Zero, Vec3.Zero, victim.Velocity, Vec3.Up);

            // The breadcrumb records sequence number, damage, owner, magnitude, stun and flags, so
            // a replayed hit can be matched to its packet.
            Battle2.NativeBreadcrumbs.LogCall(role, "PlayerBlow.RegisterBlow", victim, null,
                $"seq={packet.SequenceNumber} damage={blow.InflictedDamage} owner={blow.OwnerId} " +
                $"baseMag={blow.BaseMagnitude:F1} stun={blow.DefenderStunPeriod:F2} flags={blow.BlowFlag}", true);
            victim.RegisterBlow(blow, ref attackCollisionData);
        }

        /// <summary>
        /// Maps a swing vector to one of the four attack directions relative to where the attacker
        /// faces, using only the horizontal plane.
        /// </summary>
        private static Agent.UsageDirection ToAttackDirection(Vec3 swingDirection, Agent affectorAgent)
        {
            Vec2 swing = swingDirection.AsVec2;
            // A swing with almost no horizontal part falls back to the attacker's look direction.
            // If that is also near zero, the result is AttackLeft.
            if (swing.LengthSquared < ClientStoppedInputThresholdSquared)
            {
                swing = affectorAgent.LookDirection.AsVec2;
            }
            if (swing.LengthSquared < ClientStoppedInputThresholdSquared)
            {
                return Agent.UsageDirection.AttackLeft;
            }

            Vec2 forward = affectorAgent.LookDirection.AsVec2;
            if (forward.LengthSquared < ClientStoppedInputThresholdSquared)
            {
                forward = Vec2.Forward;
            }
            // right is forward turned 90 degrees clockwise: forward (0,1) gives right (1,0). The
            // swing is not normalized, because only the comparison of the two dot products
            // matters.
            forward.Normalize();
            Vec2 right = new Vec2(forward.y, -forward.x);
            float forwardDot = Vec2.DotProduct(swing, forward);
            float rightDot = Vec2.DotProduct(swing, right);
            // The larger projection wins, and a tie goes to left/right. With forward (0,1), swing
            // (0.2,0.9) gives AttackDown, and swing (-0.8,0.1) gives AttackLeft.
            if (Math.Abs(forwardDot) > Math.Abs(rightDot))
            {
                return forwardDot >= 0f ? Agent.UsageDirection.AttackDown : Agent.UsageDirection.AttackUp;
            }

            return rightDot >= 0f ? Agent.UsageDirection.AttackRight : Agent.UsageDirection.AttackLeft;
        }

        /// <summary>
        /// Returns a unit vector. If value is near zero it uses fallback, and if both are near zero
        /// it returns Vec3.Forward.
        /// </summary>
        private static Vec3 NormalizeOrFallback(Vec3 value, Vec3 fallback)
        {
            if (value.LengthSquared <= ClientStoppedInputThresholdSquared)
            {
                value = fallback;
            }
            if (value.LengthSquared <= ClientStoppedInputThresholdSquared)
            {
                return Vec3.Forward;
            }

            float length = value.Length;
            if (length <= ClientStoppedInputThresholdSquared)
            {
                return Vec3.Forward;
            }

            // Divides each component by the length. (3,0,4) has length 5 and becomes (0.6,0,0.8).
            return new Vec3(value.x / length, value.y / length, value.z / length);
        }

        private static bool IsKnownBodyPart(BoneBodyPartType bodyPart)
        {
            // Treats Head through Legs as one contiguous range of the enum, so None and anything
            // outside it count as unknown.
            return bodyPart >= BoneBodyPartType.Head && bodyPart <= BoneBodyPartType.Legs;
        }

        /// <summary>
        /// Decodes the signed byte from the packet. Any value outside the known range becomes
        /// Chest, the same default the encoder uses.
        /// </summary>
        private static BoneBodyPartType DecodeBodyPart(sbyte value)
        {
            BoneBodyPartType bodyPart = (BoneBodyPartType)value;
            return IsKnownBodyPart(bodyPart) ? bodyPart : BoneBodyPartType.Chest;
        }

        /// <summary>
        /// Only the exact Thrust byte decodes to Thrust, and every other byte means Swing.
        /// </summary>
        private static StrikeType DecodeStrikeType(byte value)
        {
            return value == (byte)StrikeType.Thrust ? StrikeType.Thrust : StrikeType.Swing;
        }

        private static bool IsKnownAttackType(AgentAttackType attackType)
        {
            // Treats Standard through Collision as one contiguous range of the enum, which both
            // the encoder and the decoder rely on.
            return attackType >= AgentAttackType.Standard && attackType <= AgentAttackType.Collision;
        }

        private static AgentAttackType DecodeAttackType(byte value)
        {
            AgentAttackType attackType = (AgentAttackType)value;
            return IsKnownAttackType(attackType) ? attackType : AgentAttackType.Standard;
        }

        /// <summary>
        /// Takes movement and other non-combat bits from incoming but keeps the attack, defend and
        /// Action bits from current. Example: current AttackLeft|Forward with incoming
        /// Backward|DefendUp gives Backward|AttackLeft.
        /// </summary>
        private static Agent.MovementControlFlag MergeInputFlagsPreservingPlayerCombat(
            Agent.MovementControlFlag current,
            Agent.MovementControlFlag incoming)
        {
            const Agent.MovementControlFlag combatMask =
                Agent.MovementControlFlag.AttackLeft
                | Agent.MovementControlFlag.AttackRight
                | Agent.MovementControlFlag.AttackUp
                | Agent.MovementControlFlag.AttackDown
                | Agent.MovementControlFlag.DefendLeft
                | Agent.MovementControlFlag.DefendRight
                | Agent.MovementControlFlag.DefendUp
                | Agent.MovementControlFlag.DefendDown
                | Agent.MovementControlFlag.Action;
            return (incoming & ~combatMask) | (current & combatMask);
        }

        /// <summary>
        /// Puts the proxy, and its mount if active, under no controller and unpauses their AI. A
        /// log line is written only when a controller actually changes. A null or inactive proxy is
        /// skipped, and exceptions are logged and swallowed.
        /// </summary>
        private void EnsureClientProxyManagedPuppet()
        {
            Agent? proxy = _clientControlledAgent;
            if (proxy == null || !proxy.IsActive())
            {
                return;
            }

            try
            {
                // Checks first so that repeated calls do not rewrite the controller or flood the
                // log.
                if (proxy.Controller != AgentControllerType.None)
                {
                    AgentControllerType previousController = proxy.Controller;
                    proxy.Controller = AgentControllerType.None;
                    Logger.DiagnosticLog2.Log(
                        $"[HOST SPNATIVE CTRL] client proxy idx={proxy.Index} " +
                        $"controller {previousController} -> {proxy.Controller} (ghost driven by replicated inputs)");
                }

                // Runs on every call, whether or not the controller changed.
                proxy.SetIsAIPaused(false);

                Agent? horse = proxy.MountAgent;
                if (horse != null && horse.IsActive())
                {
                    if (horse.Controller != AgentControllerType.None)
                    {
                        AgentControllerType previousMountController = horse.Controller;
                        horse.Controller = AgentControllerType.None;
                        Logger.DiagnosticLog2.Log(
                            $"[HOST SPNATIVE CTRL] client proxy mount idx={horse.Index} " +
                            $"controller {previousMountController} -> {horse.Controller}");
                    }

                    horse.SetIsAIPaused(false);
                }
            }
            catch (Exception ex)
            {
                Logger.DiagnosticLog2.Log(
                    $"[HOST SPNATIVE CTRL] client proxy Controller=None failed idx={proxy.Index}: {ex.Message}");
            }
        }

        /// <summary>
        /// Only does work when pending input exists and the proxy is active. Its only effect here
        /// is to reassert the proxy's controller state through EnsureClientProxyManagedPuppet.
        /// </summary>
        private void ApplyPendingInputToClientAgent()
        {
            if (!_hasPendingInput)
            {
                return;
            }
            if (_clientControlledAgent == null)
            {
                return;
            }
            if (!_clientControlledAgent.IsActive())
            {
                return;
            }

            try
            {
                EnsureClientProxyManagedPuppet();
            }
            catch (Exception e)
            {
                Logger.DiagnosticLog2.Log("[HOST SPNATIVE] ApplyPendingInput failed: " + e.Message);
            }
        }

        /// <summary>
        /// Appends one transform sample from a client packet and trims the buffer by count and by
        /// age.
        /// </summary>
        private void PushClientTransformSample(Vec3 packetPosition, float packetBodyFacing)
        {
            int count = _clientTransformSamples.Count;
            // Measures the planar jump from the newest buffered sample. With an empty buffer it is
            // 0.
            float jumpDistanceSquared = count > 0
                ? PlanarDistanceSquared(_clientTransformSamples[count - 1].Position, packetPosition)
                : 0f;
            // A sample counts as stopped only when movement input is near zero and the agent is
            // either first in the buffer or moved no more than the small sample threshold.
            bool stopped = Vec2LengthSquared(_pendingMovementInput) < ClientStoppedInputThresholdSquared
                && (count == 0 || jumpDistanceSquared <= ClientStoppedSampleMoveThresholdSquared);
            // A jump of more than 3 m clears the buffer, so playback never blends across a
            // teleport. The new sample is still added afterwards.
            if (count > 0 && jumpDistanceSquared > 3f * 3f)
            {
                _clientTransformSamples.Clear();
            }

            // Timestamps use mission time, or 0 when there is no mission.
            float nowSec = Mission?.CurrentTime ?? 0f;
            _clientTransformSamples.Add(new ClientTransformSample(
                packetPosition,
                packetBodyFacing,
                nowSec,
                stopped));

            // The count cap is applied first, then old samples are dropped by age. Age trimming
            // stops at 3 samples, so interpolation still has enough points.
            while (_clientTransformSamples.Count > ClientTransformMaxBufferedSamples)
            {
                _clientTransformSamples.RemoveAt(0);
            }
            while (_clientTransformSamples.Count > 3 && nowSec - _clientTransformSamples[0].Time > ClientTransformSampleRetentionSec)
            {
                _clientTransformSamples.RemoveAt(0);
            }
        }

        /// <summary>
        /// Picks the transform the proxy should show, and returns false only when no sample has
        /// been buffered yet. In that case position and bodyFacing keep the last pending packet
        /// values. Playback runs ClientTransformPlaybackDelaySec behind mission time so there is
        /// usually a sample on each side of the target to blend between.
        /// </summary>
        private bool TryGetClientPlaybackTransform(out Vec3 position, out float bodyFacing)
        {
            position = _pendingPosition;
            bodyFacing = _pendingBodyFacing;
            int count = _clientTransformSamples.Count;
            if (count == 0)
            {
                return false;
            }

            ClientTransformSample latest = _clientTransformSamples[count - 1];
            // Updated only when samples exist. With an empty buffer the previous stopped state is
            // kept.
            _pendingPlaybackStopped = latest.IsStopped;
            float nowSec = Mission?.CurrentTime ?? latest.Time;
            // When the client is stopped, or too few samples exist to interpolate, the newest
            // transform is used directly with no delay.
            if (latest.IsStopped || count < 3)
            {
                position = latest.Position;
                bodyFacing = latest.BodyFacing;
                _pendingPlaybackTargetAgeSec = Math.Max(0f, nowSec - latest.Time);
                return true;
            }

            // Playback targets a time ClientTransformPlaybackDelaySec in the past, so the target
            // usually falls between two buffered samples.
            float targetTime = nowSec - ClientTransformPlaybackDelaySec;
            ClientTransformSample first = _clientTransformSamples[0];
            // If the target is older than every sample, the oldest one is held.
            if (targetTime <= first.Time)
            {
                position = first.Position;
                bodyFacing = first.BodyFacing;
                _pendingPlaybackTargetAgeSec = Math.Max(0f, nowSec - first.Time);
                return true;
            }

            int nextIndex = -1;
            // Searches for the first sample at or after the target time. The search starts at
            // index 1 because the target is already known to be after sample 0.
            for (int i = 1; i < count; i++)
            {
                if (_clientTransformSamples[i].Time >= targetTime)
                {
                    nextIndex = i;
                    break;
                }
            }

            if (nextIndex < 0)
            {
                // No sample reaches the playback time yet: hold the newest transform.
                position = latest.Position;
                bodyFacing = latest.BodyFacing;
                _pendingPlaybackTargetAgeSec = Math.Max(0f, nowSec - latest.Time);
                return true;
            }

            ClientTransformSample prev = _clientTransformSamples[nextIndex - 1];
            ClientTransformSample next = _clientTransformSamples[nextIndex];
            float span = next.Time - prev.Time;
            // Blending is skipped when the span is near zero, longer than
            // ClientTransformMaxSampleIntervalSec, or covers a planar jump of more than 3 m. In
            // those cases it snaps to the later sample.
            if (span <= ClientStoppedInputThresholdSquared
                || span > ClientTransformMaxSampleIntervalSec
                || PlanarDistanceSquared(prev.Position, next.Position) > 3f * 3f)
            {
                position = next.Position;
                bodyFacing = next.BodyFacing;
                _pendingPlaybackTargetAgeSec = Math.Max(0f, nowSec - next.Time);
                return true;
            }

            // Example: prev at 10.00 s, next at 10.10 s and target 10.04 s give a blend of 0.4.
            // The clamp keeps it within 0..1.
            float blend = Math.Max(0f, Math.Min(1f, (targetTime - prev.Time) / span));
            position = Lerp(prev.Position, next.Position, blend);
            bodyFacing = LerpAngleRadians(prev.BodyFacing, next.BodyFacing, blend);
            // Here the age is measured to the target time, not to a sample, because the result
            // sits between two samples.
            _pendingPlaybackTargetAgeSec = Math.Max(0f, nowSec - targetTime);
            return true;
        }

        private void ApplyClientTransformPlayback()
        {
        }

        /// <summary>
        /// While playback is stopped, each call zeroes input, clears movement and gait bits, limits
        /// speed to 0, and applies the scripted hold to the rider and its active mount. The mount's
        /// movement flags are cleared completely. When stopped ends, the hold is released and -1 is
        /// written to both speed limits.
        /// </summary>
        private void ApplyClientProxyStoppedClamp(Agent agent, Agent? mount)
        {
            if (_pendingPlaybackStopped)
            {
                // The settle pulse runs only on the first stopped frame, because the active flag
                // is set only at the end of that branch.
                if (!_clientProxyStoppedClampActive)
                {
                    ApplyClientProxyStopSettlePulse(agent, mount);
                }
                agent.MovementInputVector = Vec2.Zero;
                agent.MovementFlags = ClearMoveFlags(agent.MovementFlags);
                agent.EventControlFlags = ClearGaitEventFlags(agent.EventControlFlags);
                Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxyStopped.SetMaximumSpeedLimit(0)", agent, null, "", true);
                agent.SetMaximumSpeedLimit(0f, false);
                if (mount != null && mount.IsActive())
                {
                    mount.MovementInputVector = Vec2.Zero;
                    mount.MovementFlags = 0;
                    mount.EventControlFlags = ClearGaitEventFlags(mount.EventControlFlags);
                    Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxyStopped.Mount.SetMaximumSpeedLimit(0)", mount, null, "", true);
                    mount.SetMaximumSpeedLimit(0f, false);
                }
                ApplyClientProxyStoppedScriptedHold(agent, mount);
                if (!_clientProxyStoppedClampActive)
                {
                    Logger.DiagnosticLog2.Log(
                        $"[HOST SPNATIVE INPUT-STOP] clamp speed+anim idx={agent.Index} " +
                        $"pos=({_pendingPosition.x:F1},{_pendingPosition.y:F1},{_pendingPosition.z:F1})");
                    _clientProxyStoppedClampActive = true;
                }
                return;
            }

            // Release runs once. The flag is cleared afterwards, so later moving frames skip this
            // block.
            if (_clientProxyStoppedClampActive)
            {
                ReleaseClientProxyStoppedScriptedHold(agent, mount);
                Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxyStopped.SetMaximumSpeedLimit(-1)", agent, null, "", true);
                agent.SetMaximumSpeedLimit(-1f, false);
                if (mount != null && mount.IsActive())
                {
                    Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxyStopped.Mount.SetMaximumSpeedLimit(-1)", mount, null, "", true);
                    mount.SetMaximumSpeedLimit(-1f, false);
                }
                Logger.DiagnosticLog2.Log(
                    $"[HOST SPNATIVE INPUT-STOP] release speed idx={agent.Index}");
                _clientProxyStoppedClampActive = false;
            }
        }

        /// <summary>
        /// Applies only to the client's proxy, compared by reference. Velocity stays suppressed
        /// while playback is stopped or the clamp has not yet been released.
        /// </summary>
        private bool ShouldSuppressClientProxyVelocityForBroadcast(Agent agent)
        {
            return _clientControlledAgent != null
                && ReferenceEquals(agent, _clientControlledAgent)
                && (_pendingPlaybackStopped || _clientProxyStoppedClampActive);
        }

        /// <summary>
        /// Holds the proxy at the stop point facing the playback body facing. The target position
        /// comes from _pendingPlaybackPosition, while the scripted position is the agent's current
        /// world position.
        /// </summary>
        private void ApplyClientProxyStoppedScriptedHold(Agent agent, Agent? mount)
        {
            Vec2 position = new Vec2(_pendingPlaybackPosition.x, _pendingPlaybackPosition.y);
            Vec2 facing = Vec2.FromRotation(_pendingPlaybackBodyFacing);
            Vec3 facingDirection = new Vec3(facing.x, facing.y, 0f);
            try
            {
                // The puppet controller is set before any target or scripted call on the agent,
                // and again for the mount.
                EnsureMountedPuppetController(agent);
                Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxyStopped.SetTargetPositionAndDirection", agent, null, "", false);
                agent.SetTargetPositionAndDirection(ref position, ref facingDirection);
                WorldPosition worldPosition = agent.GetWorldPosition();
                // The final breadcrumb argument is true only on the first stopped frame, while the
                // clamp flag is still false.
                Battle2.NativeBreadcrumbs.LogCall(
                    "host",
                    "ClientProxyStopped.SetScriptedPositionAndDirection",
                    agent,
                    null,
                    "",
                    !_clientProxyStoppedClampActive);
                agent.SetScriptedPositionAndDirection(
                    ref worldPosition,
                    _pendingPlaybackBodyFacing,
                    addHumanLikeDelay: false,
                    Agent.AIScriptedFrameFlags.None);

                if (mount != null && mount.IsActive())
                {
                    EnsureMountedPuppetController(mount);
                    // The mount is held at its own current position but turned to the rider's
                    // playback facing.
                    Vec2 mountPosition = mount.Position.AsVec2;
                    Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxyStopped.Mount.SetTargetPositionAndDirection", mount, null, "", false);
                    mount.SetTargetPositionAndDirection(ref mountPosition, ref facingDirection);
                    WorldPosition mountWorldPosition = mount.GetWorldPosition();
                    Battle2.NativeBreadcrumbs.LogCall(
                        "host",
                        "ClientProxyStopped.Mount.SetScriptedPositionAndDirection",
                        mount,
                        null,
                        "",
                        !_clientProxyStoppedClampActive);
                    mount.SetScriptedPositionAndDirection(
                        ref mountWorldPosition,
                        _pendingPlaybackBodyFacing,
                        addHumanLikeDelay: false,
                        Agent.AIScriptedFrameFlags.None);
                }
            }
            catch (Exception ex)
            {
                Logger.DiagnosticLog2.Log(
                    $"[HOST SPNATIVE INPUT-STOP] scripted hold failed idx={agent.Index}: {ex.Message}");
            }
        }

        /// <summary>
        /// Undoes the scripted hold by disabling scripted movement and clearing the target frame on
        /// the rider, and on the mount if active.
        /// </summary>
        private void ReleaseClientProxyStoppedScriptedHold(Agent agent, Agent? mount)
        {
            try
            {
                Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxyStopped.DisableScriptedMovement", agent, null, "", true);
                agent.DisableScriptedMovement();
                agent.ClearTargetFrame();
                if (mount != null && mount.IsActive())
                {
                    Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxyStopped.Mount.DisableScriptedMovement", mount, null, "", true);
                    mount.DisableScriptedMovement();
                    mount.ClearTargetFrame();
                }
            }
            catch (Exception ex)
            {
                Logger.DiagnosticLog2.Log(
                    $"[HOST SPNATIVE INPUT-STOP] scripted hold release failed idx={agent.Index}: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs once when a stop begins. It clears any scripted movement, aims the rider and mount
        /// at the stop point, zeroes their input, and limits speed to 0. Planar speed is measured
        /// before and after for the log.
        /// </summary>
        private void ApplyClientProxyStopSettlePulse(Agent agent, Agent? mount)
        {
            float riderBefore = PlanarSpeed(agent.MovementVelocity);
            float mountBefore = mount != null ? PlanarSpeed(mount.MovementVelocity) : 0f;
            Vec2 stoppedTarget = new Vec2(_pendingPlaybackPosition.x, _pendingPlaybackPosition.y);
            try
            {
                Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxySettle.DisableScriptedMovement", agent, null, "", true);
                agent.DisableScriptedMovement();
                agent.ClearTargetFrame();
                Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxySettle.SetTargetPosition", agent, null, "", true);
                agent.SetTargetPosition(stoppedTarget);
                agent.MovementInputVector = Vec2.Zero;
                agent.MovementFlags = ClearMoveFlags(agent.MovementFlags);
                agent.EventControlFlags = ClearGaitEventFlags(agent.EventControlFlags);
                Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxySettle.SetMaximumSpeedLimit(0)", agent, null, "", true);
                agent.SetMaximumSpeedLimit(0f, false);

                if (mount != null && mount.IsActive())
                {
                    Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxySettle.Mount.DisableScriptedMovement", mount, null, "", true);
                    mount.DisableScriptedMovement();
                    mount.ClearTargetFrame();
                    Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxySettle.Mount.SetTargetPosition", mount, null, "", true);
                    mount.SetTargetPosition(stoppedTarget);
                    mount.MovementInputVector = Vec2.Zero;
                    mount.MovementFlags = 0;
                    mount.EventControlFlags = ClearGaitEventFlags(mount.EventControlFlags);
                    Battle2.NativeBreadcrumbs.LogCall("host", "ClientProxySettle.Mount.SetMaximumSpeedLimit(0)", mount, null, "", true);
                    mount.SetMaximumSpeedLimit(0f, false);
                }
            }
            catch (Exception ex)
            {
                Logger.DiagnosticLog2.Log(
                    $"[HOST SPNATIVE INPUT-STOP] settle pulse failed idx={agent.Index}: {ex.Message}");
                // If any step throws, the before/after log is skipped and the caller carries on
                // with the clamp.
                return;
            }

            float riderAfter = PlanarSpeed(agent.MovementVelocity);
            float mountAfter = mount != null ? PlanarSpeed(mount.MovementVelocity) : 0f;
            Logger.DiagnosticLog2.Log(
                $"[HOST SPNATIVE INPUT-STOP] settle pulse idx={agent.Index} " +
                $"riderSpeed={riderBefore:F2}->{riderAfter:F2} " +
                $"mountSpeed={mountBefore:F2}->{mountAfter:F2} " +
                $"pos=({_pendingPlaybackPosition.x:F1},{_pendingPlaybackPosition.y:F1},{_pendingPlaybackPosition.z:F1})");
        }

        /// <summary>
        /// Removes only the forward, backward, strafe and turn bits, keeping attack, defend and
        /// other bits. The mount's flags are instead zeroed completely.
        /// </summary>
        private static Agent.MovementControlFlag ClearMoveFlags(Agent.MovementControlFlag flags)
        {
            const Agent.MovementControlFlag moveMask =
                Agent.MovementControlFlag.Forward
                | Agent.MovementControlFlag.Backward
                | Agent.MovementControlFlag.StrafeRight
                | Agent.MovementControlFlag.StrafeLeft
                | Agent.MovementControlFlag.TurnRight
                | Agent.MovementControlFlag.TurnLeft;
            return flags & ~moveMask;
        }
    }
}
