/*
 * Turns a blow into a network packet and replays it on another machine as a cosmetic reaction with
 * zero damage. BuildPresentationPacket reads a live Blow, and ToPresentationPacket copies a
 * BattlePlayerBlowPacket. BuildPresentationPacket normalizes the directions, fills a missing hit
 * position and narrows the body part, strike type and attack type to a supported set.
 * TryReplayBlow then rebuilds a Blow with BuildBlow and invokes Agent's non-public HandleBlowAux
 * through reflection. ClampBaseMagnitude and ComputeStunPeriod bound the magnitude and the stun.
 * The reflected method is looked up once and cached in static fields.
 */
using System;
using System.Reflection;
using BannerlordTogether;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace Spectating
{
    internal static class BattleBlowReplayer
    {
        /// <summary>
        /// Cached result of the reflection lookup; it stays null when Agent has no such method.
        /// </summary>
        private static MethodInfo handleBlowAuxMethod;
        /// <summary>
        /// Set after the first lookup so that a failed lookup is not repeated on every blow.
        /// </summary>
        private static bool handleBlowAuxResolved;
        /// <summary>
        /// Limits the warning about a missing HandleBlowAux to one log line per process.
        /// </summary>
        private static bool handleBlowAuxWarned;

        public static BattlePlayerBlowPresentationPacket BuildPresentationPacket(
            byte attackerPlayerId,
            byte victimPlayerId,
            ushort attackerHostIndex,
            ushort victimHostIndex,
            Agent attacker,
            Agent victim,
            ushort sequence,
            in Blow blow,
            in AttackCollisionData attackCollisionData)
        {
            // Direction falls back to the attacker's look direction, and swing falls back to that
            // resolved direction; both end up as unit vectors.
            Vec3 direction = NormalizeOrFallback(blow.Direction, attacker.LookDirection);
            Vec3 swing = NormalizeOrFallback(blow.SwingDirection, direction);
            Vec3 globalPosition = blow.GlobalPosition;
            // A position with squared length at most 0.0001 counts as unset. The hit point is then
            // placed above the victim by half its eye height, and by at least 0.5.
            if (globalPosition.LengthSquared <= 0.0001f)
            {
                globalPosition = victim.Position;
                globalPosition.z += Math.Max(0.5f, victim.GetEyeGlobalHeight() * 0.5f);
            }

            // The blow's own body part wins. The collision data is used only when the blow reports
            // None, and anything outside IsSupportedBodyPart becomes Chest.
            BoneBodyPartType victimPart = blow.VictimBodyPart != BoneBodyPartType.None
                ? blow.VictimBodyPart
                : attackCollisionData.VictimHitBodyPart;
            if (!IsSupportedBodyPart(victimPart))
            {
                victimPart = BoneBodyPartType.Chest;
            }
            // Every strike type other than Thrust is sent as Swing.
            StrikeType strikeType = blow.StrikeType == StrikeType.Thrust
                ? StrikeType.Thrust
                : StrikeType.Swing;
            AgentAttackType attackType = IsSupportedAttackType(blow.AttackType) ? blow.AttackType : AgentAttackType.Standard;

            // Magnitude, stun and damage are floored at 0. BattleId is empty when
            // CoopSession.SpNativeBattleId is null.
            return new BattlePlayerBlowPresentationPacket
            {
                BattleId = CoopSession.SpNativeBattleId ?? "",
                SequenceNumber = sequence,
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
                SwingX = swing.x,
                SwingY = swing.y,
                SwingZ = swing.z,
                BaseMagnitude = Math.Max(0f, blow.BaseMagnitude),
                DefenderStunPeriod = Math.Max(0f, blow.DefenderStunPeriod),
                BlowFlags = (int)blow.BlowFlag,
                BoneIndex = blow.BoneIndex,
                VictimBodyPart = (sbyte)victimPart,
                StrikeType = (byte)strikeType,
                AttackType = (byte)attackType,
                DamageType = (byte)blow.DamageType,
                SourceDamage = Math.Max(0, blow.InflictedDamage),
            };
        }

        /// <summary>
        /// Copies a BattlePlayerBlowPacket field by field. The only change is that InflictedDamage
        /// is clamped to at least 0 and carried as SourceDamage. Enum values are not narrowed here;
        /// BuildBlow narrows them on replay.
        /// </summary>
        public static BattlePlayerBlowPresentationPacket ToPresentationPacket(BattlePlayerBlowPacket source)
        {
            return new BattlePlayerBlowPresentationPacket
            {
                BattleId = source.BattleId,
                SequenceNumber = source.SequenceNumber,
                AttackerPlayerId = source.AttackerPlayerId,
                VictimPlayerId = source.VictimPlayerId,
                AttackerAgentIndex = source.AttackerAgentIndex,
                VictimAgentIndex = source.VictimAgentIndex,
                GlobalX = source.GlobalX,
                GlobalY = source.GlobalY,
                GlobalZ = source.GlobalZ,
                DirectionX = source.DirectionX,
                DirectionY = source.DirectionY,
                DirectionZ = source.DirectionZ,
                SwingX = source.SwingX,
                SwingY = source.SwingY,
                SwingZ = source.SwingZ,
                BaseMagnitude = source.BaseMagnitude,
                DefenderStunPeriod = source.DefenderStunPeriod,
                BlowFlags = source.BlowFlags,
                BoneIndex = source.BoneIndex,
                VictimBodyPart = source.VictimBodyPart,
                StrikeType = source.StrikeType,
                AttackType = source.AttackType,
                DamageType = source.DamageType,
                SourceDamage = Math.Max(0, source.InflictedDamage),
            };
        }

        /// <summary>
        /// Returns false with a short reason code for a missing or inactive agent, or when
        /// HandleBlowAux cannot be found. Any exception from building or invoking the blow gives a
        /// reason made of the exception type and its message. The side argument only prefixes the
        /// log lines.
        /// </summary>
        public static bool TryReplayBlow(
            string side,
            Agent victim,
            Agent attacker,
            BattlePlayerBlowPresentationPacket packet,
            out string reason)
        {
            reason = "";
            if (victim == null || attacker == null)
            {
                reason = "missing-agent";
                return false;
            }
            if (!victim.IsActive() || !attacker.IsActive())
            {
                reason = "inactive-agent";
                return false;
            }

            // When the method is missing, each replay is dropped, but the warning is written only
            // on the first drop.
            MethodInfo handleBlow = GetHandleBlowAuxMethod();
            if (handleBlow == null)
            {
                reason = "handle-blow-aux-unavailable";
                if (!handleBlowAuxWarned)
                {
                    handleBlowAuxWarned = true;
                    DiagnosticLog2.WriteLine("[" + side + " SPNATIVE PLAYER-REACTION] HandleBlowAux reflection unavailable; dropping cosmetic blow replay");
                }
                return false;
            }

            try
            {
                // Exceptions thrown inside HandleBlowAux reach the catch below wrapped by
                // MethodInfo.Invoke in a TargetInvocationException, so the reason then names that
                // wrapper.
                Blow blow = BuildBlow(victim, attacker, packet);
                object[] args = new object[] { blow };
                handleBlow.Invoke(victim, args);
                DiagnosticLog2.WriteLine("[" + side + " SPNATIVE PLAYER-REACTION] applied zero-damage reaction seq=" +
                    packet.SequenceNumber + " " +
                    "victimIdx=" + victim.Index + " affectorIdx=" + attacker.Index + " " +
                    "sourceDamage=" + packet.SourceDamage + " " +
                    string.Format("baseMag={0:F1} rawBaseMag={1:F1} ", blow.BaseMagnitude, packet.BaseMagnitude) +
                    string.Format("stun={0:F2} rawStun={1:F2}", blow.DefenderStunPeriod, packet.DefenderStunPeriod));
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Rebuilds a Blow from the packet and checks every field again, because packets from
        /// ToPresentationPacket are not filtered. Unsupported values become Swing, Standard or
        /// Chest. The blow carries InflictedDamage 0 with DamageCalculated set, and its magnitude
        /// and stun are derived from the raw packet values and SourceDamage.
        /// </summary>
        private static Blow BuildBlow(Agent victim, Agent attacker, BattlePlayerBlowPresentationPacket packet)
        {
            DamageTypes damageType = (DamageTypes)packet.DamageType;
            StrikeType strikeType = ToStrikeType(packet.StrikeType);
            AgentAttackType attackType = ToAttackType(packet.AttackType);
            BoneBodyPartType victimPart = ToBodyPart(packet.VictimBodyPart);
            Vec3 direction = NormalizeOrFallback(new Vec3(packet.DirectionX, packet.DirectionY, packet.DirectionZ), attacker.LookDirection);
            Vec3 swing = NormalizeOrFallback(new Vec3(packet.SwingX, packet.SwingY, packet.SwingZ), direction);
            Vec3 position = new Vec3(packet.GlobalX, packet.GlobalY, packet.GlobalZ);
            if (position.LengthSquared <= 0.0001f)
            {
                position = victim.Position;
                position.z += Math.Max(0.5f, victim.GetEyeGlobalHeight() * 0.5f);
            }

            // The blow is attributed to the attacker's local agent index, not to the host index in
            // the packet.
            Blow blow = new Blow(attacker.Index)
            {
                DamageType = damageType,
                BoneIndex = packet.BoneIndex,
                VictimBodyPart = victimPart,
                GlobalPosition = position,
                BaseMagnitude = ClampBaseMagnitude(packet.BaseMagnitude, packet.SourceDamage),
                InflictedDamage = 0,
                SwingDirection = swing,
                Direction = direction,
                DefenderStunPeriod = ComputeStunPeriod(packet.DefenderStunPeriod, packet.BaseMagnitude, packet.SourceDamage),
                StrikeType = strikeType,
                AttackType = attackType,
                BlowFlag = (BlowFlags)packet.BlowFlags,
                DamageCalculated = true,
            };

            // The weapon record is filled as a melee blow with null item arguments and -1 indices.
            blow.WeaponRecord.FillAsMeleeBlow(null, null, -1, -1);
            return blow;
        }

        /// <summary>
        /// Takes the larger of the non-negative magnitude and the positive damage, then caps the
        /// result at 80. For example, (0, 25) gives 25, (120, 10) gives 80, and (-5, 0) gives 0.
        /// </summary>
        internal static float ClampBaseMagnitude(float unscaledBaseMagnitude, int legalDamage)
        {
            float unscaled = Math.Max(0f, unscaledBaseMagnitude);
            float sourceDamage = legalDamage > 0 ? legalDamage : 0f;
            float bounded = Math.Max(unscaled, sourceDamage);
            if (bounded <= 0f && legalDamage > 0)
            {
                bounded = 1f;
            }
            return Math.Min(80f, bounded);
        }

        /// <summary>
        /// A requested stun above 0.001 is used, capped at 0.35. Otherwise the stun is 0.0045 per
        /// unit of clamped magnitude, held between 0.06 and 0.22. For example, magnitude 30 gives
        /// 0.135, 10 gives 0.045 and is raised to 0.06, and 80 gives 0.36 and is cut to 0.22. A
        /// zero magnitude with no damage gives 0.
        /// </summary>
        internal static float ComputeStunPeriod(float requestedStun, float unscaledBaseMagnitude, int legalDamage)
        {
            if (requestedStun > 0.001f)
            {
                return Math.Min(0.35f, Math.Max(0f, requestedStun));
            }
            float bounded = ClampBaseMagnitude(unscaledBaseMagnitude, legalDamage);
            if (bounded <= 0f)
            {
                return 0f;
            }
            return Math.Min(0.22f, Math.Max(0.06f, bounded * 0.0045f));
        }

        private static MethodInfo GetHandleBlowAuxMethod()
        {
            if (handleBlowAuxResolved)
            {
                return handleBlowAuxMethod;
            }

            // Looks up the non-public instance method by name; the result is cached even when it
            // is null.
            handleBlowAuxMethod = typeof(Agent).GetMethod(
                "HandleBlowAux",
                BindingFlags.Instance | BindingFlags.NonPublic);
            handleBlowAuxResolved = true;
            return handleBlowAuxMethod;
        }

        /// <summary>
        /// Uses the fallback when the candidate is near zero, and Vec3.Forward when both are near
        /// zero. For example, (0,0,0) with fallback (0,3,4) gives (0,0.6,0.8).
        /// </summary>
        private static Vec3 NormalizeOrFallback(Vec3 candidate, Vec3 fallback)
        {
            if (candidate.LengthSquared <= 0.0001f)
            {
                candidate = fallback;
            }
            if (candidate.LengthSquared <= 0.0001f)
            {
                return Vec3.Forward;
            }
            float length = candidate.Length;
            return length <= 0.0001f ? Vec3.Forward : candidate / length;
        }

        /// <summary>
        /// Any byte other than Thrust's value maps to Swing.
        /// </summary>
        private static StrikeType ToStrikeType(byte raw)
        {
            return raw == (byte)StrikeType.Thrust ? StrikeType.Thrust : StrikeType.Swing;
        }

        private static AgentAttackType ToAttackType(byte raw)
        {
            AgentAttackType candidate = (AgentAttackType)raw;
            return IsSupportedAttackType(candidate) ? candidate : AgentAttackType.Standard;
        }

        private static BoneBodyPartType ToBodyPart(sbyte raw)
        {
            BoneBodyPartType candidate = (BoneBodyPartType)raw;
            return IsSupportedBodyPart(candidate) ? candidate : BoneBodyPartType.Chest;
        }

        /// <summary>
        /// Only Standard, Bash and Kick pass; callers replace any other type with Standard.
        /// </summary>
        private static bool IsSupportedAttackType(AgentAttackType value)
        {
            return value == AgentAttackType.Standard || value == AgentAttackType.Bash || value == AgentAttackType.Kick;
        }

        /// <summary>
        /// Nine body parts pass; callers replace None and any other value with Chest.
        /// </summary>
        private static bool IsSupportedBodyPart(BoneBodyPartType value)
        {
            return value == BoneBodyPartType.Head ||
                value == BoneBodyPartType.Neck ||
                value == BoneBodyPartType.Chest ||
                value == BoneBodyPartType.Abdomen ||
                value == BoneBodyPartType.ShoulderLeft ||
                value == BoneBodyPartType.ShoulderRight ||
                value == BoneBodyPartType.ArmLeft ||
                value == BoneBodyPartType.ArmRight ||
                value == BoneBodyPartType.Legs;
        }
    }
}
