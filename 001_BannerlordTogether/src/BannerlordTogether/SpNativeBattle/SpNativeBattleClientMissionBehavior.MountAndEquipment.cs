/*
 * Applies host-driven equipment, weapon-visual and mount changes to local agents in a native
 * battle mission on a client. Host packets find their local agent through _agentsByHostIndex and
 * skip the hero this client controls, which IsLocalClientHero identifies. Mount state is shared
 * across handlers through _mountIntent, _dismountIntent, _forceRemountedRiders,
 * _lastDetachedMountByRider and _detachedMountHoldPosition. HandleAgentMountTopology compares a
 * host snapshot with local state and sends each mismatch through HandleAgentMount or
 * HandleAgentDismount as a synthetic packet. Wield and equipment-removed packets share per-agent
 * primary and offhand indices in _visualWieldStateByHostIndex and redraw the agent from those
 * indices.
 */
using System;
using System.Text;
using Diagnostics;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TestCommands;

namespace BannerlordTogether.SpNativeBattle
{
    public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
    {
        // Applies the armor slots of an equipment manifest to the agent's
        // spawn equipment. Weapon slots are left untouched here.
        private static void ApplyEquipmentManifestArmorOnly(
            Agent agent,
            BattleEquipmentSlot[] manifest)
        {
            // A null agent, a null manifest or an empty manifest returns at once, so the agent's
            // equipment is not touched and its visuals are not refreshed.
            if (agent == null || manifest == null || manifest.Length == 0)
            {
                return;
            }

            // Any failure in an object lookup or in the refresh is caught and logged with the
            // agent index, so one bad manifest does not throw into the caller.
            try
            {
                // Starts from a new Equipment and copies the first
                // DeploymentOobRefreshProofLogLimit slots from the current spawn equipment, so
                // slots the manifest does not set, weapons included, keep their current items.
                Equipment newSpawnEquip = new Equipment();
                Equipment oldSpawnEquip = agent.SpawnEquipment;
                // When the agent has no spawn equipment the copy is skipped, and slots the
                // manifest does not set keep the new Equipment's defaults.
                if (oldSpawnEquip != null)
                {
                    for (int i = 0; i < DeploymentOobRefreshProofLogLimit; i++)
                    {
                        newSpawnEquip[(EquipmentIndex)i] = oldSpawnEquip[(EquipmentIndex)i];
                    }
                }

                int appliedArmorSlots = 0;
                foreach (BattleEquipmentSlot slot in manifest)
                {
                    // An entry is used only if it names an item and its index is from
                    // ArmorItemBeginSlot up to, but not including,
                    // DeploymentOobRefreshProofLogLimit. Weapon-slot indices below
                    // ArmorItemBeginSlot are skipped, and this check is what keeps the method
                    // armor-only.
                    if (string.IsNullOrEmpty(slot.ItemStringId)
                        || slot.SlotIndex < (byte)EquipmentIndex.ArmorItemBeginSlot
                        || slot.SlotIndex >= DeploymentOobRefreshProofLogLimit)
                    {
                        continue;
                    }

                    // An item id the object manager does not resolve is skipped without logging
                    // and is not counted as applied.
                    ItemObject item = MBObjectManager.Instance.GetObject<ItemObject>(slot.ItemStringId);
                    if (item == null)
                    {
                        continue;
                    }

                    // The modifier is optional: an empty modifier id leaves it null, so the item
                    // is applied without a modifier.
                    ItemModifier modifier = null;
                    if (!string.IsNullOrEmpty(slot.ItemModifierId))
                    {
                        modifier = MBObjectManager.Instance.GetObject<ItemModifier>(slot.ItemModifierId);
                    }

                    // If the manifest sets the same slot index twice, the later entry overwrites
                    // the earlier one, and each entry still adds to the count.
                    newSpawnEquip[(EquipmentIndex)slot.SlotIndex] = new EquipmentElement(item, modifier);
                    appliedArmorSlots++;
                }

                // No refresh runs when nothing was applied, so a manifest holding only weapon,
                // empty or unknown entries does not rebuild the agent's visuals.
                if (appliedArmorSlots == 0)
                {
                    return;
                }

                // The whole new Equipment replaces the spawn equipment in one call, and the same
                // call refreshes the agent's visuals.
                agent.UpdateSpawnEquipmentAndRefreshVisuals(newSpawnEquip);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    string.Format(
                        "[CLIENT SPNATIVE] ApplyEquipmentManifestArmorOnly agent idx={0} failed: {1}",
                        agent?.Index ?? -1,
                        ex.Message));
            }
        }
        /// <summary>
        /// Adds a weapon mesh to the agent's visuals for each non-empty weapon slot, then syncs the
        /// wield indices and wields the initial weapons. Returns false only when the agent or its
        /// visuals are null. Failures in a single slot or in a later step are logged and the method
        /// still returns true.
        /// </summary>
        private static bool TryEnsureAllWeaponVisuals(Agent agent)
        {
            if (agent == null)
            {
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE EQUIP-VIS] CALLED with null agent");
                return false;
            }
            int agentIdx;
            // The Index read is guarded, so a failing read only shows up as -1 in the log lines.
            try { agentIdx = agent.Index; } catch { agentIdx = -1; }
            string charId = agent.Character?.StringId ?? "?";
            MBAgentVisuals visuals = agent.AgentVisuals;
            // With no visuals yet, no meshes are built and false is returned.
            if (visuals == (MBAgentVisuals)null)
            {
                DiagnosticLog2.WriteLine(
                    string.Format(
                        "[CLIENT SPNATIVE EQUIP-VIS] agent idx={0} char={1} AgentVisuals=NULL — will retry on first wield",
                        agentIdx, charId));
                return false;
            }

