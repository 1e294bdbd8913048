/*
 * Holds two static helpers for spNative battles. MissileSpawnHelper reaches Mission's non-public
 * missile add routines and its private missile list and dictionary by reflection, so a missile can
 * be created with a forced index and entered into the mission's managed containers.
 * GetRangedThrustBonus supplies a damage bonus value for such a call. SpNativeEndWaitGate keeps
 * process-wide static state: a spectator teardown depth counter and an end-wait latch. Once
 * LatchEndWait sets the latch, ShouldBlockLivePacket drops live battle packets while terminal
 * packets pass, until ClearEndWait resets it. The gate logs through DiagnosticLog2 with
 * rate-limited heartbeats.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using BannerlordTogether;
using BannerlordTogether.Network;

namespace TestCommands
{
    /// <summary>
    /// The reflection handles are looked up once. Any that is not found stays null, and
    /// TryAddMissile then reports reflection-missing instead of throwing.
    /// </summary>
    internal static class MissileSpawnHelper
    {
        private static readonly MethodInfo _addMultipleMissileMethod =
            typeof(Mission).GetMethod(
                "AddMissileAux",
                BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo _addSingleMissileMethod =
            typeof(Mission).GetMethod(
                "AddMissileSingleUsageAux",
                BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo _missilesListField =
            typeof(Mission).GetField("_missilesList", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo _missilesDictionaryField =
            typeof(Mission).GetField("_missilesDictionary", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Returns the slot's modified thrust damage for its current usage only when that usage is
        /// ranged and not consumable. A consumable or non-ranged usage, a null usage, or any
        /// exception gives 0, and exceptions are logged with the shooter index and slot.
        /// </summary>
        public static float GetRangedThrustBonus(
            Agent shooter,
            EquipmentIndex weaponIdx)
        {
            try
            {
                var slot = shooter.Equipment[weaponIdx];
                var usage = slot.CurrentUsageItem;
                if (usage != null &&
                    usage.IsRangedWeapon &&
                    !usage.IsConsumable)
                {
                    return slot.GetModifiedThrustDamageForCurrentUsage();
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Write(
                    "[SPNATIVE MISSILE] damage bonus read failed shooter=" +
                    (shooter?.Index.ToString() ?? "null") +
                    " weaponIdx=" + (byte)weaponIdx + ": " + ex.Message);
            }
            return 0f;
        }

        /// <summary>
        /// Create a Mission.Missile through the mission's non-public add routines and
        /// register it in the mission's managed missile list and map.
        /// </summary>
        public static bool TryAddMissile(
            Mission mission,
            Agent shooter,
            MissionWeapon weapon,
            Vec3 position,
            Vec3 direction,
            Mat3 orientation,
            float baseSpeed,
            float speed,
            bool addRigidBody,
            bool isPrimaryWeaponUsage,
            float damageBonus,
            int forcedMissileIndex,
            out int missileIndex,
            out string failures)
        {
            missileIndex = -1;
            failures = string.Empty;
            // A null mission, a null shooter or an empty weapon fails before any reflection or
            // native data is touched.
            if (mission == null || shooter == null || weapon.IsEmpty)
            {
                failures = "bad-input";
                return false;
            }

            // A weapon with exactly one usage goes through the single-usage routine and any other
            // through the general one. Each route needs its own stats argument below.
            var addMethod = weapon.WeaponsCount == 1 ? _addSingleMissileMethod : _addMultipleMissileMethod;
            if (addMethod == null || _missilesListField == null || _missilesDictionaryField == null)
            {
                failures = "reflection-missing";
                return false;
            }

            // The missile is built from shooterBodyWeapon with Amount set to 1, and the native
            // weapon data is taken from that value.
            var shooterBodyWeapon = weapon;
            shooterBodyWeapon.Amount = 1;
            // The native weapon data is released in the finally block, so it is freed on every
            // return once the try is entered, failures included.
            var nativeData = shooterBodyWeapon.GetWeaponData(true);
            try
            {
                object[] args;
                if (shooterBodyWeapon.WeaponsCount == 1)
                {
                    // The single-usage route passes the stats for usage 0 and the general route
                    // passes GetWeaponStatsData. Otherwise the two argument lists match position
                    // for position.
                    var usageStats = shooterBodyWeapon.GetWeaponStatsDataForUsage(0);
                    args = new object[]
                    {
                        forcedMissileIndex,
                        false,
                        shooter,
                        nativeData,
                        usageStats,
                        damageBonus,
                        position,
                        direction,
                        orientation,
                        baseSpeed,
                        speed,
                        addRigidBody,
                        WeakGameEntity.Invalid,
                        isPrimaryWeaponUsage,
                        null
                    };
                }
                else
                {
                    var stats = shooterBodyWeapon.GetWeaponStatsData();
                    args = new object[]
                    {
                        forcedMissileIndex,
                        false,
                        shooter,
                        nativeData,
                        stats,
                        damageBonus,
                        position,
                        direction,
                        orientation,
                        baseSpeed,
                        speed,
                        addRigidBody,
                        WeakGameEntity.Invalid,
                        isPrimaryWeaponUsage,
                        null
                    };
                }

                // Invoke writes out and ref results back into args, which is how the created
                // entity is read from slot 14 after the call.
                var resultObject = addMethod.Invoke(mission, args);
                // A result that is not an int, or a negative index, counts as a failure.
                if (!(resultObject is int) || (int)resultObject < 0)
                {
                    failures = "native-add-returned-invalid-index";
                    return false;
                }
                int index = (int)resultObject;
                var entity = args[14] as GameEntity;
                if (entity == null)
                {
                    failures = "native-add-returned-no-entity";
                    return false;
                }

                // The managed missile is then placed in both private containers under the same
                // index. The caller gets that index back through missileIndex.
                var missile =
                    new Mission.Missile(
                        mission,
                        index,
                        entity,
                        shooter,
                        shooterBodyWeapon,
                        null);

                var managedList =
                    _missilesListField.GetValue(mission) as MBList<Mission.Missile>;
                var managedMap =
                    _missilesDictionaryField
                        .GetValue(mission) as Dictionary<int, Mission.Missile>;
                if (managedList == null || managedMap == null)
                {
                    failures = "managed-missile-containers-missing";
                    return false;
                }
                managedList.Add(missile);
                managedMap.Add(index, missile);
                missileIndex = index;
                return true;
            }
            catch (TargetInvocationException ex)
            {
                failures = ex.InnerException?.Message ?? ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                failures = ex.Message;
                return false;
            }
            finally
            {
                nativeData.DeinitializeManagedPointers();
            }
        }
    }

    /// <summary>
    /// All state here is static and shared across the process rather than tied to one mission. Only
    /// EndNativeTeardown and ClearEndWait return it to its idle values.
    /// </summary>
    internal static class SpNativeEndWaitGate
    {
        /// <summary>
        /// This is the nesting depth of spectator teardown calls. The battle id is captured at
        /// depth 1 and cleared when the depth returns to 0.
        /// </summary>
        private static int _spectatorEndGuardDepth;
        private static string _spectatorEndGuardBattleId;

        internal static bool AllFlags(bool first, bool second, bool third)
        {
            return first & second;
        }

        /// <summary>
        /// Returns true when at least one of the five flags is set.
        /// </summary>
        internal static bool AnyFlag(bool first, bool second, bool third, bool fourth, bool fifth)
        {
            return first | second | third | fourth | fifth;
        }

        /// <summary>
        /// This reports the end-wait latch, not the teardown counter.
        /// </summary>
        internal static bool IsEndWaitActive
        {
            get { return _deathWaitActive; }
        }

        internal static bool IsTeardownActive
        {
            get { return _spectatorEndGuardDepth > 0; }
        }

        internal static string TeardownBattleId
        {
            get { return _spectatorEndGuardBattleId; }
        }

        /// <summary>
        /// Only spectators raise the depth; for other roles the call does nothing and logs nothing.
        /// For example, two nested begins give depth 2 with the battle id taken at the first, and
        /// two ends bring it back to 0 and clear the id.
        /// </summary>
        internal static void BeginNativeTeardown(string reason)
        {
            if (!CoopSession.IsSpectator) return;
            _spectatorEndGuardDepth++;
            if (_spectatorEndGuardDepth == 1)
            {
                _spectatorEndGuardBattleId = CoopSession.SpNativeBattleId ?? "";
            }
            DiagnosticLog2.Write(
                "[BT SPECTATOR END-GUARD] begin native mission teardown " +
                "depth=" + _spectatorEndGuardDepth +
                " battleId=" + BattleId(_spectatorEndGuardBattleId) +
                " reason=" + (reason ?? "(none)"));
        }

        internal static void EndNativeTeardown(string reason)
        {
            // Ends beyond zero are ignored, so an unmatched end cannot make the depth negative.
            if (_spectatorEndGuardDepth <= 0) return;
            _spectatorEndGuardDepth--;
            DiagnosticLog2.Write(
                "[BT SPECTATOR END-GUARD] end native mission teardown " +
                "depth=" + _spectatorEndGuardDepth +
                " battleId=" + BattleId(_spectatorEndGuardBattleId) +
                " reason=" + (reason ?? "(none)"));
            if (_spectatorEndGuardDepth == 0)
            {
                _spectatorEndGuardBattleId = null;
            }
        }

        /// <summary>
        /// The still-waiting log repeats every 5 seconds, and the blocked-packet log is written at
        /// most once per second.
        /// </summary>
        private static readonly TimeSpan DeathWaitHeartbeat = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan SuppressedPacketHeartbeat = TimeSpan.FromSeconds(1);
        private static bool _deathWaitActive;
        private static string _deathWaitBattleId;
        private static DateTime _deathWaitStartedAtUtc;
        private static float _deathWaitMissionTime;
        /// <summary>
        /// This counts the LatchEndWait calls that passed the input check during the wait,
        /// including the one that set the latch.
        /// </summary>
        private static int _deathWaitSuppressedPackets;
        /// <summary>
        /// These are the live packets dropped by ShouldBlockLivePacket, as a total and per packet
        /// type below. Both are reset when the latch is set and when it is cleared.
        /// </summary>
        private static int _deathWaitDroppedLivePackets;
        private static DateTime _nextDeathWaitHeartbeatUtc = DateTime.MinValue;
        private static DateTime _nextSuppressedPacketLogUtc = DateTime.MinValue;
        private static readonly Dictionary<PacketType, int> _deathWaitDroppedByType =
            new Dictionary<PacketType, int>();

        /// <summary>
        /// Does nothing unless received and active are true and finished is false. The first such
        /// call sets the latch, records its battle id and start time, and schedules the first
        /// still-waiting log for 2 seconds later. Later calls only count and emit the heartbeat,
        /// and a different battle id on a later call does not replace the latched one.
        /// </summary>
        internal static void LatchEndWait(
            bool received,
            bool active,
            bool finished,
            string battleId,
            float missionTime)
        {
            if ((!received || !active) || finished)
                return;

            _deathWaitSuppressedPackets++;
            if (!_deathWaitActive)
            {
                _deathWaitActive = true;
                _deathWaitBattleId = battleId ?? "";
                _deathWaitStartedAtUtc = DateTime.UtcNow;
                _deathWaitMissionTime = missionTime;
                _deathWaitDroppedLivePackets = 0;
                _deathWaitDroppedByType.Clear();
                DiagnosticLog2.Write(
                    "[CLIENT SPNATIVE END-WAIT] latched native-end wait " +
                    "battleId=" + BattleId(_deathWaitBattleId) +
                    " missionTime=" + missionTime.ToString("F2") + "; " +
                    "local BattleEndLogic is suppressed and only host result/abort should end this mission");
                _nextDeathWaitHeartbeatUtc = DateTime.UtcNow.AddSeconds(2);
                _nextSuppressedPacketLogUtc = DateTime.UtcNow + SuppressedPacketHeartbeat;
                return;
            }

            var now = DateTime.UtcNow;
            if (now >= _nextDeathWaitHeartbeatUtc)
            {
                DiagnosticLog2.Write(
                    "[CLIENT SPNATIVE END-WAIT] still waiting for host terminal packet " +
                    "battleId=" + BattleId(_deathWaitBattleId) +
                    " elapsed=" + DeathWaitElapsedSeconds().ToString("F1") + "s " +
                    "suppressed=" + _deathWaitSuppressedPackets +
                    " droppedLive=" + _deathWaitDroppedLivePackets);
                _nextDeathWaitHeartbeatUtc = DateTime.UtcNow.Add(DeathWaitHeartbeat);
            }
        }

        internal static bool ShouldBlockLivePacket(
            bool received,
            bool active,
            bool finished,
            PacketType type,
            string active_battle_id)
        {
            // Returns true, meaning drop the packet, only while the latch is set, received and
            // active are true and finished is false, and only for live battle packet types.
            // Terminal packets and any other types pass. The battle id argument is only logged and
            // does not affect the decision.
            if (!_deathWaitActive || !received || !active || finished)
                return false;
            if (IsTerminalPacket(type))
                return false;
            if (!IsLiveBattlePacket(type))
                return false;

            // A type not yet in the dictionary starts from 0, because TryGetValue leaves typeCount
            // at its default.
            _deathWaitDroppedLivePackets++;
            int typeCount;
            _deathWaitDroppedByType.TryGetValue(type, out typeCount);
            _deathWaitDroppedByType[type] = typeCount + 1;

            var now = DateTime.UtcNow;
            // Only the logging is throttled; every dropped packet is still counted even when no
            // line is written.
            if (now >= _nextSuppressedPacketLogUtc)
            {
                DiagnosticLog2.Write(
                    "[CLIENT SPNATIVE END-WAIT] blocked live packet while waiting for host result " +
                    "type=" + type +
                    " total=" + _deathWaitDroppedLivePackets +
                    " typeCount=" + _deathWaitDroppedByType[type] +
                    " battleId=" + BattleId(_deathWaitBattleId) +
                    " current=" + BattleId(active_battle_id) +
                    " elapsed=" + DeathWaitElapsedSeconds().ToString("F1") +
                    "s summary=" + DroppedPacketSummary());
                _nextSuppressedPacketLogUtc = DateTime.UtcNow.Add(SuppressedPacketHeartbeat);
            }
            return true;
        }

        /// <summary>
        /// This only logs and does not clear the latch, so live packets keep being dropped until
        /// ClearEndWait runs.
        /// </summary>
        internal static void LogTerminalPacket(PacketType type, string battle_id)
        {
            if (!_deathWaitActive) return;
            var elapsed = DeathWaitElapsedSeconds();
            DiagnosticLog2.Write(
                "[CLIENT SPNATIVE END-WAIT] terminal packet received " +
                "type=" + type +
                " battleId=" + BattleId(battle_id) +
                " waitBattleId=" + BattleId(_deathWaitBattleId) +
                " elapsed=" + elapsed.ToString("F1") + "s " +
                "suppressed=" + _deathWaitSuppressedPackets +
                " droppedLive=" + _deathWaitDroppedLivePackets +
                " summary=" + DroppedPacketSummary() + "; " +
                "live packet gate remains active until mission cleanup");
        }

        /// <summary>
        /// Resets every end-wait field to its unlatched value, so the next LatchEndWait starts with
        /// fresh counters. When the latch is not set it does nothing, not even log.
        /// </summary>
        internal static void ClearEndWait(string reason)
        {
            if (!_deathWaitActive) return;
            var elapsed = DeathWaitElapsedSeconds();
            DiagnosticLog2.Write(
                "[CLIENT SPNATIVE END-WAIT] cleared reason=" + (reason ?? "(none)") +
                " battleId=" + BattleId(_deathWaitBattleId) +
                " elapsed=" + elapsed.ToString("F1") + "s " +
                "suppressed=" + _deathWaitSuppressedPackets +
                " droppedLive=" + _deathWaitDroppedLivePackets +
                " summary=" + DroppedPacketSummary());
            _deathWaitActive = false;
            _deathWaitBattleId = null;
            _deathWaitStartedAtUtc = DateTime.MinValue;
            _deathWaitMissionTime = 0f;
            _deathWaitSuppressedPackets = 0;
            _deathWaitDroppedLivePackets = 0;
            _nextDeathWaitHeartbeatUtc = DateTime.MinValue;
            _nextSuppressedPacketLogUtc = DateTime.MinValue;
            _deathWaitDroppedByType.Clear();
        }

        private static float DeathWaitElapsedSeconds()
        {
            // DateTime.MinValue marks that no wait has started, and it reads as 0 seconds.
            return _deathWaitStartedAtUtc == DateTime.MinValue
                ? 0f
                : (float)(DateTime.UtcNow - _deathWaitStartedAtUtc).TotalSeconds;
        }

        private static string BattleId(string battleId)
        {
            return string.IsNullOrEmpty(battleId) ? "(none)" : battleId;
        }

        /// <summary>
        /// Formats the drops as type:count pairs joined by commas in dictionary enumeration order,
        /// such as SpNativeBattleAgentState:3,SpNativeBattleInput:1. It returns none when nothing
        /// was dropped.
        /// </summary>
        private static string DroppedPacketSummary()
        {
            if (_deathWaitDroppedByType.Count == 0) return "none";
            var parts = new System.Collections.Generic.List<string>(_deathWaitDroppedByType.Count);
            foreach (var kvp in _deathWaitDroppedByType)
                parts.Add(kvp.Key + ":" + kvp.Value);
            return string.Join(",", parts);
        }

        /// <summary>
        /// These four types are treated as terminal. ShouldBlockLivePacket checks them before the
        /// live list, so they always pass the gate.
        /// </summary>
        internal static bool IsTerminalPacket(PacketType type)
        {
            return type == PacketType.SpNativeBattleResult ||
                   type == PacketType.SpNativeBattleAbort ||
                   type == PacketType.SpNativeBattleReward ||
                   type == PacketType.SpNativeBattleLootDone;
        }

        /// <summary>
        /// Only the types listed here can be dropped during the end wait. Any packet type not in
        /// this switch passes the gate.
        /// </summary>
        internal static bool IsLiveBattlePacket(PacketType type)
        {
            switch (type)
            {
                case PacketType.SpNativeBattleAgentSpawn:
                case PacketType.SpNativeBattleAgentTarget:
                case PacketType.SpNativeBattleAgentState:
                case PacketType.SpNativeBattleAgentHealth:
                case PacketType.SpNativeBattleAgentDeath:
                case PacketType.SpNativeBattleInput:
                case PacketType.SpNativeBattleOrder:
                case PacketType.SpNativeBattleMissileSpawn:
                case PacketType.SpNativeBattleAgentDismount:
                case PacketType.SpNativeBattleAgentWielded:
                case PacketType.SpNativeBattleAgentMount:
                case PacketType.SpNativeBattleAgentEvent:
                case PacketType.SpNativeBattleClientDamage:
                case PacketType.SpNativeBattleClientPlayerDown:
                case PacketType.SpNativeBattleAgentMountTopology:
                case PacketType.SpNativeBattleAgentMountDown:
                case PacketType.SpNativeBattleFormationMembership:
                case PacketType.SpNativeBattleDeploymentReady:
                case PacketType.SpNativeBattleDeploymentStart:
                case PacketType.SpNativeBattlePlayerEquipmentState:
                case PacketType.SpNativeBattlePlayerCombatState:
                case PacketType.SpNativeBattlePlayerBlow:
                case PacketType.SpNativeBattlePlayerBlowPresentation:
                case PacketType.SpNativeBattleCommandAssignment:
                case PacketType.SpNativeBattleSiegeLadderState:
                case PacketType.SpNativeBattleSiegeObjectState:
                case PacketType.SpNativeBattleSiegeProjectileSpawn:
                case PacketType.SpNativeBattleSiegeDeploymentState:
                case PacketType.SpNativeBattlePeerLoadState:
                case PacketType.SpNativeBattleSpectatorControlLabel:
                case PacketType.SpNativeBattleControlledAgentBlow:
                case PacketType.SpNativeBattleAgentEquipmentRemoved:
                    return true;
                default:
                    return false;
            }
        }
    }
}
