/*
 * Test helpers that push the host's campaign into fixed siege states and pull it back out. The
 * start helpers check the inputs, declare war if the factions are not already at war, park the
 * main party at the gate and start a siege event. They can then force preparation to complete and
 * place siege engines through reflection, broadcast the new state with a full siege sync, and
 * report success only if the main party's besieger camp points at the target settlement. Other
 * helpers enter or leave siege defense, force-end a siege, build sorted party-id summaries, pick
 * an outside interrupter, and add or remove fixture parties in KeyRegistry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BannerlordTogether;
using Diagnostics;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Steps run in a fixed order: check the inputs, make the factions hostile, move to the
        /// gate and hold, start the siege, force preparation, optionally seed engines, then sync.
        /// The preparation and engine results only feed the log line. The return value is true only
        /// when the main party's camp reports this settlement as besieged, so a siege that started
        /// without attaching the main party returns false with an empty error.
        /// </summary>
        private static bool TryStartHostPlayerAttackerSiegeForTest(
            Settlement settlement,
            string reason,
            out string error,
            AttackerRole engineSeedProfile = AttackerRole.None)
        {
            error = "";
            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                error = "main party not loaded";
                return false;
            }

            // A missing settlement or a settlement without a town garrison is rejected here,
            // before anything changes, so the error names the id or "null".
            if (settlement?.Town?.GarrisonParty == null)
            {
                error = $"settlement '{settlement?.StringId ?? "null"}' has no garrison party";
                return false;
            }

            if (settlement.SiegeEvent != null || settlement.IsUnderSiege)
            {
                error = $"settlement '{settlement.StringId}' already under siege";
                return false;
            }

            try
            {
                var playerFaction = mainParty.MapFaction;
                var settlementFaction = settlement.MapFaction;
                // War is declared only between two different, non-null factions that are not
                // already at war, and a kingdom full sync follows so that clients see the new war
                // before the siege packet arrives.
                if (playerFaction != null && settlementFaction != null &&
                    !ReferenceEquals(playerFaction, settlementFaction) &&
                    !FactionManager.IsAtWarAgainstFaction(playerFaction, settlementFaction))
                {
                    FactionManager.DeclareWar(playerFaction, settlementFaction);
                    KingdomSyncBehavior.Instance?.SendFullSync();
                }

                // The party is placed on the gate position and set to hold before StartSiegeEvent,
                // so the siege begins from the gate and the party does not move away from it.
                mainParty.Position = settlement.GatePosition;
                mainParty.SetMoveModeHold();
                Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, mainParty);
                TrySetHostSiegePreparationComplete(settlement, reason, out string prepDetail);
                var engineDetail = "not-requested";
                if (engineSeedProfile != AttackerRole.None)
                    TrySeedHostSiegeEnginesForTest(settlement, reason, engineSeedProfile, out engineDetail);
                SiegeSyncBehavior.Instance?.SendFullSync();
                DiagnosticLog2.Log($"[BT TEST] {reason}: host player attacker siege started settlement={settlement.StringId} mainSiege={mainParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none"} preparation={prepDetail} engines={engineDetail}");
                // The ids are compared with ordinal equality, and the null chain collapses to an
                // empty string, so a missing camp or siege event gives false rather than an
                // exception.
                return string.Equals(
                    mainParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                    settlement.StringId,
                    StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                // Any exception after the war step returns false with the innermost message, but
                // changes already applied, such as a declared war or a moved party, are not rolled
                // back.
                error = ex.GetBaseException().Message;
                DiagnosticLog2.Log($"[BT TEST] {reason}: host attacker siege start failed settlement={settlement.StringId} ex={error}");
                return false;
            }
        }

        /// <summary>
        /// Always tries a ram and a siege tower in the attacker's melee slots 0 and 1.
        /// AttackerBasic and BalancedBasic also add an attacker onager in ranged slot 2, and only
        /// BalancedBasic adds a defender fire catapult in ranged slot 0 when the defender side has
        /// an engine container. Returns true when at least one engine was placed, with detail
        /// listing each one.
        /// </summary>
        private static bool TrySeedHostSiegeEnginesForTest(
            Settlement settlement,
            string reason,
            AttackerRole profile,
            out string detail)
        {
            var siegeEvent = settlement?.SiegeEvent;
            var attackerSide = siegeEvent?.GetSiegeEventSide(BattleSideEnum.Attacker);
            var defenderSide = siegeEvent?.GetSiegeEventSide(BattleSideEnum.Defender);
            // Without a siege event or attacker engine container there is nowhere to deploy, so
            // nothing is attempted and a fixed detail code is returned.
            if (siegeEvent == null || attackerSide == null || attackerSide.SiegeEngines == null)
            {
                detail = "missing-attacker-siege-side";
                return false;
            }

            var seeded = new List<string>();
            try
            {
                // The ram is seeded before the tower so it claims melee slot 0 first; if slot 0
                // were already taken, both would fall back to the first empty melee slot.
                SeedSiegeEngine(DefaultSiegeEngineTypes.Ram, BattleSideEnum.Attacker, attackerSide.SiegeEngines, false, 0, siegeEvent, attackerSide, seeded);
                SeedSiegeEngine(DefaultSiegeEngineTypes.SiegeTower, BattleSideEnum.Attacker, attackerSide.SiegeEngines, false, 1, siegeEvent, attackerSide, seeded);
                if (profile == AttackerRole.AttackerBasic ||
                    profile == AttackerRole.BalancedBasic)
                {
                    SeedSiegeEngine(DefaultSiegeEngineTypes.Onager, BattleSideEnum.Attacker, attackerSide.SiegeEngines, true, 2, siegeEvent, attackerSide, seeded);
                }

                if (profile == AttackerRole.BalancedBasic &&
                    defenderSide?.SiegeEngines != null)
                {
                    SeedSiegeEngine(DefaultSiegeEngineTypes.FireCatapult, BattleSideEnum.Defender, defenderSide.SiegeEngines, true, 0, siegeEvent, defenderSide, seeded);
                }

                // For example, a ram in slot 0 and a tower in slot 1 give something like
                // "<ram-id>@0:<hp>,<tower-id>@1:<hp>", while an empty list gives "none-seeded" and
                // a false result.
                detail = seeded.Count == 0 ? "none-seeded" : string.Join(",", seeded);
                return seeded.Count > 0;
            }
            catch (Exception ex)
            {
                // The detail keeps the exception type and base message, and the full exception
                // goes to the log. Engines seeded before the throw stay deployed.
                detail = "exception=" + ex.GetType().Name + ":" + ex.GetBaseException().Message;
                DiagnosticLog2.Log($"[BT TEST] {reason}: failed to seed attacker siege engines settlement={settlement?.StringId ?? "none"} ex={ex}");
                return false;
            }
        }

        /// <summary>
        /// Deploys one fully built engine into the chosen container and appends
        /// "typeId@slot:hitpoints" to seeded. It silently does nothing when the type is null, the
        /// slot array is missing or empty, or no slot is free.
        /// </summary>
        private static void SeedSiegeEngine(
            SiegeEngineType engineType,
            BattleSideEnum side,
            SiegeEvent.SiegeEnginesContainer container,
            bool isRanged,
            int preferredSlot,
            SiegeEvent siegeEvent,
            ISiegeEventSide siegeSide,
            List<string> seeded)
        {
            if (engineType == null)
                return;

            var slots = isRanged
                ? container.DeployedRangedSiegeEngines
                : container.DeployedMeleeSiegeEngines;
            if (slots == null || slots.Length == 0)
                return;

            // Slot choice: for example, with two ranged slots and preferredSlot 2, the index is
            // out of range, so slot 0 is used. If that slot is occupied, the first null slot is
            // found instead. A full array gives -1 and the method returns without deploying.
            var slotIndex = preferredSlot >= 0 && preferredSlot < slots.Length
                ? preferredSlot
                : 0;
            if (slots[slotIndex] != null)
            {
                slotIndex = Array.FindIndex(slots, slot => slot == null);
            }

            if (slotIndex < 0)
                return;

            // Hit points come from the campaign's siege event model when it is reachable.
            // Otherwise the engine type's base hit points are used, raised to at least 1.
            var hitPoints = Campaign.Current?.Models?.SiegeEventModel?.GetSiegeEngineHitPoints(siegeEvent, engineType, side)
                ?? Math.Max(engineType.BaseHitPoints, 1f);
            // Progress is passed as 1 to the constructor and set again to 1 with the hit points,
            // so the engine counts as finished and at full health when it is deployed.
            var engine = new SiegeEvent.SiegeEngineConstructionProgress(engineType, 1f, hitPoints);
            engine.SetProgress(1f);
            engine.SetHitpoints(hitPoints);
            container.DeploySiegeEngineAtIndex(engine, slotIndex);
            // A ranged engine deployed without a ranged siege object gets one created here, tied
            // to the side it was seeded for.
            if (engineType.IsRanged && engine.RangedSiegeEngine == null)
            {
                siegeEvent.CreateSiegeObject(engine, siegeSide);
            }

            seeded.Add($"{engineType.StringId}@{slotIndex}:{hitPoints:0.0}");
        }

        /// <summary>
        /// The same start sequence as the main attacker helper, but it does not force preparation
        /// or seed engines, so the siege stays in whatever state StartSiegeEvent leaves it. The log
        /// line records the settlement's current siege state so that test runs can confirm
        /// preparation was left alone.
        /// </summary>
        private static bool TryStartHostPlayerAttackerSiegeForPassiveWaitTest(
            Settlement settlement,
            string reason,
            out string error)
        {
            error = "";
            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                error = "main party not loaded";
                return false;
            }

            if (settlement?.Town?.GarrisonParty == null)
            {
                error = $"settlement '{settlement?.StringId ?? "null"}' has no garrison party";
                return false;
            }

            if (settlement.SiegeEvent != null || settlement.IsUnderSiege)
            {
                error = $"settlement '{settlement.StringId}' already under siege";
                return false;
            }

            try
            {
                var playerFaction = mainParty.MapFaction;
                var settlementFaction = settlement.MapFaction;
                if (playerFaction != null && settlementFaction != null &&
                    !ReferenceEquals(playerFaction, settlementFaction) &&
                    !FactionManager.IsAtWarAgainstFaction(playerFaction, settlementFaction))
                {
                    FactionManager.DeclareWar(playerFaction, settlementFaction);
                    KingdomSyncBehavior.Instance?.SendFullSync();
                }

                mainParty.Position = settlement.GatePosition;
                mainParty.SetMoveModeHold();
                Campaign.Current.SiegeEventManager.StartSiegeEvent(settlement, mainParty);
                SiegeSyncBehavior.Instance?.SendFullSync();
                DiagnosticLog2.Log($"[BT TEST] {reason}: host player attacker passive-wait siege started settlement={settlement.StringId} mainSiege={mainParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "none"} " +
                    $"state={settlement.CurrentSiegeState} prep=not-forced-complete");
                return string.Equals(
                    mainParty.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                    settlement.StringId,
                    StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                DiagnosticLog2.Log($"[BT TEST] {reason}: host passive attacker siege start failed settlement={settlement.StringId} ex={error}");
                return false;
            }
        }

        /// <summary>
        /// Walks by reflection from the siege event to the camp (the first member typed
        /// "BesiegerCamp"), then to "SiegeEngines", then to "SiegePreparations". It sets that
        /// object's possibly non-public Progress to 1 and then reads IsPreparationComplete back
        /// through the public API. The result is that read, so a setter that runs but does not
        /// complete the camp returns false.
        /// </summary>
        private static bool TrySetHostSiegePreparationComplete(Settlement settlement, string reason, out string detail)
        {
            detail = "not-applied";
            try
            {
                object siegeEvent = settlement?.SiegeEvent;
                object besiegerCamp = siegeEvent != null ? GetE2EMemberByTypeName(siegeEvent, "BesiegerCamp") : null;
                object siegeEngines = besiegerCamp != null ? GetE2EMemberByName(besiegerCamp, "SiegeEngines") : null;
                object preparations = siegeEngines != null ? GetE2EMemberByName(siegeEngines, "SiegePreparations") : null;
                // A null anywhere along the chain, whether no siege, no camp, no engines or no
                // preparations, ends here with one shared detail code.
                if (preparations == null)
                {
                    detail = "missing-preparations";
                    return false;
                }

                var progressSetter = preparations.GetType()
                    .GetProperty("Progress", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetSetMethod(true);
                if (progressSetter == null)
                {
                    detail = "missing-progress-setter";
                    return false;
                }

                // The value is boxed as a float, 1f, and must match the property's type, or Invoke
                // throws and the catch below reports it.
                progressSetter.Invoke(preparations, new object[] { 1f });
                var complete = settlement?.SiegeEvent?.BesiegerCamp?.IsPreparationComplete == true;
                detail = $"progress=1.000;complete={(complete ? 1 : 0)}";
                if (!complete)
                {
                    DiagnosticLog2.Log($"[BT TEST] {reason}: siege preparation progress set but camp is not complete settlement={settlement?.StringId ?? "none"}");
                }
                return complete;
            }
            catch (Exception ex)
            {
                detail = "exception=" + ex.GetType().Name + ":" + ex.GetBaseException().Message;
                DiagnosticLog2.Log($"[BT TEST] {reason}: failed to complete siege preparation settlement={settlement?.StringId ?? "none"} ex={ex}");
                return false;
            }
        }

        /// <summary>
        /// Finds the first instance property, public or not, whose declared type's short Name
        /// equals typeName, then falls back to fields in the same way. Reflection does not
        /// guarantee member order, so a type with two members of that type may give either one.
        /// Returns null when nothing matches.
        /// </summary>
        private static object GetE2EMemberByTypeName(object instance, string typeName)
        {
            var type = instance.GetType();
            var property = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(candidate => candidate.PropertyType.Name.Equals(typeName, StringComparison.Ordinal));
            if (property != null)
                return property.GetValue(instance);

            var field = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(candidate => candidate.FieldType.Name.Equals(typeName, StringComparison.Ordinal));
            return field?.GetValue(instance);
        }

        /// <summary>
        /// Tries each name in turn, property before field, and returns the first member found even
        /// if its value is null. Later names are not tried after a hit, and the result is null only
        /// when no name matches.
        /// </summary>
        private static object GetE2EMemberByName(object instance, params string[] names)
        {
            var type = instance.GetType();
            foreach (var name in names)
            {
                var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null)
                    return property.GetValue(instance);

                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                    return field.GetValue(instance);
            }

            return null;
        }

        /// <summary>
        /// Gathers the preferred party, the visible ghost party and every party in the siege camp
        /// into a set that never contains the main party. It then removes the camp's siege parties,
        /// detaches and clears each gathered party, and ends the siege, falling back to clearing it
        /// by hand. Finally it clears the host's encounter and sends both a siege-ended packet and
        /// a full sync. Each step catches its own failure so later cleanup still runs.
        /// </summary>
        private static void ForceEndSiegeForTest(Settlement settlement, MobileParty preferredParty, string reason)
        {
            var parties = new HashSet<MobileParty>();
            AddPartyToList(preferredParty);
            AddPartyToList(FindTestGhostParty());

            var camp = settlement.SiegeEvent?.BesiegerCamp;
            if (camp != null)
            {
                try
                {
                    // Parties are read from the camp before RemoveAllSiegeParties runs, so the set
                    // reflects the camp's membership at that point.
                    var involved = camp.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege);
                    if (involved != null)
                    {
                        foreach (var party in involved)
                            AddPartyToList(party.MobileParty);
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Log($"[BT TEST] {reason}: failed to collect siege parties for {settlement.StringId}: {ex.Message}");
                }

                try { camp.RemoveAllSiegeParties(); }
                catch (Exception ex) { DiagnosticLog2.Log($"[BT TEST] {reason}: RemoveAllSiegeParties failed for {settlement.StringId}: {ex.Message}"); }
            }

            foreach (var party in parties)
            {
                if (party != MobileParty.MainParty)
                    SiegeSyncBehavior.DetachPartyFromBesiegerCamp(party, $"e2e force-end {settlement.StringId}: {reason}");
                // Each party's camp link is cleared and its visual marked dirty even if the detach
                // call had already done so; failures here are ignored so that the remaining
                // parties are still processed.
                try { party.BesiegerCamp = null; } catch { }
                try { party.Party?.SetVisualAsDirty(); } catch { }
            }

            if (settlement.SiegeEvent != null || settlement.IsUnderSiege)
            {
                try { settlement.FinalizeSiegeEvent(); }
                catch (Exception ex) { DiagnosticLog2.Log($"[BT TEST] {reason}: FinalizeSiegeEvent failed for {settlement.StringId}: {ex.Message}"); }

                // If FinalizeSiegeEvent throws or leaves the siege active, the event is dropped
                // directly and the settlement's level mask and visual are marked dirty so the map
                // refreshes.
                if (settlement.SiegeEvent != null || settlement.IsUnderSiege)
                {
                    try
                    {
                        settlement.SiegeEvent = null;
                        settlement.Party.SetLevelMaskIsDirty();
                        settlement.Party.SetVisualAsDirty();
                    }
                    catch { }
                }
            }

            try { ClearHostPlayerEncounterForTest(reason); } catch { }

            // Clients get an explicit "not started" packet with empty factions and party lists,
            // followed by a full siege sync. The final log reports whether the siege is still
            // active and how many parties were handled.
            CoopSession.Server?.BroadcastSiegeEventChanged(new SiegeEventChangedPacket
            {
                SettlementStringId = settlement.StringId,
                IsSiegeStarted = false,
                AttackerFactionId = "",
                DefenderFactionId = "",
                BesiegerPartyIds = Array.Empty<string>(),
                BesiegerPartyRefs = Array.Empty<BattlePartyRef>()
            });

            SiegeSyncBehavior.Instance?.SendFullSync();
            DiagnosticLog2.Log($"[BT TEST] {reason}: force-ended siege for {settlement.StringId} active={settlement.SiegeEvent != null || settlement.IsUnderSiege} parties={parties.Count}");

            void AddPartyToList(MobileParty party)
            {
                if (party == null || ReferenceEquals(party, MobileParty.MainParty))
                    return;
                parties.Add(party);
            }
        }

        /// <summary>
        /// Builds an ordinal set of attacker ids from the camp's siege parties and the camp leader,
        /// skipping the main party in both. The main party and the anchor party are then added only
        /// if IsSiegeAttackingParty accepts them. Failures while reading the camp are logged or
        /// ignored, and whatever was gathered is still returned.
        /// </summary>
        private static IEnumerable<string> GetSiegeAttackerPartyIds(Settlement settlement, MobileParty anchorParty)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var camp = settlement?.SiegeEvent?.BesiegerCamp;
            if (camp == null)
                return ids;

            try
            {
                var involved = camp.GetInvolvedPartiesForEventType(MapEvent.BattleTypes.Siege);
                if (involved != null)
                {
                    foreach (var party in involved)
                    {
                        var itemId = party.MobileParty?.StringId;
                        if (!string.IsNullOrEmpty(itemId) && !ReferenceEquals(party.MobileParty, MobileParty.MainParty))
                            ids.Add(itemId);
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[BT TEST] BuildSiegeSummary: failed to collect siege attackers for {settlement?.StringId ?? "none"}: {ex.Message}");
            }

            try
            {
                var leader = camp.LeaderParty;
                if (leader != null && IsSiegeAttackingParty(leader, settlement) && !ReferenceEquals(leader, MobileParty.MainParty))
                    ids.Add(leader.StringId);
            }
            catch { }

            var mainParty = MobileParty.MainParty;
            if (mainParty != null && IsSiegeAttackingParty(mainParty, settlement)) ids.Add(mainParty.StringId);
            if (anchorParty != null && !ReferenceEquals(anchorParty, MobileParty.MainParty) && IsSiegeAttackingParty(anchorParty, settlement))
                ids.Add(anchorParty.StringId);

            return ids;
        }

        /// <summary>
        /// Returns at most one id, the town's garrison party. Villages, castles without a town or
        /// missing garrisons give an empty set.
        /// </summary>
        private static IEnumerable<string> GetSettlementDefenderPartyIds(Settlement settlement)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var garrisonParty = settlement?.Town?.GarrisonParty;
            var garrisonItemId = garrisonParty?.StringId;
            if (!string.IsNullOrEmpty(garrisonItemId))
                ids.Add(garrisonItemId);
            return ids;
        }

        private static string BuildSettlementDefenderSummary(Settlement settlement)
        {
            if (settlement == null)
                return "";

            // Each defender id is resolved through FindPartyById, and unresolved ids are dropped.
            // The rest are sorted ordinally and joined with commas, so a lone garrison gives just
            // its id and no party gives an empty string.
            return string.Join(",",
                GetSettlementDefenderPartyIds(settlement)
                    .Select(FindPartyById)
                    .Where(party => party != null)
                    .Select(party => party.StringId)
                    .OrderBy(id => id, StringComparer.Ordinal));
        }

        /// <summary>
        /// Picks an active lord party, other than the main party and the besieger, that is not in a
        /// map event, not at sea, not in a village, and whose faction is at war with the
        /// besieger's. Parties that already have a besieger camp are ranked first, then the nearest
        /// to the settlement's outside position. Returns null when any input is missing or no party
        /// qualifies.
        /// </summary>
        private static MobileParty FindOutsideInterrupterForSiege(MobileParty besieger, Settlement settlement)
        {
            var mobileParties = Campaign.Current?.MobileParties;
            if (mobileParties == null || besieger == null || settlement == null)
                return null;

            var position = BesiegedSettlementOutsidePosition(settlement);
            return mobileParties
                .Where(party =>
                    party != null &&
                    !ReferenceEquals(party, MobileParty.MainParty) &&
                    !ReferenceEquals(party, besieger) &&
                    party.IsActive &&
                    party.Party?.IsActive == true &&
                    party.Party?.MapEvent == null &&
                    party.IsLordParty &&
                    party.MapFaction != null &&
                    besieger.MapFaction != null &&
                    party.MapFaction.IsAtWarWith(besieger.MapFaction) &&
                    !party.IsCurrentlyAtSea &&
                    !party.IsInVillage)
                .OrderBy(party => party.BesiegerCamp != null ? 0 : 1)
                .ThenBy(party => party.Position.Distance(position))
                .FirstOrDefault();
        }

        /// <summary>
        /// Null counts as no interruption; otherwise both a battle outside the walls and a
        /// sally-out qualify.
        /// </summary>
        private static bool IsSiegeOutsideInterruptionEvent(MapEvent mapEvent)
        {
            if (mapEvent == null)
                return false;
            return mapEvent.IsSiegeOutside || mapEvent.IsSallyOut;
        }

        // Derive a deterministic diagnostic battle id from the settlement id.
        private static uint BuildE2EDiagnosticBattleId(Settlement settlement)
        {
            // The loop is 32-bit FNV-1a over the id's UTF-16 chars, and unchecked lets the
            // multiply wrap. For example, "a" hashes to 0xE40C292C, which is XORed with the fixed
            // prefix to give 0x06EE292C. A null StringId is hashed as if it had no characters.
            unchecked
            {
                const uint offset = 2166136261u;
                const uint prime = 16777619u;
                uint hash = offset;
                var id = settlement.StringId ?? string.Empty;
                for (int i = 0; i < id.Length; i++)
                {
                    hash ^= id[i];
                    hash *= prime;
                }

                const uint diagnosticPrefix = 0xE2E20000u;
                return diagnosticPrefix ^ hash;
            }
        }

        /// <summary>
        /// Finishes the host's current player encounter, if there is one. A failure is logged and
        /// never thrown, so callers can use it as a cleanup step.
        /// </summary>
        private static void ClearHostPlayerEncounterForTest(string reason)
        {
            try
            {
                if (PlayerEncounter.Current == null)
                    return;

                PlayerEncounter.Finish(false);
                DiagnosticLog2.Log($"[BT TEST] {reason}: cleared host player encounter");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[BT TEST] {reason}: PlayerEncounter.Finish failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Requires a siege already in progress. Moves the main party to the gate and holds it,
        /// opens a settlement encounter, enters the settlement only if the main hero is not already
        /// in it, then starts the player siege as defender and its preparation. The result is true
        /// once these calls return without an exception; no later state is checked.
        /// </summary>
        private static bool TryEnterHostSiegeDefenseForTest(Settlement settlement, string reason, out string error)
        {
            error = "";
            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                error = "main party not loaded";
                return false;
            }
            if (settlement?.SiegeEvent == null)
            {
                error = $"settlement '{settlement?.StringId ?? "null"}' has no active siege";
                return false;
            }

            try
            {
                mainParty.Position = settlement.GatePosition;
                mainParty.SetMoveModeHold();
                EncounterManager.StartSettlementEncounter(mainParty, settlement);
                if (!string.Equals(Hero.MainHero?.CurrentSettlement?.StringId, settlement.StringId, StringComparison.Ordinal))
                {
                    PlayerEncounter.EnterSettlement();
                }

                PlayerSiege.StartPlayerSiege(BattleSideEnum.Defender, false, settlement);
                PlayerSiege.StartSiegePreparation();
                DiagnosticLog2.Log($"[BT TEST] {reason}: host entered siege defense settlement={settlement.StringId}");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetBaseException().Message;
                DiagnosticLog2.Log($"[BT TEST] {reason}: host siege defense enter failed settlement={settlement.StringId} ex={error}");
                return false;
            }
        }

        /// <summary>
        /// Adds the party's id to KeyRegistry; UnfreezePartyAiForE2E removes the same id, so the
        /// two should be called in pairs for each fixture party. A null party or empty id is
        /// ignored.
        /// </summary>
        private static void FreezePartyAiForE2E(MobileParty party, string reason)
        {
            if (party == null || string.IsNullOrEmpty(party.StringId))
                return;
            KeyRegistry.AddKey(party.StringId);
            DiagnosticLog2.Log($"[BT TEST] {reason}: froze AI tick for fixture party={party.StringId}");
        }

        private static void UnfreezePartyAiForE2E(MobileParty party, string reason)
        {
            if (party == null || string.IsNullOrEmpty(party.StringId))
                return;
            KeyRegistry.RemoveKey(party.StringId);
            DiagnosticLog2.Log($"[BT TEST] {reason}: unfroze AI tick for fixture party={party.StringId}");
        }

        /// <summary>
        /// Declares war between the party's faction and the settlement's faction only when both
        /// exist and are not already at war, then runs a kingdom full sync. Errors are logged and
        /// swallowed, so a caller must check the war state itself if it needs it.
        /// </summary>
        private static void EnsureHostileSiegeFixture(Settlement settlement, MobileParty party, string reason)
        {
            try
            {
                var attackerFaction = party.MapFaction;
                var defenderFaction = settlement.MapFaction;
                if (attackerFaction != null && defenderFaction != null && !FactionManager.IsAtWarAgainstFaction(attackerFaction, defenderFaction))
                {
                    FactionManager.DeclareWar(attackerFaction, defenderFaction);
                    KingdomSyncBehavior.Instance?.SendFullSync();
                    DiagnosticLog2.Log($"[BT TEST] {reason}: declared fixture war attacker={attackerFaction.StringId} defender={defenderFaction.StringId} settlement={settlement.StringId}");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log($"[BT TEST] {reason}: fixture war setup failed settlement={settlement?.StringId ?? "none"} party={party?.StringId ?? "none"} ex={ex.Message}");
            }
        }

        /// <summary>
        /// Teardown order: finalize the player siege, clear the encounter, leave the settlement,
        /// then clear the camp link, hold the party and refresh the settlement visual. Each step is
        /// guarded on its own so a failure does not stop the rest.
        /// </summary>
        private static void LeaveHostSiegeDefenseForTest(Settlement settlement, string reason)
        {
            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
                return;

            try
            {
                if (PlayerSiege.PlayerSiegeEvent != null)
                    PlayerSiege.FinalizePlayerSiege();
            }
            catch { }

            ClearHostPlayerEncounterForTest(reason);
            try
            {
                // If the leave action throws, the party's current settlement is cleared directly
                // so that it does not stay inside.
                if (mainParty.CurrentSettlement != null)
                    LeaveSettlementAction.ApplyForParty(mainParty);
            }
            catch
            {
                try { mainParty.CurrentSettlement = null; } catch { }
            }
            try { mainParty.BesiegerCamp = null; } catch { }
            try { mainParty.SetMoveModeHold(); } catch { }
            try { settlement?.Party?.SetVisualAsDirty(); } catch { }
            DiagnosticLog2.Log($"[BT TEST] {reason}: host left siege defense settlement={settlement?.StringId ?? "none"}");
        }

        /// <summary>
        /// Returns the first campaign party whose id is in CoopSession.GhostPartyIds and that is
        /// both visible and active, or null when there is no campaign or no match.
        /// </summary>
        private static MobileParty FindTestGhostParty()
        {
            var campaign = Campaign.Current;
            if (campaign == null)
                return null;

            return campaign.MobileParties.FirstOrDefault(p => p != null && CoopSession.GhostPartyIds.Contains(p.StringId) && p.IsVisible && p.IsActive);
        }

        /// <summary>
        /// The first visible, active village is stored in _cachedVillage and returned on later
        /// calls without being checked again. While no village matches, the result stays null and
        /// the search runs again on each call.
        /// </summary>
        private Settlement GetVillage()
        {
            if (_cachedVillage != null)
                return _cachedVillage;
            _cachedVillage = Settlement.All.FirstOrDefault(s => s.IsVillage && s.IsVisible && s.IsActive);
            return _cachedVillage;
        }
    }
}