            // created counts slots whose weapon was added, skippedEmpty counts empty slots, and
            // slotsLogged limits the summary string to the first five slots.
            int created = 0, skippedEmpty = 0, slotsLogged = 0;
            StringBuilder slotSb = new StringBuilder();

            // Visits every weapon slot from WeaponItemBeginSlot up to NumAllWeaponSlots,
            // exclusive.
            for (int slot = (int)EquipmentIndex.WeaponItemBeginSlot;
                 slot < (int)EquipmentIndex.NumAllWeaponSlots;
                 slot++)
            {
                MissionWeapon w = agent.Equipment[(EquipmentIndex)slot];
                // Only the first five slots go into the summary, each as slot:itemId, or as EMPTY,
                // or as NULL when a non-empty weapon has no item. For example: "0:EMPTY, 1:EMPTY".
                if (slotsLogged < 5)
                {
                    if (slotsLogged > 0) slotSb.Append(", ");
                    slotSb.Append(string.Format("{0}:{1}", slot, w.IsEmpty ? "EMPTY" : (w.Item?.StringId ?? "NULL")));
                    slotsLogged++;
                }
                if (w.IsEmpty)
                {
                    skippedEmpty++;
                    continue;
                }

                // Both WeaponData values start out invalid, so the finally block can deinitialize
                // them even when GetWeaponData throws before they are assigned.
                WeaponData wd = WeaponData.InvalidWeaponData;
                WeaponData ammoData = WeaponData.InvalidWeaponData;
                try
                {
                    wd = w.GetWeaponData(true);
                    // A null stats array is replaced by an empty array before it is passed to the
                    // native add call, and the same is done for the ammo stats.
                    WeaponStatsData[] stats = w.GetWeaponStatsData() ?? Array.Empty<WeaponStatsData>();
                    ammoData = w.GetAmmoWeaponData(true);
                    WeaponStatsData[] ammoStats = w.GetAmmoWeaponStatsData() ?? Array.Empty<WeaponStatsData>();
                    NativeBreadcrumbs.LogCall("client", "Visuals.AddWeaponToAgentEntity", agent, null, string.Format("slot={0} item={1}", slot, w.Item?.StringId ?? "?"), true);
                    visuals.AddWeaponToAgentEntity(slot, ref wd, stats, ref ammoData, ammoStats, null);
                    // created goes up only when the add call returns without throwing.
                    created++;
                }
                catch (Exception ex)
                {
                    // A failing slot is logged and the loop moves on to the next slot.
                    DiagnosticLog2.WriteLine(
                        string.Format(
                            "[CLIENT SPNATIVE EQUIP-VIS] AddWeaponToAgentEntity slot={0} failed: {1}",
                            slot, ex.Message));
                }
                finally
                {
                    // Managed pointers in both weapon data values are released after every
                    // attempt, whether it succeeded or failed. Errors during this cleanup are
                    // swallowed, so cleanup cannot stop the loop.
                    try { wd.DeinitializeManagedPointers(); } catch { }
                    try { ammoData.DeinitializeManagedPointers(); } catch { }
                }
            }

