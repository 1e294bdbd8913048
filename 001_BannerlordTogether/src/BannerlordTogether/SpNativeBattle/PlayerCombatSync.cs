using System;
using System.Collections.Generic;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.SpNativeBattle
{
    /// <summary>
    /// A player's combat presentation (body, mount, movement, look, wielded items, stance) and
    /// equipment, read from the player's own agent and mirrored onto the agent that represents
    /// that player on the other peers. The role ("HOST" or "CLIENT") prefixes its log lines.
    /// </summary>
    internal sealed class PlayerCombatSync
    {
        /// <summary>
        /// How long replayed attack and defend input is held back after a hit on the mirrored
        /// agent, so the local hit reaction plays out.
        /// </summary>
        private const float ActionReplayHoldSec = 0.35f;

        /// <summary>
        /// A mirrored body further than this (metres, on the ground) from the player's reported
        /// position is put there at once; closer drift is left to the replayed movement input.
        /// </summary>
        private const float TransformSnapDistance = 1f;

        private const uint CombatFlags =
            (uint)(Agent.MovementControlFlag.AttackMask | Agent.MovementControlFlag.DefendMask | Agent.MovementControlFlag.Action);

        private readonly string _role;
        private readonly Dictionary<Agent, ushort> _lastCombatSequence = new Dictionary<Agent, ushort>();
        private readonly Dictionary<Agent, ushort> _lastEquipmentSequence = new Dictionary<Agent, ushort>();
        private readonly Dictionary<Agent, float> _actionReplayHoldUntil = new Dictionary<Agent, float>();

        public PlayerCombatSync(string role)
        {
            _role = role ?? "";
        }

        public static BattlePlayerCombatStatePacket BuildCombatStatePacket(Agent agent, byte playerId, ushort sequence) => BuildCombatPacket(agent, playerId, sequence);

        public static BattlePlayerCombatStatePacket BuildCombatPacket(Agent agent, byte playerId, ushort sequence)
        {
            var packet = new BattlePlayerCombatStatePacket
            {
                SequenceNumber = sequence,
                PlayerId = playerId,
                AgentIndex = (ushort)Math.Max(0, agent.Index),
                PresentationFlags = BattlePlayerCombatStatePacket.HasTransform,
                PositionX = agent.Position.x,
                PositionY = agent.Position.y,
                PositionZ = agent.Position.z,
                BodyFacingAngle = agent.MovementDirectionAsAngle,
                VelocityX = agent.Velocity.x,
                VelocityY = agent.Velocity.y,
                MovementFlags = (uint)agent.MovementFlags,
                MoveInputX = QuantizeInput(agent.MovementInputVector.x),
                MoveInputY = QuantizeInput(agent.MovementInputVector.y),
                LookDirX = agent.LookDirection.x,
                LookDirY = agent.LookDirection.y,
                LookDirZ = agent.LookDirection.z,
                Action0Index = agent.GetCurrentAction(0).Index,
                Action1Index = agent.GetCurrentAction(1).Index,
                WieldedMainSlot = (sbyte)agent.GetPrimaryWieldedItemIndex(),
                WieldedOffSlot = (sbyte)agent.GetOffhandWieldedItemIndex(),
                WieldedMainUsageIndex = -1,
                RangedWeaponSlot = -1,
                RangedAmmoSlot = -1,
                CrouchMode = agent.CrouchMode
            };

            Agent mount = agent.MountAgent;
            if (mount != null && mount.IsActive())
            {
                packet.PresentationFlags |= BattlePlayerCombatStatePacket.HasMountTransform;
                packet.MountPositionX = mount.Position.x;
                packet.MountPositionY = mount.Position.y;
                packet.MountPositionZ = mount.Position.z;
                packet.MountBodyFacingAngle = mount.MovementDirectionAsAngle;
                packet.MountVelocityX = mount.Velocity.x;
                packet.MountVelocityY = mount.Velocity.y;
            }

            int main = packet.WieldedMainSlot;
            if (main >= 0 && main < (int)EquipmentIndex.NumAllWeaponSlots)
            {
                MissionWeapon weapon = agent.Equipment[(EquipmentIndex)main];
                if (!weapon.IsEmpty)
                {
                    packet.WieldedMainUsageIndex = (sbyte)weapon.CurrentUsageIndex;
                    if (weapon.CurrentUsageItem != null && weapon.CurrentUsageItem.IsRangedWeapon)
                    {
                        packet.PresentationFlags |= BattlePlayerCombatStatePacket.HasRangedDrawState;
                        packet.RangedWeaponSlot = (sbyte)main;
                        packet.RangedAmmoCount = weapon.Amount;
                    }
                }
            }
            return packet;
        }

        public static BattlePlayerEquipmentStatePacket BuildEquipmentPacket(Agent agent, byte playerId, ushort sequence)
        {
            var slots = new List<BattleEquipmentSlot>();
            for (int i = 0; i < (int)EquipmentIndex.NumAllWeaponSlots; i++)
            {
                MissionWeapon weapon = agent.Equipment[(EquipmentIndex)i];
                if (weapon.IsEmpty || weapon.Item == null)
                    continue;
                slots.Add(new BattleEquipmentSlot
                {
                    SlotIndex = (byte)i,
                    ItemStringId = weapon.Item.StringId ?? "",
                    ItemModifierId = weapon.ItemModifier?.StringId ?? ""
                });
            }

            sbyte main = (sbyte)agent.GetPrimaryWieldedItemIndex();
            sbyte usage = -1;
            if (main >= 0 && main < (int)EquipmentIndex.NumAllWeaponSlots && !agent.Equipment[(EquipmentIndex)main].IsEmpty)
                usage = (sbyte)agent.Equipment[(EquipmentIndex)main].CurrentUsageIndex;

            return new BattlePlayerEquipmentStatePacket
            {
                SequenceNumber = sequence,
                PlayerId = playerId,
                AgentIndex = (ushort)Math.Max(0, agent.Index),
                Equipment = slots.ToArray(),
                WieldedMainSlot = main,
                WieldedOffSlot = (sbyte)agent.GetOffhandWieldedItemIndex(),
                WieldedMainUsageIndex = usage
            };
        }

        /// <summary>True when the item in any slot or the wielded items differ from the last sent state.</summary>
        public static bool EquipmentChanged(
            BattleEquipmentSlot[] previous,
            BattleEquipmentSlot[] current,
            sbyte previousMain,
            sbyte previousOff,
            sbyte previousUsage,
            sbyte main,
            sbyte off,
            sbyte usage)
        {
            if (previous == null || current == null || previous.Length != current.Length)
                return true;
            if (previousMain != main || previousOff != off || previousUsage != usage)
                return true;
            for (int i = 0; i < current.Length; i++)
            {
                if (previous[i].SlotIndex != current[i].SlotIndex ||
                    !string.Equals(previous[i].ItemStringId, current[i].ItemStringId, StringComparison.Ordinal) ||
                    !string.Equals(previous[i].ItemModifierId, current[i].ItemModifierId, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors a player's stance onto its representation: movement, look, crouch and the
        /// wielded items. Older sequences are ignored; attack and defend input waits out a hold.
        /// </summary>
        public void ApplyCombatState(Agent agent, BattlePlayerCombatStatePacket packet)
        {
            if (agent == null || !agent.IsActive() || !IsNewer(_lastCombatSequence, agent, packet.SequenceNumber))
                return;

            try
            {
                uint flags = packet.MovementFlags;
                float now = Mission.Current?.CurrentTime ?? 0f;
                if (_actionReplayHoldUntil.TryGetValue(agent, out float holdUntil))
                {
                    if (now < holdUntil)
                        flags &= ~CombatFlags;
                    else
                        _actionReplayHoldUntil.Remove(agent);
                }

                agent.MovementFlags = (Agent.MovementControlFlag)flags;
                agent.MovementInputVector = new Vec2(packet.MoveInputX / 127f, packet.MoveInputY / 127f);
                Vec3 look = new Vec3(packet.LookDirX, packet.LookDirY, packet.LookDirZ);
                if (look.LengthSquared > 0.0001f)
                    agent.LookDirection = look;
                agent.SetCrouchMode(packet.CrouchMode);
                ApplyTransform(agent, packet);
                WieldSlots(agent, packet.WieldedMainSlot, packet.WieldedOffSlot);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[{_role} SPNATIVE PLAYER-COMBAT] apply failed seq={packet.SequenceNumber}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Gives the representation the player's weapons when they changed, then wields the
        /// player's items. Older sequences are ignored.
        /// </summary>
        public void ApplyEquipmentState(Agent agent, BattlePlayerEquipmentStatePacket packet)
        {
            if (agent == null || !agent.IsActive() || packet.Equipment == null ||
                !IsNewer(_lastEquipmentSequence, agent, packet.SequenceNumber))
                return;

            try
            {
                BattlePlayerEquipmentStatePacket current = BuildEquipmentPacket(agent, packet.PlayerId, packet.SequenceNumber);
                if (EquipmentChanged(current.Equipment, packet.Equipment, 0, 0, 0, 0, 0, 0))
                {
                    Equipment equipment = agent.SpawnEquipment?.Clone() ?? new Equipment();
                    for (int i = 0; i < (int)EquipmentIndex.NumAllWeaponSlots; i++)
                        equipment[(EquipmentIndex)i] = EquipmentElement.Invalid;
                    foreach (BattleEquipmentSlot slot in packet.Equipment)
                    {
                        if (slot.SlotIndex >= (int)EquipmentIndex.NumAllWeaponSlots || string.IsNullOrEmpty(slot.ItemStringId))
                            continue;
                        ItemObject item = MBObjectManager.Instance.GetObject<ItemObject>(slot.ItemStringId);
                        if (item == null)
                            continue;
                        ItemModifier modifier = string.IsNullOrEmpty(slot.ItemModifierId)
                            ? null
                            : MBObjectManager.Instance.GetObject<ItemModifier>(slot.ItemModifierId);
                        equipment[(EquipmentIndex)slot.SlotIndex] = new EquipmentElement(item, modifier);
                    }
                    agent.UpdateSpawnEquipmentAndRefreshVisuals(equipment);
                }
                WieldSlots(agent, packet.WieldedMainSlot, packet.WieldedOffSlot);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Debug($"[{_role} SPNATIVE PLAYER-EQUIP] apply failed seq={packet.SequenceNumber}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>Holds back replayed attack and defend input on an agent that was just hit.</summary>
        public void HoldActionReplay(Agent agent, string reason, ushort sequence)
        {
            if (agent == null)
                return;
            float now = Mission.Current?.CurrentTime ?? 0f;
            _actionReplayHoldUntil[agent] = now + ActionReplayHoldSec;
            if (CoopSession.EnableVerboseLogging)
                DiagnosticLog2.Debug($"[{_role} SPNATIVE PLAYER-COMBAT] action replay held reason={reason} seq={sequence} localIdx={agent.Index}");
        }

        /// <summary>
        /// Faces the mirrored body (the mount, when the player rides) like the player's and puts it
        /// at the player's position when it drifted past TransformSnapDistance.
        /// </summary>
        private static void ApplyTransform(Agent agent, BattlePlayerCombatStatePacket packet)
        {
            if ((packet.PresentationFlags & BattlePlayerCombatStatePacket.HasTransform) == 0)
                return;

            Agent mount = agent.MountAgent;
            bool mounted = mount != null && mount.IsActive() &&
                           (packet.PresentationFlags & BattlePlayerCombatStatePacket.HasMountTransform) != 0;
            Agent body = mounted ? mount : agent;
            Vec3 target = mounted
                ? new Vec3(packet.MountPositionX, packet.MountPositionY, packet.MountPositionZ)
                : new Vec3(packet.PositionX, packet.PositionY, packet.PositionZ);
            float dx = body.Position.x - target.x;
            float dy = body.Position.y - target.y;
            if (dx * dx + dy * dy > TransformSnapDistance * TransformSnapDistance)
            {
                body.TeleportToPosition(target);
                if (body != agent)
                    agent.TeleportToPosition(new Vec3(packet.PositionX, packet.PositionY, packet.PositionZ));
            }

            Vec2 facing = Vec2.FromRotation(mounted ? packet.MountBodyFacingAngle : packet.BodyFacingAngle);
            body.SetMovementDirection(ref facing);
        }

        private static void WieldSlots(Agent agent, sbyte main, sbyte off)
        {
            if (main >= 0 && main != (sbyte)agent.GetPrimaryWieldedItemIndex())
                agent.TryToWieldWeaponInSlot((EquipmentIndex)main, Agent.WeaponWieldActionType.Instant, false);
            if (off >= 0 && off != (sbyte)agent.GetOffhandWieldedItemIndex())
                agent.TryToWieldWeaponInSlot((EquipmentIndex)off, Agent.WeaponWieldActionType.Instant, false);
        }

        /// <summary>Sequence numbers wrap, so "newer" is a forward distance below half the range.</summary>
        private static bool IsNewer(Dictionary<Agent, ushort> last, Agent agent, ushort sequence)
        {
            if (last.TryGetValue(agent, out ushort previous) && (ushort)(sequence - previous) >= 0x8000)
                return false;
            last[agent] = sequence;
            return true;
        }

        private static sbyte QuantizeInput(float value)
        {
            return (sbyte)Math.Max(-127, Math.Min(127, (int)Math.Round(value * 127f)));
        }
    }
}
