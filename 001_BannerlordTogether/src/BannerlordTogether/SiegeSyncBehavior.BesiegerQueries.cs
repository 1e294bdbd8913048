/*
 * Reads besieger-side siege state from game objects and turns it into sync entries, log text and
 * client cache resets. Deployed siege engines become SiegeEngineEntry records. Preparation
 * progress and besieger party lists are reached through reflection, by member name or by member
 * type name. GetMemberByTypeName and GetMemberByName are the shared lookup steps, and most readers
 * turn a missing link or an exception into 0, null or an empty list instead of throwing. The rest
 * applies default siege tactics through a private game method, wipes the client's cached siege
 * latches before a resync, and defines two small immutable value carriers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.MapNotificationTypes;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Reflection handles into MobileParty's non-public members, resolved once when the class
        /// is first initialized and shared by every instance.
        /// </summary>
        private static readonly FieldInfo MobilePartyDefaultBehaviorField = AccessTools.Field(typeof(MobileParty), "_defaultBehavior");
        private static readonly FieldInfo MobilePartyTargetSettlementField = AccessTools.Field(typeof(MobileParty), "_targetSettlement");
        private static readonly MethodInfo MobilePartySetShortTermBehaviorMethod =
            AccessTools.Method(
                typeof(MobileParty),
                "SetShortTermBehavior",
                new Type[] { typeof(AiBehavior), typeof(IInteractablePoint) });
        /// <summary>
        /// Lock object kept beside LoggedSiegeOperationFailures; that set compares keys ordinally,
        /// so differently cased keys count as distinct.
        /// </summary>
        private static readonly object LoggedSiegeOperationFailuresLock = new object();
        private static readonly HashSet<string> LoggedSiegeOperationFailures = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Fixed time windows for siege bookkeeping, static and shared across all behavior
        /// instances.
        /// </summary>
        private static readonly TimeSpan PendingClientSiegeStartTtl = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ClientSiegeStartDedupWindow = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Keyed by string with a DateTime value, held beside the ten-second
        /// ClientSiegeErrorThrottle.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _nextClientSiegeErrorUtcByKey = new Dictionary<string, DateTime>();
        private static readonly TimeSpan ClientSiegeErrorThrottle = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan PendingMergedSiegeTakeoverTtl = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan ClientEncounterPromotionGrace = TimeSpan.FromMilliseconds(900);
        private static readonly TimeSpan PreAssaultSiegeJoinWindowTtl = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan HostAiLedMergedAttackerWaitStallThreshold = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan HostAiLedMergedAttackerWaitStallLogInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ClientRecentInterruptedMergedSiegeTtl = TimeSpan.FromMinutes(20);
        private static readonly TimeSpan HostMergedDefenderSallyOutRebaseGuardDuration = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan HostEmptyKeepOwnerNotAttackerRecoveryDelay = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// Adds one entry per live deployed engine on the given side and kind. SlotIndex is the
        /// array position, so gaps survive: if slot 0 is active, slot 1 is null and slot 2 is
        /// active, the entries carry SlotIndex 0 and 2. IsDestroyed is always false because dead
        /// slots are filtered out before an entry is built.
        /// </summary>
        private static void AddDeployedSiegeEngines(
            List<SiegeEngineEntry> entries,
            SiegeEvent siegeEvent,
            BattleSideEnum side,
            bool isRanged)
        {
            // A side with no SiegeEventSide or no engines container adds nothing and leaves the
            // list as it was.
            SiegeEvent.SiegeEnginesContainer engines = siegeEvent.GetSiegeEventSide(side)?.SiegeEngines;
            if (engines == null) return;
            SiegeEvent.SiegeEngineConstructionProgress[] deployed = isRanged
                ? engines.DeployedRangedSiegeEngines
                : engines.DeployedMeleeSiegeEngines;
            for (int i = 0; i < deployed.Length; i++)
            {
                SiegeEvent.SiegeEngineConstructionProgress s = deployed[i];
                // Skips empty slots, inactive engines and engines at zero or negative hitpoints. A
                // missing SiegeEngine type still yields an entry with an empty type id.
                if (s == null || !s.IsActive || s.Hitpoints <= 0f) continue;

                entries.Add(new SiegeEngineEntry
                {
                    BattleSide = (byte)side,
                    IsRanged = isRanged,
                    SlotIndex = i,
                    SiegeEngineTypeId = s.SiegeEngine?.StringId ?? "",
                    Progress = s.Progress,
                    Hitpoints = s.Hitpoints,
                    IsDestroyed = false
                });
            }
        }

        /// <summary>
        /// Walks siege event, then its BesiegerCamp-typed member, then SiegeEngines, then
        /// SiegePreparations, then Progress. Any missing link, or any exception along the way,
        /// yields 0.
        /// </summary>
        private static float GetSiegePreparationProgress(object siegeEvent)
        {
            if (siegeEvent == null) return 0f;
            try
            {
                object battleCamp = GetMemberByTypeName(siegeEvent, "BesiegerCamp");
                if (battleCamp == null) return 0f;

                object siegeEngines = GetMemberByName(battleCamp, "SiegeEngines");
                if (siegeEngines == null) return 0f;

                object prep = GetMemberByName(siegeEngines, "SiegePreparations");
                if (prep == null) return 0f;

                object progress = GetMemberByName(prep, "Progress");
                // Only a boxed float is accepted; a value of any other numeric type also gives 0.
                return progress is float f ? f : 0f;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Reads the SiegeEvent property by reflection, public or not. A null settlement yields
        /// null through the null-conditional chain, and any exception is swallowed as null.
        /// </summary>
        private static object GetSettlementSiegeEvent(Settlement settlement)
        {
            try
            {
                return settlement?.GetType()
                    .GetProperty("SiegeEvent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetValue(settlement);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists ids of the direct besiegers only, without their attached parties. Ids are
        /// deduplicated ordinally and null or empty ids are dropped.
        /// </summary>
        private static List<string> GetBesiegerPartyIds(object siegeEvent)
        {
            List<string> ids = new List<string>();
            foreach (MobileParty direct in GetDirectBesiegerParties(siegeEvent))
            {
                AddUniquePartyId(ids, direct);
            }

            return ids;
        }

        /// <summary>
        /// Builds a diagnostic line. Direct ids come from the camp's own party list; expanded ids
        /// add each party's attachments. For direct party A with attached B, directIds holds A and
        /// expandedIds holds A then B.
        /// </summary>
        private static string DescribeBesiegerRoster(object siegeEvent)
        {
            List<MobileParty> direct = GetDirectBesiegerParties(siegeEvent);
            List<string> directIds = new List<string>();
            List<string> expandedIds = new List<string>();
            foreach (MobileParty party in direct)
            {
                AddUniquePartyId(directIds, party);
                AddUniquePartyId(expandedIds, party);
                foreach (MobileParty attached in (List<MobileParty>)party.AttachedParties)
                {
                    AddUniquePartyId(expandedIds, attached);
                }
            }

            // The null check is needed here because GetMemberByTypeName dereferences its instance.
            // GetDirectBesiegerParties guards null on its own.
            object battleCamp = siegeEvent == null ? null : GetMemberByTypeName(siegeEvent, "BesiegerCamp");
            // The leader comes from _leaderParty, or from LeaderParty if that member is absent.
            // Any value that is not a MobileParty prints as none.
            MobileParty leader = battleCamp == null
                ? null
                : GetMemberByName(battleCamp, "_leaderParty", "LeaderParty") as MobileParty;
            return "leader=" + (leader?.StringId ?? "none") +
                   " direct=" + FormatPartyIds(directIds) +
                   " expanded=" + FormatPartyIds(expandedIds) +
                   " attachments=" + DescribeBesiegerAttachments(direct);
        }

        /// <summary>
        /// Returns the camp's parties in enumeration order, deduplicated by reference and keeping
        /// only MobileParty items. An exception mid-enumeration returns whatever was collected
        /// before it.
        /// </summary>
        private static List<MobileParty> GetDirectBesiegerParties(object siegeEvent)
        {
            List<MobileParty> parties = new List<MobileParty>();
            if (siegeEvent == null) return parties;

            try
            {
                object battleCamp = GetMemberByTypeName(siegeEvent, "BesiegerCamp");
                if (battleCamp == null) return parties;

                // GetMemberByName stops at the first of these names that exists as a member. If
                // _besiegerParties exists but holds null, the other names are not tried and the
                // result is empty.
                IEnumerable enumerable =
                    GetMemberByName(battleCamp, "_besiegerParties", "Parties", "BesiegerParties") as IEnumerable;
                if (enumerable == null) return parties;

                foreach (object o in enumerable)
                {
                    if (o is MobileParty p && !parties.Any(existing => ReferenceEquals(existing, p)))
                    {
                        parties.Add(p);
                    }
                }
            }
            catch
            {
                // Defensive only.
            }

            return parties;
        }

        /// <summary>
        /// Returns each direct besieger followed by its attached parties, in that order.
        /// Duplicates, matched by reference or by StringId, are dropped.
        /// </summary>
        private static List<MobileParty> GetExpandedBesiegerParties(object siegeEvent)
        {
            List<MobileParty> parties = new List<MobileParty>();
            foreach (MobileParty direct in GetDirectBesiegerParties(siegeEvent))
            {
                AddUniqueParty(parties, direct);
                foreach (MobileParty attached in (List<MobileParty>)direct.AttachedParties)
                {
                    AddUniqueParty(parties, attached);
                }
            }

            return parties;
        }

        /// <summary>
        /// Parties with a null or empty StringId are dropped here, whereas GetDirectBesiegerParties
        /// keeps them. The expanded list can therefore be shorter than the direct one.
        /// </summary>
        private static void AddUniqueParty(List<MobileParty> parties, MobileParty party)
        {
            if (party == null || string.IsNullOrEmpty(party.StringId))
            {
                return;
            }

            if (parties.Any(existing => ReferenceEquals(existing, party) ||
                                        string.Equals(existing.StringId, party.StringId, StringComparison.Ordinal)))
            {
                return;
            }

            parties.Add(party);
        }

        /// <summary>
        /// Renders each direct party as its id, then an arrow, then its attached ids, joined with a
        /// semicolon and space inside square brackets.
        /// </summary>
        private static string DescribeBesiegerAttachments(IEnumerable<MobileParty> directParties)
        {
            return "[" + string.Join("; ",
                directParties.Select(party => party.StringId + "->" + FormatPartyIds(party.AttachedParties.Select(p => p.StringId)))) + "]";
        }

        /// <summary>
        /// The ordinal Contains is a linear scan; the lists it runs on are per-siege party lists.
        /// </summary>
        private static void AddUniquePartyId(List<string> ids, MobileParty party)
        {
            string id = party?.StringId ?? string.Empty;
            if (string.IsNullOrEmpty(id)) return;
            if (ids.Contains(id, StringComparer.Ordinal)) return;
            ids.Add(id);
        }

        /// <summary>
        /// Matches on the simple type name, not the full name, checking properties before fields.
        /// When several members share the type name, the winner depends on reflection enumeration
        /// order. The instance must not be null; no match returns null.
        /// </summary>
        private static object GetMemberByTypeName(object instance, string typeName)
        {
            Type type = instance.GetType();
            PropertyInfo property = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(p => p.PropertyType.Name == typeName);
            if (property != null)
            {
                return property.GetValue(instance);
            }

            FieldInfo field = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(f => f.FieldType.Name == typeName);
            return field?.GetValue(instance);
        }

        /// <summary>
        /// Tries the names in the order given, checking a property before a field for each name.
        /// The first member found wins even if its value is null. No match returns null.
        /// </summary>
        private static object GetMemberByName(object instance, params string[] names)
        {
            Type type = instance.GetType();
            foreach (string name in names)
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null)
                {
                    return property.GetValue(instance);
                }

                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
            }

            return null;
        }

        // Called after siege event creation to set default AI tactics for both sides.
        private static void TrySetSiegeDefaultTactics(SiegeEvent siegeEvent)
        {
            if (siegeEvent == null) return;
            try
            {
                // Invokes the behavior's private SetDefaultTactics for the attacker first, then
                // the defender. A missing behavior or method returns without logging. Any
                // exception, including one from a null Campaign.Current, is logged with its
                // message only.
                var behavior = Campaign.Current.GetCampaignBehavior<SiegeEventCampaignBehavior>();
                if (behavior == null) return;

                var method = typeof(SiegeEventCampaignBehavior)
                    .GetMethod("SetDefaultTactics", BindingFlags.NonPublic | BindingFlags.Instance);
                if (method == null) return;

                method.Invoke(behavior, new object[] { siegeEvent, BattleSideEnum.Attacker });
                method.Invoke(behavior, new object[] { siegeEvent, BattleSideEnum.Defender });
                DiagnosticLog2.LogInfo("[SIEGE] SetDefaultTactics applied for " + siegeEvent.BesiegedSettlement?.StringId);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogInfo("[SIEGE] TrySetSiegeDefaultTactics failed: " + ex.Message);
            }
        }

        /// <summary>
        /// This behavior writes nothing to and reads nothing from the data store.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
        }

        // ---------------------------------------------------------------
        // Reconnect stabilization: clear the in-memory siege state cache
        // without applying world-changing cleanup. This only removes stale latches
        // and deferred visual/resolution records so the next authoritative host
        // packets can rebuild the current siege/merged-state view.
        // ---------------------------------------------------------------
        internal void ClearClientRuntimeStateForResync(string reason)
        {
            // Runs only on a client; on any other session role it leaves all state untouched.
            if (!CoopSession.IsClient)
                return;

            // The counts are taken before clearing so the log line can report how many records
            // were dropped.
            int clearedPendingSiegeStarts = _pendingSiegeStarts.Count;
            _pendingSiegeStarts.Clear();
            _clientMainPartySiegeId = null;
            _clientRecentSiegeStartSentUtc.Clear();
            _clientSiegeFingerprints.Clear();
            _pendingClientSiegeEndApplies.Clear();
            _pendingClientSiegeEndMainPartyTeardowns.Clear();
            _clientPostSiegeMenuSafetyCleanedSettlements.Clear();
            int clearedDeferredEngineVisuals = _deferredClientSiegeEngineVisuals.Count;
            _deferredClientSiegeEngineVisuals.Clear();
            _clientGhostVisualSnapshotIds.Clear();
            _pendingMergedSiegeTakeoversUtc.Clear();
            _clientPendingMergedSiegeSettlementId = null;
            _clientWaitingMergedSiegeSettlementId = null;
            _clientMergedSiegeOriginalOwnerClanId = null;
            _clientExpectedMergedSiegeState = null;
            _clientSuspendedMergedSiegeInterruptionSettlementId = null;
            // Mode fields fall back to Attacker and ids to null or 0. The recorded time goes to
            // DateTime.MinValue, the oldest value a DateTime can hold.
            _clientSuspendedMergedSiegeInterruptionMode = MergedSiegeMode.Attacker;
            _clientSuspendedMergedSiegeInterruptionOriginalOwnerClanId = null;
            _clientSuspendedMergedSiegeInterruptionBattleId = null;
            _clientSuspendedMergedSiegeInterruptionSourceMapEventType = 0;
            _clientRecentInterruptedMergedSiegeSettlementId = null;
            _clientRecentInterruptedMergedSiegeMode = MergedSiegeMode.Attacker;
            _clientRecentInterruptedMergedSiegeOriginalOwnerClanId = null;
            _clientRecentInterruptedMergedSiegeBattleId = null;
            _clientRecentInterruptedMergedSiegeSourceMapEventType = 0;
            _clientRecentInterruptedMergedSiegeRecordedUtc = DateTime.MinValue;
            _clientInterruptedMergedSiegeTerminalCleanupKeys.Clear();
            _clientPreAssaultSiegeJoinWindowSettlementId = null;
            _clientPreAssaultSiegeJoinWindowMenuId = null;
            _suppressClientSiegeEndSettlementId = null;
            _clientEncounterPromotedSiegeSettlementId = null;
            _pendingClientDefenderAssaultSettlementId = null;
            _pendingClientDefenderAssaultAttackerPartyId = null;
            _pendingClientDefenderAssaultBattleId = 0;
            _clientDefenderAssaultDefenderSyncGuardsByBattle.Clear();
            _clientDefenderAssaultDefenderSyncGuardsBySettlement.Clear();

            DiagnosticLog2.LogInfo($"[BT RESYNC] Siege client runtime state cleared reason={reason} pendingStarts={clearedPendingSiegeStarts} " +
                               $"deferredEngineVisuals={clearedDeferredEngineVisuals}");
        }

        /// <summary>
        /// The attacker must not be null. It matches when its id equals the pending attacker id
        /// ordinally and the party is still active.
        /// </summary>
        private bool IsPendingDefenderAssaultAttacker(MobileParty attacker)
        {
            return string.Equals(attacker.StringId, _pendingClientDefenderAssaultAttackerPartyId, StringComparison.Ordinal) &&
                   attacker.IsActive;
        }

        /// <summary>
        /// Immutable pairing of a BattlePartyRef with a label; a null label is stored as an empty
        /// string.
        /// </summary>
        private readonly struct SiegePartyRefItem
        {
            public SiegePartyRefItem(BattlePartyRef party, string label)
            {
                Party = party;
                Label = label ?? "";
            }

            public BattlePartyRef Party { get; }

            public string Label { get; }
        }

        /// <summary>
        /// Immutable carrier of per-party siege values. Every field is set once in the constructor,
        /// with no validation or normalization.
        /// </summary>
        private readonly struct HostSiegeMirrorVerdict
        {
            public HostSiegeMirrorVerdict(
                bool isMainParty,
                string partyId,
                string ownerClanId,
                string battleId,
                int sourceMapEventType,
                bool isSuspended,
                bool isRanged,
                bool isFinalized,
                int slotIndex)
            {
                IsMainParty = isMainParty;
                PartyId = partyId;
                OwnerClanId = ownerClanId;
                BattleId = battleId;
                SourceMapEventType = sourceMapEventType;
                IsSuspended = isSuspended;
                IsRanged = isRanged;
                IsFinalized = isFinalized;
                SlotIndex = slotIndex;
            }

            public bool IsMainParty { get; }

            public string PartyId { get; }

            public string OwnerClanId { get; }

            public string BattleId { get; }

            public int SourceMapEventType { get; }

            public bool IsSuspended { get; }

            public bool IsRanged { get; }

            public bool IsFinalized { get; }

            public int SlotIndex { get; }
        }
    }
}