            try
            {
                // Sends the agent's current primary and offhand wield indices to the visuals and
                // requests a lazy renderer update, so the new meshes show what the agent is
                // holding.
                int primaryIdx = (int)agent.GetPrimaryWieldedItemIndex();
                int offhandIdx = (int)agent.GetOffhandWieldedItemIndex();
                NativeBreadcrumbs.LogCall("client", "Visuals.SetWieldedWeaponIndices(spawn)", agent, null, string.Format("primary={0} offhand={1}", primaryIdx, offhandIdx), true);
                visuals.SetWieldedWeaponIndices(primaryIdx, offhandIdx);
                NativeBreadcrumbs.LogCall("client", "Visuals.LazyUpdateAgentRendererData(spawn)", agent, null, string.Format("primary={0} offhand={1}", primaryIdx, offhandIdx), true);
                visuals.LazyUpdateAgentRendererData();
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE EQUIP-VIS] SetWieldedWeaponIndices failed: " + ex.Message);
            }

            try
            {
                // Then the agent wields its initial weapons at once with any preference. A failure
                // here is logged and does not change the return value.
                agent.WieldInitialWeapons(
                    Agent.WeaponWieldActionType.InstantAfterPickUp,
                    Equipment.InitialWeaponEquipPreference.Any);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    string.Format(
                        "[CLIENT SPNATIVE EQUIP-VIS] WieldInitialWeapons failed for idx={0}: {1}",
                        agent.Index, ex.Message));
            }

            DiagnosticLog2.WriteLine(
                string.Format(
                    "[CLIENT SPNATIVE EQUIP-VIS] agent idx={0} char={1} created={2} empty={3} slots=[{4}]",
                    agent.Index, charId, created, skippedEmpty, slotSb));
            return true;
        }
        /// <summary>
        /// Says whether the agent is the hero this client controls; the mount, dismount and
        /// topology handlers use this to leave that agent alone. It is true when the agent is the
        /// mission's main agent or the stored hero agent, or when _controllingPlayerIdByHostIndex
        /// maps the host index to 1.
        /// </summary>
        private bool IsLocalClientHero(ushort hostIndex, Agent agent)
        {
            if (agent == null)
            {
                return false;
            }

            if (CoopSession.IsSpectator)
            {
                // In spectator mode the answer comes only from this line: the agent must be the
                // main agent while spectator battle control is active. The hero reference and the
                // controlling-player map are never checked.
                return IsSpectatorBattleControlActive && Mission.Current?.MainAgent == agent;
            }

            if (Mission.Current?.MainAgent == agent)
            {
                return true;
            }

            if (_ourHeroAgent != null && ReferenceEquals(_ourHeroAgent, agent))
            {
                return true;
            }

            // A host index with no entry in the map is not the local hero.
            return _controllingPlayerIdByHostIndex.TryGetValue(hostIndex, out byte controllingPlayerId)
                && controllingPlayerId == 1;
        }
        /// <summary>
        /// First tries the mount last recorded as detached from this rider, if it is still active.
        /// Otherwise it searches around the host's mount position and stores the result for this
        /// rider, so later remounts reuse the same mount.
        /// </summary>
        private bool TryResolveMountForRemount(Agent rider, Vec3 hostMountPosition, out Agent mount)
        {
            if (_lastDetachedMountByRider.TryGetValue(rider, out mount)
                && mount != null
                && mount.IsActive())
            {
                return true;
            }

            // 16 is a squared distance, so the search radius is 4 units.
            mount = FindNearestRiderlessMount(hostMountPosition, 16.0f);
            if (mount == null)
            {
                return false;
            }

            _lastDetachedMountByRider[rider] = mount;
            return true;
        }
        /// <summary>
        /// Scans every mission agent for the closest active mount with no rider that lies strictly
        /// inside maxDistanceSq. Distances are compared squared, so no square root is needed.
        /// Example with 16: a mount offset by (3,2,0) gives 13 and qualifies, while one offset by
        /// (4,0,0) gives 16 and is rejected. Returns null when there is no mission or no mount
        /// qualifies.
        /// </summary>
        private Agent FindNearestRiderlessMount(Vec3 position, float maxDistanceSq)
        {
            Agent best = null;
            // bestDistanceSq starts at the limit, so even the first candidate must be inside the
            // radius, and each accepted candidate narrows the bound for the ones after it.
            float bestDistanceSq = maxDistanceSq;
            Mission mission = Mission.Current;
            if (mission == null)
            {
                return null;
            }

            foreach (Agent candidate in mission.Agents)
            {
                if (candidate == null || !candidate.IsActive() || !candidate.IsMount)
                {
                    continue;
                }

                if (candidate.RiderAgent != null)
                {
                    continue;
                }

                Vec3 delta = candidate.Position - position;
                float distanceSq = (delta.x * delta.x) + (delta.y * delta.y) + (delta.z * delta.z);
                if (distanceSq >= bestDistanceSq)
                {
                    continue;
                }

                best = candidate;
                bestDistanceSq = distanceSq;
            }

            return best;
        }
        /// <summary>
        /// Applies a host-reported mount-down. It places the rider and mount at the host's
        /// positions, kills the mount with a synthetic blow, detaches the mount from the rider and
        /// clears all pending mount state for the rider.
        /// </summary>
        public void HandleAgentMountDown(BattleAgentMountDownPacket packet)
        {
            if (!_agentsByHostIndex.TryGetValue(packet.RiderAgentIndex, out Agent rider)
                || rider == null)
            {
                return;
            }

            if (!rider.IsActive())
            {
                return;
            }

            Agent mount = rider.MountAgent;
            // With no active mount, the rider's host index is still added to
            // _reportedLocalMountDownRiderIndices, just as on the applied path, and then the
            // method returns.
            if (mount == null || !mount.IsActive())
            {
                _reportedLocalMountDownRiderIndices.Add(packet.RiderAgentIndex);
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE MOUNT-DOWN] skipped seq={packet.SequenceNumber} " +
                    $"riderHostIdx={packet.RiderAgentIndex} reason=no-active-mount");
                return;
            }

            // The affector is never null here, because resolution falls back to the rider.
            Agent affector = ResolveMountDownAffector(packet, mount, rider);
            Vec3 riderPosition = new Vec3(packet.RiderX, packet.RiderY, packet.RiderZ);
            Vec3 mountPosition = new Vec3(packet.MountX, packet.MountY, packet.MountZ);

            // The index is recorded before the apply starts, so it stays recorded even if a later
            // step throws.
            _reportedLocalMountDownRiderIndices.Add(packet.RiderAgentIndex);

            SpNativeFormProbe.LogAgentEvent(
                "client-mount-down-rider-before", rider, packet.RiderAgentIndex,
                $"seq={packet.SequenceNumber} mountLocal={mount.Index} affectorLocal={affector.Index}");
            SpNativeFormProbe.LogAgentEvent(
                "client-mount-down-mount-before", mount, null,
                $"seq={packet.SequenceNumber} riderHost={packet.RiderAgentIndex} riderLocal={rider.Index} affectorLocal={affector.Index}");

            // _authoritativeMountDownApplyDepth is raised for the whole apply and lowered in
            // finally, so it returns to its earlier value even when a step throws. Because it is a
            // counter, nested applies are allowed.
            _authoritativeMountDownApplyDepth++;
            try
            {
                // The rider and the mount are moved to the host's positions before the blow is
                // applied.
                rider.TeleportToPosition(riderPosition);
                rider.SetMovementDirection(Vec2.FromRotation(packet.LookAngle));

                mount.TeleportToPosition(mountPosition);
                // Damage is the larger of Health and HealthLimit plus one, rounded up, and at
                // least 1. Example: Health 80 and HealthLimit 100 give 101; Health 120.4 and
                // HealthLimit 100 give 121.4, which rounds up to 122.
                int syntheticDamage = Math.Max(
                    1,
                    (int)Math.Ceiling((double)(Math.Max(mount.Health, mount.HealthLimit) + 1.0f)));
                // IsKilled is passed through to the blow helper unchanged.
                ApplySyntheticFatalBlow(mount, affector, packet.IsKilled, syntheticDamage);

                // The rider's mount is cleared through the reflected SetMountAgentMethod only if
                // the rider still points at this mount and the method was found. Stats are then
                // recomputed for the unmounted rider. If the blow has already detached the mount,
                // this step is skipped.
                if (rider.HasMount && ReferenceEquals(rider.MountAgent, mount) && SetMountAgentMethod != null)
                {
                    NativeBreadcrumbs.LogCall(
                        "client", "MountDown.SetMountAgent(null)",
                        rider, packet.RiderAgentIndex,
                        $"mountLocalIdx={mount.Index}", true);
                    SetMountAgentMethod.Invoke(rider, new object[] { null });
                    rider.UpdateAgentStats();
                }

                // All per-rider mount bookkeeping is dropped, including the remembered detached
                // mount, so TryResolveMountForRemount will not pick the downed mount from its
                // memory.
                _mountIntent.Remove(rider);
                _dismountIntent.Remove(rider);
                _forceRemountedRiders.Remove(rider);
                _lastDetachedMountByRider.Remove(rider);

                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE MOUNT-DOWN] applied seq={packet.SequenceNumber} " +
                    $"riderHostIdx={packet.RiderAgentIndex} riderLocalIdx={rider.Index} " +
                    $"mountLocalIdx={mount.Index} state={(AgentState)packet.AgentState} killed={packet.IsKilled} " +
                    $"affectorLocalIdx={affector.Index}");

                SpNativeFormProbe.LogAgentEvent(
                    "client-mount-down-rider-after", rider, packet.RiderAgentIndex,
                    $"seq={packet.SequenceNumber} mountLocal={mount.Index} affectorLocal={affector.Index}");
                SpNativeFormProbe.LogAgentEvent(
                    "client-mount-down-mount-after", mount, null,
                    $"seq={packet.SequenceNumber} riderHost={packet.RiderAgentIndex} riderLocal={rider.Index} affectorLocal={affector.Index}");
            }
            catch (Exception ex)
            {
                // A failure logs both agents with the exception type and the sequence number, and
                // finally still restores the depth counter.
                SpNativeFormProbe.LogAgentEvent(
                    "client-mount-down-exception-rider", rider, packet.RiderAgentIndex,
                    $"seq={packet.SequenceNumber} type={ex.GetType().Name}");
                SpNativeFormProbe.LogAgentEvent(
                    "client-mount-down-exception-mount", mount, null,
                    $"seq={packet.SequenceNumber} riderHost={packet.RiderAgentIndex} type={ex.GetType().Name}");
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE MOUNT-DOWN] apply failed seq={packet.SequenceNumber} " +
                    $"riderHostIdx={packet.RiderAgentIndex}: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                _authoritativeMountDownApplyDepth--;
            }
        }
        /// <summary>
        /// Picks the cause agent for a mount-down: the packet's affector if it is
        /// a usable hostile, else any active hostile human agent, else the rider.
        /// </summary>
        private Agent ResolveMountDownAffector(
            BattleAgentMountDownPacket packet,
            Agent mount,
            Agent rider)
        {
            // An AffectorAgentIndex of 65535 skips the packet lookup. Otherwise the mapped agent
            // is used only if it passes IsUsableMountDownAffector.
            if (packet.AffectorAgentIndex != 65535
                && _agentsByHostIndex.TryGetValue(packet.AffectorAgentIndex, out Agent packetAffector)
                && IsUsableMountDownAffector(mount, packetAffector))
            {
                return packetAffector;
            }

            // The fallback takes the first usable agent in dictionary enumeration order, not the
            // nearest one.
            foreach (Agent candidate in _agentsByHostIndex.Values)
            {
                if (IsUsableMountDownAffector(mount, candidate))
                {
                    return candidate;
                }
            }

            // When no hostile human qualifies, the rider is returned, so the result is non-null
            // whenever the rider is non-null.
            return rider;
        }
        /// <summary>
        /// A usable affector is an active human agent, other than the mount, that has a Character
        /// and is an enemy of the mount. An exception from IsEnemyOf makes the candidate unusable.
        /// </summary>
        private static bool IsUsableMountDownAffector(Agent mount, Agent candidate)
        {
            if (mount == null
                || candidate == null
                || ReferenceEquals(candidate, mount)
                || !candidate.IsActive()
                || !candidate.IsHuman
                || candidate.Character == null)
            {
                return false;
            }

            try
            {
                return candidate.IsEnemyOf(mount);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reconciles a host snapshot of which agents are mounted with local state. Each mismatch
        /// is sent as a synthetic packet into the normal mount or dismount handler.
        /// </summary>
        public void HandleAgentMountTopology(BattleAgentMountTopologyPacket packet)
        {
            // A null or empty snapshot is ignored and does not advance the sequence.
            if (packet.Entries == null || packet.Entries.Length == 0)
            {
                return;
            }
            // Once a snapshot has been applied, any snapshot that IsSequenceStale reports as stale
            // is dropped. The first snapshot is always accepted.
            if (_mountTopologySequenceSeen && IsSequenceStale(packet.SequenceNumber, _lastAppliedMountTopologySequence))
            {
                return;
            }

            // The sequence is recorded before the entries are processed, so later stale snapshots
            // are refused even if handling an entry here fails.
            _lastAppliedMountTopologySequence = packet.SequenceNumber;
            _mountTopologySequenceSeen = true;

            for (int i = 0; i < packet.Entries.Length; i++)
            {
                BattleAgentMountTopologyEntry entry = packet.Entries[i];
                // Unmapped agents, inactive agents and the hero this client controls are skipped.
                if (!_agentsByHostIndex.TryGetValue(entry.AgentIndex, out Agent local)
                    || local == null
                    || !local.IsActive()
                    || IsLocalClientHero(entry.AgentIndex, local))
                {
                    continue;
                }

                if (entry.HasMount)
                {
                    if (local.HasMount)
                    {
                        // The agent is already mounted locally, so only its mounted puppet
                        // controller is ensured.
                        EnsureMountedPuppetController(local);
                    }
                    else if (!_mountIntent.ContainsKey(local))
                    {
                        // Not mounted and no pending intent: a mount packet is built from the
                        // entry's positions and look angle, so HandleAgentMount does the mount
                        // lookup and the teleports. If an intent is already pending, it is left to
                        // run.
                        var synthetic = new BattleAgentMountPacket
                        {
                            AgentIndex = entry.AgentIndex,
                            AgentX = entry.AgentX,
                            AgentY = entry.AgentY,
                            AgentZ = entry.AgentZ,
                            LookAngle = entry.LookAngle,
                            MountX = entry.MountX,
                            MountY = entry.MountY,
                            MountZ = entry.MountZ
                        };
                        HandleAgentMount(synthetic);
                    }
                }
                else
                {
                    // The host reports the agent as unmounted, so any pending remount intent is
                    // dropped first.
                    if (_mountIntent.Remove(local))
                    {
                        DiagnosticLog2.WriteLine(
                            $"[CLIENT SPNATIVE MOUNT-TOPO] cancelled pending remount hostIdx={entry.AgentIndex}: host now unmounted");
                    }

                    if (local.HasMount)
                    {
                        // A locally mounted agent is sent through HandleAgentDismount with a
                        // packet carrying the entry's positions and look angle.
                        var synthetic = new BattleAgentDismountPacket
                        {
                            AgentIndex = entry.AgentIndex,
                            AgentX = entry.AgentX,
                            AgentY = entry.AgentY,
                            AgentZ = entry.AgentZ,
                            LookAngle = entry.LookAngle,
                            MountX = entry.MountX,
                            MountY = entry.MountY,
                            MountZ = entry.MountZ
                        };
                        HandleAgentDismount(synthetic);
                    }
                }
            }
        }
        /// <summary>
        /// Starts or refreshes a dismount intent for a mapped remote rider. It stores hold
        /// positions, pins and stops the current mount, and then either places the rider directly
        /// when there is no mount agent or advances the pending dismount once.
        /// </summary>
        public void HandleAgentDismount(BattleAgentDismountPacket packet)
        {
            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out Agent rider)
                || rider == null)
            {
                return;
            }

            if (!rider.IsActive())
            {
                return;
            }

            // The local client's own hero is not driven by dismount packets.
            if (IsLocalClientHero(packet.AgentIndex, rider))
            {
                return;
            }

            // Any pending remount is removed before the HasMount check, so a dismount packet
            // cancels a remount even when the rider is not mounted and the method returns.
            bool cancelledRemount = _mountIntent.Remove(rider);
            if (!rider.HasMount)
            {
                return;
            }

            if (cancelledRemount)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE DISMOUNT] cancelled pending remount hostIdx={packet.AgentIndex}: dismount packet received");
            }

            // The rider is removed from _forceRemountedRiders once a dismount is applied.
            _forceRemountedRiders.Remove(rider);

            try
            {
                Agent mount = rider.MountAgent;
                Vec3 riderPosition = new Vec3(packet.AgentX, packet.AgentY, packet.AgentZ);
                Vec3 mountPosition = new Vec3(packet.MountX, packet.MountY, packet.MountZ);

                // An existing intent is reused. Its mount is replaced only when a mount is
                // present, and LastDriftSec is raised to at least 0.1: for example, 0.03 becomes
                // 0.1 and 0.5 stays 0.5.
                if (!_dismountIntent.TryGetValue(rider, out DismountIntent dismountIntent))
                {
                    dismountIntent = new DismountIntent(packet.AgentIndex, rider, mount);
                    _dismountIntent[rider] = dismountIntent;
                }
                else
                {
                    dismountIntent.Mount = mount ?? dismountIntent.Mount;
                    dismountIntent.LastDriftSec = Math.Max(dismountIntent.LastDriftSec, 0.1f);
                }
                // The hold position is taken from each packet, and the intent is marked Released.
                dismountIntent.HoldPosition = riderPosition;
                dismountIntent.HoldUntilSec = packet.LookAngle;
                dismountIntent.Released = true;

                if (mount != null && mount.IsActive())
                {
                    // An active mount is pinned: its hold position is stored, it is teleported
                    // there, and it is stopped with its AI paused and its speed clamped.
                    _detachedMountHoldPosition[mount] = mountPosition;
                    NativeBreadcrumbs.LogCall(
                        "client", "DismountIntent.TeleportCurrentMount", mount, packet.AgentIndex,
                        $"pos=({mountPosition.x:F1},{mountPosition.y:F1},{mountPosition.z:F1})", true);
                    mount.TeleportToPosition(mountPosition);
                    StopAgentForDismount(mount, pauseAi: true, clampSpeed: true);
                }

                LogDismountState("intent-before", packet.AgentIndex, rider);
                if (mount == null)
                {
                    // With no mount agent, nothing is ticked. The rider gets the Dismount event
                    // flag, is teleported, and is turned to the packet's look angle directly.
                    rider.EventControlFlags |= Agent.EventControlFlag.Dismount;
                    NativeBreadcrumbs.LogCall(
                        "client", "DismountIntent.TeleportRiderNoMount", rider, packet.AgentIndex,
                        $"pos=({riderPosition.x:F1},{riderPosition.y:F1},{riderPosition.z:F1})", true);
                    rider.TeleportToPosition(riderPosition);
                    NativeBreadcrumbs.LogCall(
                        "client", "DismountIntent.SetMovementDirectionNoMount", rider, packet.AgentIndex,
                        $"look={packet.LookAngle:F3}", false);
                    rider.SetMovementDirection(Vec2.FromRotation(packet.LookAngle));
                }
                else
                {
                    // Otherwise the pending dismount is advanced once right away with a 0.1 step.
                    TickPendingDismount(dismountIntent, 0.1f);
                }

                LogDismountState("intent-after", packet.AgentIndex, rider);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    string.Format(
                        "[CLIENT SPNATIVE] HandleAgentDismount idx={0} failed: {1}",
                        packet.AgentIndex,
                        ex.Message));
            }
        }
        /// <summary>
        /// Remounts a mapped remote rider. It finds a mount, records a MountIntent and the mount's
        /// hold position, places both agents, and runs the pending mount logic once. Riders that
        /// are already mounted, and riders with no mount found, are logged and left unchanged.
        /// </summary>
        public void HandleAgentMount(BattleAgentMountPacket packet)
        {
            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out Agent rider)
                || rider == null)
            {
                return;
            }

            if (!rider.IsActive())
            {
                return;
            }

            // The local client's own hero is not driven by mount packets.
            if (IsLocalClientHero(packet.AgentIndex, rider))
            {
                return;
            }

            try
            {
                if (rider.HasMount)
                {
                    DiagnosticLog2.WriteLine(string.Format(
                        "[CLIENT SPNATIVE MOUNT] already mounted hostIdx={0} localIdx={1}",
                        packet.AgentIndex,
                        rider.Index));
                    return;
                }

                Vec3 riderPosition = new Vec3(packet.AgentX, packet.AgentY, packet.AgentZ);
                Vec3 mountPosition = new Vec3(packet.MountX, packet.MountY, packet.MountZ);
                // Fails when there is neither a remembered mount nor a nearby mount without a
                // rider. Nothing is recorded in that case.
                if (!TryResolveMountForRemount(rider, mountPosition, out Agent mount))
                {
                    DiagnosticLog2.WriteLine(
                        $"[CLIENT SPNATIVE MOUNT] missing remount mount hostIdx={packet.AgentIndex} localIdx={rider.Index}");
                    return;
                }

                var intent = new MountIntent(
                    packet.AgentIndex,
                    rider,
                    mount,
                    riderPosition,
                    mountPosition,
                    packet.LookAngle);
                // The intent and the hold position are stored before any teleport, so if a later
                // step throws, the catch logs the error and both entries stay recorded.
                _mountIntent[rider] = intent;
                _detachedMountHoldPosition[mount] = mountPosition;

                // Place the mount, prepare it for the remount, restore the
                // rider, place the rider, then let the pending mount tick run.
                NativeBreadcrumbs.LogCall(
                    "client", "MountIntent.TeleportMount", mount, packet.AgentIndex,
                    $"pos=({mountPosition.x:F1},{mountPosition.y:F1},{mountPosition.z:F1})", true);
                mount.TeleportToPosition(mountPosition);
                PrepareMountForRemount(mount);
                RestoreAgentAfterDismountIntent(rider, pausedForHide: false);

                NativeBreadcrumbs.LogCall(
                    "client", "MountIntent.TeleportRider", rider, packet.AgentIndex,
                    $"pos=({riderPosition.x:F1},{riderPosition.y:F1},{riderPosition.z:F1})", true);
                rider.TeleportToPosition(riderPosition);
                NativeBreadcrumbs.LogCall(
                    "client", "MountIntent.SetMovementDirection", rider, packet.AgentIndex,
                    $"look={packet.LookAngle:F3}", false);
                rider.SetMovementDirection(Vec2.FromRotation(packet.LookAngle));

                LogMountState("intent-before", packet.AgentIndex, rider, mount);
                // Uses the same 0.1 step that HandleAgentDismount uses for its immediate tick.
                TickPendingMount(intent, 0.1f);

                LogMountState("intent-after", packet.AgentIndex, rider, mount);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    string.Format(
                        "[CLIENT SPNATIVE] HandleAgentMount idx={0} failed: {1}",
                        packet.AgentIndex,
                        ex.Message));
            }
        }
        /// <summary>
        /// Changes only the visual wield state of a remote agent from a host wield packet. The
        /// primary and offhand indices for each agent are kept in _visualWieldStateByHostIndex, and
        /// the agent is redrawn from them.
        /// </summary>
        public void HandleAgentWielded(BattleAgentWieldedPacket packet)
        {
            // Host indices known to be dead are ignored before any lookup.
            if (_deadHostAgentIndices.Contains(packet.AgentIndex))
            {
                return;
            }
            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out Agent targetAgent)
                || targetAgent == null)
            {
                return;
            }

            if (!targetAgent.IsActive())
            {
                return;
            }

            // Runs only while _wieldContextLogged is false and then sets it. Each network-role
            // read is guarded separately, so a read that throws is logged by its exception type
            // and the others still report.
            if (!_wieldContextLogged)
            {
                _wieldContextLogged = true;
                bool c1 = false, c2 = false, c3 = false, c4 = false;
                string err = "";
                try { c1 = GameNetwork.IsClientOrReplay; } catch (Exception ex) { err += "clientOrReplay=" + ex.GetType().Name + ";"; }
                try { c2 = GameNetwork.IsClient; } catch (Exception ex) { err += "client=" + ex.GetType().Name + ";"; }
                try { c3 = GameNetwork.IsReplay; } catch (Exception ex) { err += "replay=" + ex.GetType().Name + ";"; }
                try { c4 = GameNetwork.IsServer; } catch (Exception ex) { err += "server=" + ex.GetType().Name + ";"; }
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE WIELD-CONTEXT] first wield packet " +
                    $"hostIdx={packet.AgentIndex} slot=0x{packet.SlotIndex:X2} " +
                    $"GameNetwork.IsClientOrReplay={c1} " +
                    $"IsClient={c2} IsReplay={c3} IsServer={c4} " +
                    $"errs=[{(err == "" ? "none" : err)}]");
            }

            // While this debug setting is on, every wield packet is logged and dropped.
            if (CoopSession.DisableSpNativeWieldApply)
            {
                DiagnosticLog2.WriteLine(
                    "[CLIENT SPNATIVE DEBUG-GATE] wield-apply suppressed " +
                    $"hostIdx={packet.AgentIndex} localIdx={targetAgent.Index} " +
                    $"slot=0x{packet.SlotIndex:X2} offhand={packet.IsOffHand} " +
                    $"instant={packet.IsInstant} char={targetAgent.Character?.StringId ?? "?"}");
                return;
            }

            try
            {
                // Slot 255 skips validation and later becomes -1, which clears that hand. Any
                // other slot must be between WeaponItemBeginSlot and Weapon4, inclusive.
                if (packet.SlotIndex != 255)
                {
                    EquipmentIndex wieldSlotForValidation = (EquipmentIndex)packet.SlotIndex;
                    if (wieldSlotForValidation < EquipmentIndex.WeaponItemBeginSlot
                        || wieldSlotForValidation > EquipmentIndex.Weapon4)
                    {
                        DiagnosticLog2.WriteLine(
                            "[CLIENT SPNATIVE WIELD] packet ignored; invalid visual slot " +
                            $"hostIdx={packet.AgentIndex} slot=0x{packet.SlotIndex:X2}");
                        return;
                    }
                }

                // An agent whose controlling player id is 0 is not changed here. An agent with no
                // entry continues.
                byte controllingPlayerIdForWield;
                if (_controllingPlayerIdByHostIndex.TryGetValue(
                        packet.AgentIndex,
                        out controllingPlayerIdForWield)
                    && controllingPlayerIdForWield == 0)
                {
                    return;
                }

                // State is created on first use and seeded from the agent's current indices, so a
                // packet for one hand keeps the other hand's value. Example: an agent holding slot
                // 0 as primary and slot 1 as offhand gets an offhand packet for slot 2, which
                // gives active 0 and visual 2.
                if (!_visualWieldStateByHostIndex.TryGetValue(
                        packet.AgentIndex,
                        out VisualWieldState wieldState))
                {
                    wieldState = new VisualWieldState();
                    _visualWieldStateByHostIndex[packet.AgentIndex] = wieldState;
                }
                if (!wieldState.Wielded)
                {
                    wieldState.ActiveWeaponIndex = (int)targetAgent.GetPrimaryWieldedItemIndex();
                    wieldState.VisualWeaponIndex = (int)targetAgent.GetOffhandWieldedItemIndex();
                    wieldState.Wielded = true;
                }

                // ActiveWeaponIndex holds the primary slot and VisualWeaponIndex holds the offhand
                // slot.
                int packetVisualSlot = packet.SlotIndex == 255
                    ? -1
                    : (int)packet.SlotIndex;
                if (packet.IsOffHand)
                {
                    wieldState.VisualWeaponIndex = packetVisualSlot;
                }
                else
                {
                    wieldState.ActiveWeaponIndex = packetVisualSlot;
                }

                ApplyWieldVisualRefresh(
                    targetAgent,
                    packet.AgentIndex,
                    wieldState.ActiveWeaponIndex,
                    wieldState.VisualWeaponIndex,
                    "wield-packet-visual-only",
                    debugLog: true);

                // The firing order is mirrored from the primary index after the visual refresh.
                MirrorFiringOrderFromVisualPrimary(targetAgent, packet.AgentIndex, wieldState.ActiveWeaponIndex);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    string.Format(
                        "[CLIENT SPNATIVE] HandleAgentWielded idx={0} slot={1} failed: {2}",
                        packet.AgentIndex,
                        packet.SlotIndex,
                        ex.Message));
            }
        }
        /// <summary>
        /// Removes a weapon slot from a remote agent and clears that slot from the visual wield
        /// state if either hand was using it.
        /// </summary>
        public void HandleAgentEquipmentRemoved(BattleAgentEquipmentRemovedPacket packet)
        {
            if (_deadHostAgentIndices.Contains(packet.AgentIndex))
            {
                return;
            }
            if (!_agentsByHostIndex.TryGetValue(packet.AgentIndex, out Agent targetAgent)
                || targetAgent == null)
            {
                return;
            }

            if (!targetAgent.IsActive())
            {
                return;
            }

            // Only slot numbers 0 through 4 are accepted.
            if (packet.SlotIndex < 0 || packet.SlotIndex > 4)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE EQUIP-REMOVE] ignored invalid slot hostIdx={packet.AgentIndex} slot={packet.SlotIndex}");
                return;
            }
            try
            {
                EquipmentIndex removedSlot = (EquipmentIndex)packet.SlotIndex;

                // If no state exists yet, it is seeded from the agent's current wield indices, as
                // in HandleAgentWielded, before the hands are compared.
                if (!_visualWieldStateByHostIndex.TryGetValue(
                        packet.AgentIndex,
                        out VisualWieldState wieldState))
                {
                    wieldState = new VisualWieldState
                    {
                        ActiveWeaponIndex = (int)targetAgent.GetPrimaryWieldedItemIndex(),
                        VisualWeaponIndex = (int)targetAgent.GetOffhandWieldedItemIndex(),
                        Wielded = true
                    };
                    _visualWieldStateByHostIndex[packet.AgentIndex] = wieldState;
                }

                // The two hands are checked separately, so a slot held in both is cleared from
                // both. Example: active 1 and visual 1 with slot 1 removed give -1 and -1, and a
                // refresh.
                bool removedWieldVisual = false;
                if (wieldState.ActiveWeaponIndex == packet.SlotIndex)
                {
                    wieldState.ActiveWeaponIndex = -1;
                    removedWieldVisual = true;
                }
                if (wieldState.VisualWeaponIndex == packet.SlotIndex)
                {
                    wieldState.VisualWeaponIndex = -1;
                    removedWieldVisual = true;
                }

                // Remove through the native call only when the slot still holds something.
                MissionWeapon removedWeapon = targetAgent.Equipment[removedSlot];
                if (!removedWeapon.IsEmpty || removedWeapon.Item != null)
                {
                    targetAgent.RemoveEquippedWeapon(removedSlot);
                }
                // Any pending wield visual refresh for this host index is dropped. The refresh
                // below runs only when a hand changed.
                _pendingWieldVisualRefreshByHostIndex.Remove(packet.AgentIndex);
                if (removedWieldVisual)
                {
                    ApplyWieldVisualRefresh(
                        targetAgent,
                        packet.AgentIndex,
                        wieldState.ActiveWeaponIndex,
                        wieldState.VisualWeaponIndex,
                        "equipment-removed",
                        false);
                }

                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE EQUIP-REMOVE] applied hostIdx={packet.AgentIndex} " +
                    $"slot={packet.SlotIndex} visualChanged={removedWieldVisual}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.WriteLine(
                    $"[CLIENT SPNATIVE EQUIP-REMOVE] failed hostIdx={packet.AgentIndex} " +
                    $"slot={packet.SlotIndex}: {ex.Message}");
            }
        }
    }
}
