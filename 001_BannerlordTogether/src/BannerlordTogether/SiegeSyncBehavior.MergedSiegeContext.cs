/*
 * Answers questions about the merged siege, in which host and client share one siege of a
 * fortified settlement, and keeps the host's and client's records of that siege checked against
 * the live campaign. The host reads the active settlement, mode and command fields, and the client
 * reads the pending and waiting fields; both come from the rest of this partial class. On each
 * side, BuildSiegeAuthorityContext and BuildCanonicalSiegeContext turn live campaign state into a
 * snapshot. BuildExpectedMergedSiegeState stores that snapshot as the expected record. Later,
 * ValidateMergedSiegeStateDiagnostics compares that record with current facts, logs the result on
 * a throttle and lets the client repair its waiting attacker state or leave it.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Core.ViewModelCollection.ImageIdentifiers;
using TaleWorlds.ObjectSystem;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether
{
    public partial class SiegeSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Says whether a war or peace change between f1 and f2 should be held back on a client
        /// waiting as a merged attacker. That holds only when the pair is its own ghost faction and
        /// the besieged settlement's faction, in either order. The out reason is empty whenever the
        /// result is false.
        /// </summary>
        internal bool ShouldPreserveClientMergedAttackerSiegeStance(IFaction f1, IFaction f2, out string reason)
        {
            reason = string.Empty;
            if (!CoopSession.IsClient)
            {
                return false;
            }

            if (_clientWaitingMergedSiegeMode != MergedSiegeMode.Attacker)
            {
                return false;
            }

            if (string.IsNullOrEmpty(_clientWaitingMergedSiegeSettlementId))
            {
                return false;
            }

            if (f1 == null || f2 == null || f1 == f2)
            {
                return false;
            }

            var settlement = Settlement.Find(_clientWaitingMergedSiegeSettlementId);
            if (settlement?.MapFaction == null)
            {
                return false;
            }

            // The local faction is taken from the ghost party, not the client's main party, so the
            // check follows the faction the client besieges under.
            var localFaction = FindGhostParty()?.MapFaction;
            var besiegedFaction = settlement.MapFaction;
            if (localFaction == null)
            {
                return false;
            }

            // Only remote-keyed factions qualify. If a remote clan id is known, the faction must
            // match it exactly, so another remote clan's faction is turned away.
            if (!RemoteClanSync.IsRemoteKey(localFaction.StringId))
            {
                return false;
            }

            if (RemoteClanSync.TryGetRemoteClanId(out var remoteClanId) &&
                !string.Equals(localFaction.StringId, remoteClanId, StringComparison.Ordinal))
            {
                return false;
            }

            // The pair is checked both by reference and by StringId. A faction object rebuilt with
            // the same ids still matches, and either argument order is accepted.
            bool sameDeclaredPair =
                (ReferenceEquals(f1, localFaction) && ReferenceEquals(f2, besiegedFaction)) ||
                (ReferenceEquals(f2, localFaction) && ReferenceEquals(f1, besiegedFaction));
            bool sameStableFactionPair =
                (string.Equals(f1.StringId, localFaction.StringId, StringComparison.Ordinal) &&
                 string.Equals(f2.StringId, besiegedFaction.StringId, StringComparison.Ordinal)) ||
                (string.Equals(f2.StringId, localFaction.StringId, StringComparison.Ordinal) &&
                 string.Equals(f1.StringId, besiegedFaction.StringId, StringComparison.Ordinal));
            if (!sameDeclaredPair && !sameStableFactionPair)
            {
                return false;
            }

            // Example: waiting on a settlement "s1" with faction id "f" gives reason
            // "client-merged-attacker-wait:s1:f".
            reason = "client-merged-attacker-wait:" + _clientWaitingMergedSiegeSettlementId +
                     ":" + localFaction.StringId;
            return true;
        }

        /// <summary>
        /// True on the host while a merged siege is active. A null or empty settlementId matches
        /// any active settlement, and otherwise the ids must match exactly (ordinal).
        /// </summary>
        internal bool IsHostMergedSiegeActive(string settlementId = null)
        {
            if (!CoopSession.IsHost)
            {
                return false;
            }

            if (string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId))
            {
                return false;
            }

            return string.IsNullOrEmpty(settlementId) ||
                   string.Equals(_hostActiveMergedSiegeSettlementId, settlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds the host-commands flag to the active check, so it fails for any settlement that is
        /// not the active one.
        /// </summary>
        internal bool IsHostCommandingMergedSiege(string settlementId = null)
        {
            return IsHostMergedSiegeActive(settlementId) && _hostActiveMergedSiegeHostCommands;
        }

        /// <summary>
        /// The reverse of the commanding case: the host is in an attacker merged siege that it does
        /// not command. The rest of this class treats that as AI-led.
        /// </summary>
        internal bool IsHostWaitingInAiLedMergedAttackerSiege(string settlementId = null)
        {
            return IsHostMergedSiegeActive(settlementId) &&
                   _hostActiveMergedSiegeMode == MergedSiegeMode.Attacker &&
                   !_hostActiveMergedSiegeHostCommands;
        }

        /// <summary>
        /// Sorts a host field battle (SiegeOutside or SallyOut) into one that interrupts the active
        /// attacker merged siege or one that does not. The reason is filled for every return, so
        /// callers can log why.
        /// </summary>
        internal bool TryGetHostActiveMergedSiegeInterruptionContext(MapEvent mapEvent,
            out string settlementId, out bool clientParticipates, out string reason)
        {
            settlementId = "";
            clientParticipates = false;
            reason = "not-classified";

            if (!CoopSession.IsHost)
            {
                reason = "not-host";
                return false;
            }

            if (mapEvent == null)
            {
                reason = "map-event-missing";
                return false;
            }

            if (!IsMergedSiegeFieldInterruptionSource(mapEvent.EventType))
            {
                reason = "source-event=" + mapEvent.EventType;
                return false;
            }

            if (string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId))
            {
                reason = "no-active-merged-siege";
                return false;
            }

            if (_hostActiveMergedSiegeMode != MergedSiegeMode.Attacker)
            {
                reason = "mode=" + _hostActiveMergedSiegeMode;
                return false;
            }

            // settlementId is assigned before the fortification check, so a caller sees which
            // settlement failed even when false is returned.
            settlementId = _hostActiveMergedSiegeSettlementId;
            var potentialSettlement = Settlement.Find(settlementId);
            if (potentialSettlement?.IsFortification != true)
            {
                reason = "settlement-missing:" + settlementId;
                return false;
            }

            var hostAttachedMobileParty = MobileParty.MainParty;
            bool hostParticipates = MapEventContainsMobileParty(mapEvent,
                hostAttachedMobileParty);
            clientParticipates = MapEventContainsAnyGhostParty(mapEvent);

            // The host's main party must be in the event. A host that has left the siege area does
            // not count as interrupted.
            if (!hostParticipates)
            {
                reason = "host-main-party-not-in-event";
                return false;
            }

            // True is still returned without the client. clientParticipates tells the caller
            // whether the remote ghost party is also fighting.
            if (!clientParticipates)
            {
                reason = "active-merged-attacker-siege source=" + mapEvent.EventType +
                         " playerSide=" + mapEvent.PlayerSide +
                         " remote-client-ghost-not-in-event";
                return true;
            }

            reason = "active-merged-attacker-siege source=" + mapEvent.EventType +
                     " playerSide=" + mapEvent.PlayerSide +
                     " attackerLeader=" + (mapEvent.AttackerSide?.LeaderParty?.MobileParty?.StringId ?? "none") +
                     " defenderLeader=" + (mapEvent.DefenderSide?.LeaderParty?.MobileParty?.StringId ?? "none");
            return true;
        }

        /// <summary>
        /// Only these two battle types count as field interruptions of a siege. Assaults and other
        /// events are left to the normal siege flow.
        /// </summary>
        internal static bool IsMergedSiegeFieldInterruptionSource(MapEvent.BattleTypes eventType)
        {
            return eventType == MapEvent.BattleTypes.SiegeOutside ||
                   eventType == MapEvent.BattleTypes.SallyOut;
        }

        /// <summary>
        /// On a client waiting as a merged attacker, steps out of the wait so a
        /// single-player-native field battle can run. It records enough to resume the wait later
        /// and detaches the main party from the besieger camp.
        /// </summary>
        internal bool TrySuspendClientMergedAttackerWaitForSpNativeFieldInterruption(
            string settlementId, string battleId, byte sourceMapEventType, out string reason)
        {
            reason = "ok";
            if (!CoopSession.IsClient)
            {
                reason = "not-client";
                return false;
            }

            if (string.IsNullOrWhiteSpace(settlementId))
            {
                reason = "missing-settlement";
                return false;
            }

            if (!IsClientMergedSiegeWaiting(settlementId))
            {
                reason = "not-waiting settlement=" + settlementId;
                return false;
            }

            if (_clientWaitingMergedSiegeMode != MergedSiegeMode.Attacker)
            {
                reason = "mode=" + _clientWaitingMergedSiegeMode;
                return false;
            }

            var potentialSettlement = Settlement.Find(settlementId);
            if (potentialSettlement?.IsFortification != true)
            {
                reason = "settlement-missing:" + settlementId;
                return false;
            }

            // The mode, original owner, menu and party description are read before leaving the
            // wait. The suspended record and the log then show the pre-leave values, whatever the
            // leave step resets.
            var modeBefore = _clientWaitingMergedSiegeMode;
            var originalOwnerBefore = _clientMergedSiegeOriginalOwnerClanId;
            string menuBefore = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none";
            string beforeState = DescribeVerboseSiegePartyState(MobileParty.MainParty);

            LeaveClientMergedSiegeWaitingState(
                settlementId,
                false,
                "spnative-field-interruption:" + battleId);

            // Leaving is checked afterwards. If the wait is still active, nothing is recorded as
            // suspended, and the field battle should not go ahead.
            if (IsClientMergedSiegeWaiting(settlementId))
            {
                reason = "waiting-state-still-active";
                return false;
            }

            // These fields hold the interruption so the merged wait can be restored for this
            // settlement and battle once the field battle ends. A null battleId is stored as an
            // empty string.
            _clientSuspendedMergedSiegeInterruptionSettlementId = settlementId;
            _clientSuspendedMergedSiegeInterruptionMode = modeBefore;
            _clientSuspendedMergedSiegeInterruptionOriginalOwnerClanId = originalOwnerBefore;
            _clientSuspendedMergedSiegeInterruptionBattleId = battleId ?? "";
            _clientSuspendedMergedSiegeInterruptionSourceMapEventType = sourceMapEventType;

            try
            {
                var mainParty = MobileParty.MainParty;
                // The camp is cleared only if it still besieges this same settlement. A main party
                // attached to another siege is left alone.
                if (mainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId == settlementId)
                {
                    mainParty.BesiegerCamp = null;
                }
            }
            catch (Exception ex)
            {
                reason = "clear-besieger-camp-failed:" + ex.GetType().Name + ":" + ex.Message;
                DiagnosticLog2.Info("[MERGED SIEGE INTERRUPT] Client: failed to clear BesiegerCamp before field battle " +
                         "settlement=" + settlementId + " battleId=" + battleId + " ex=" + ex.Message);
                return false;
            }

            // The byte argument is cast back to the battle type enum only for readable logging.
            DiagnosticLog2.Info("[MERGED SIEGE INTERRUPT] Client: suspended merged attacker wait for SP-native field battle " +
                     "settlement=" + settlementId + " battleId=" + battleId + " sourceEvent=" + (MapEvent.BattleTypes)sourceMapEventType + " " +
                     "menuBefore=" + menuBefore +
                     " before=" + beforeState +
                     " after=" + DescribeVerboseSiegePartyState(MobileParty.MainParty));
            return true;
        }

        /// <summary>
        /// On the host, keeps the "join_siege_event" menu open while the client's ghost party
        /// already besieges the same settlement and no assault has started yet.
        /// </summary>
        internal bool ShouldHoldHostPreAssaultMergedJoinMenu()
        {
            if (!CoopSession.IsHost)
            {
                return false;
            }

            if (!string.Equals(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId,
                    "join_siege_event", StringComparison.Ordinal))
            {
                return false;
            }

            // The settlement is resolved through three fallbacks in turn: the current settlement,
            // then the encounter settlement, then the siege context's lookup. The first non-null
            // one is used.
            var settlement = Settlement.CurrentSettlement ??
                             PlayerEncounter.EncounterSettlement ??
                             SiegeContext.FindCurrentSettlement();
            if (settlement?.IsFortification != true || settlement.SiegeEvent == null)
            {
                return false;
            }

            // Once an assault is underway the join menu is no longer held, so the host is not kept
            // out of the battle.
            if (IsSettlementActiveSiegeAssault(settlement))
            {
                return false;
            }

            return string.Equals(FindGhostParty()?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId,
                settlement.StringId, StringComparison.Ordinal);
        }

        internal MergedSiegeMode GetClientMergedSiegeWaitingMode()
        {
            return _clientWaitingMergedSiegeMode;
        }

        /// <summary>
        /// On a client, says whether a settlement ownership change should be blocked during a
        /// merged siege, and gives the clan to restore. restoreOwnerClanId is always filled, even
        /// when false is returned.
        /// </summary>
        internal bool ShouldSuppressClientMergedSiegeOwnershipChange(string settlementId, out string restoreOwnerClanId)
        {
            restoreOwnerClanId = _clientMergedSiegeOriginalOwnerClanId ?? "";
            // The client must be in the Value1 clan mode and the settlement must be pending or
            // waiting as merged. An empty original owner means there is nothing to restore, so
            // nothing is blocked.
            if (CoopSession.IsClient &&
                ClanModeSyncBehavior.Instance?.CurrentMode == ScopeKind.Value1 &&
                IsClientMergedSiegeSuppressed(settlementId))
            {
                return !string.IsNullOrEmpty(restoreOwnerClanId);
            }

            return false;
        }

        internal MergedSiegeMode GetHostMergedSiegeActiveMode()
        {
            return _hostActiveMergedSiegeMode;
        }

        /// <summary>
        /// Gives back the settlement only when the client waits as a defender inside it and that
        /// settlement is a fortification. Otherwise the out value is null or not a fortification,
        /// and the result is false.
        /// </summary>
        internal bool TryGetClientMergedDefenderWaitSettlement(out Settlement settlement)
        {
            settlement = null;

            if (!CoopSession.IsClient ||
                _clientWaitingMergedSiegeMode != MergedSiegeMode.DefenderInsideSettlement ||
                string.IsNullOrEmpty(_clientWaitingMergedSiegeSettlementId))
            {
                return false;
            }

            settlement = Settlement.Find(_clientWaitingMergedSiegeSettlementId);
            return settlement?.IsFortification == true;
        }

        /// <summary>
        /// A settlement counts as suppressed while it is either pending or waiting as a client
        /// merged siege. Null or empty ids never match.
        /// </summary>
        private bool IsClientMergedSiegeSuppressed(string settlementId)
        {
            if (string.IsNullOrEmpty(settlementId))
            {
                return false;
            }

            return string.Equals(_clientPendingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal) ||
                   string.Equals(_clientWaitingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal);
        }

        /// <summary>
        /// A single log line listing every authority flag, with "none" in place of a missing
        /// settlement id.
        /// </summary>
        private static string DescribeSiegeAuthorityContext(in SiegeAuthorityContext context)
        {
            return "settlement=" + (context.SettlementId ?? "none") + " " +
                   "host=" + context.IsHost + " " +
                   "client=" + context.IsClient + " " +
                   "besieging=" + context.IsLocalPartyBesiegingSettlement + " " +
                   "inside=" + context.IsLocalPartyInsideBesiegedSettlement + " " +
                   "joinFlow=" + context.IsClientEncounterJoinFlow + " " +
                   "playable=" + context.IsPlayableLocalSiegeContext + " " +
                   "clientPendingMerged=" + context.IsClientPendingMergedSiege + " " +
                   "clientWaitingMerged=" + context.IsClientWaitingMergedSiege + " " +
                   "hostMerged=" + context.IsHostActiveMergedSiege;
        }

        /// <summary>
        /// Log text for a ParticipantState. Each label is paired with the field shown beside it,
        /// and Reason is printed only when HasReason is set.
        /// </summary>
        private static string DescribeCanonicalSiegeContext(in ParticipantState context)
        {
            return "canonicalPhase=" + context.Side + " " +
                   "canonicalRole=" + context.Phase + " " +
                   "canonicalAuthority=" + context.Mode + " " +
                   "canonicalCommand=" + context.Role + " " +
                   "canonicalMerged=" + context.IsMerged + " " +
                   "canonicalSuppressLocal=" + context.IsHost + " " +
                   "canonicalStale=" + (context.HasReason ? context.Reason : "none");
        }

        /// <summary>
        /// Gathers what the local side can observe about one settlement into a
        /// SiegeAuthorityContext. From these facts it decides whether the local party is besieging,
        /// defending inside, or only mirroring a merged siege.
        /// </summary>
        private SiegeAuthorityContext BuildSiegeAuthorityContext(string settlementId)
        {
            var settlement = string.IsNullOrEmpty(settlementId) ? null : Settlement.Find(settlementId);
            var mainParty = MobileParty.MainParty;

            bool hasSnapshot = _activeSiegeSnapshots.ContainsKey(settlementId);
            bool localBesiegingSettlement = string.Equals(mainParty?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId,
                settlementId, StringComparison.Ordinal);
            bool localInsideSettlement = string.Equals(mainParty?.CurrentSettlement?.StringId, settlementId,
                StringComparison.Ordinal);
            bool localInEncounterSettlement = string.Equals(Hero.MainHero?.CurrentSettlement?.StringId, settlementId, StringComparison.Ordinal) ||
                                              string.Equals(PlayerEncounter.EncounterSettlement?.StringId, settlementId, StringComparison.Ordinal);
            bool clientEncounterPromotionActive = IsClientEncounterPromotionActive(settlementId);
            // On a client, the party may sit inside the besieged town without the engine saying
            // so. Being inside is inferred from a cached snapshot plus either a settlement or
            // encounter match or an active promotion. Settlements already under client merged
            // suppression are excluded.
            bool inferredClientBesiegedInside = CoopSession.IsClient &&
                                                settlement?.IsFortification == true &&
                                                hasSnapshot &&
                                                !IsClientMergedSiegeSuppressed(settlementId) &&
                                                (localInEncounterSettlement || localInsideSettlement || clientEncounterPromotionActive);
            bool localBesiegedInside = (localInsideSettlement && settlement?.IsUnderSiege == true) ||
                                       inferredClientBesiegedInside;
            string currentMenuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            // The join flow applies only to a client inferred inside the settlement while a
            // defender recovery menu is open.
            bool clientEncounterJoinFlow = CoopSession.IsClient &&
                                           localBesiegedInside &&
                                           SiegeMenuPlanner.IsDefenderRecoveryMenu(currentMenuId);
            return new SiegeAuthorityContext
            {
                IsHost = CoopSession.IsHost,
                IsClient = CoopSession.IsClient,
                IsLocalPartyBesiegingSettlement = localBesiegingSettlement,
                IsLocalPartyInsideBesiegedSettlement = localBesiegedInside,
                IsClientEncounterJoinFlow = clientEncounterJoinFlow,
                IsClientPendingMergedSiege = string.Equals(_clientPendingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal),
                IsClientWaitingMergedSiege = string.Equals(_clientWaitingMergedSiegeSettlementId, settlementId, StringComparison.Ordinal),
                IsHostActiveMergedSiege = string.Equals(_hostActiveMergedSiegeSettlementId, settlementId, StringComparison.Ordinal),
                IsPlayableLocalSiegeContext = (localBesiegingSettlement ||
                                               inferredClientBesiegedInside) &&
                                              !IsClientMergedSiegeSuppressed(settlementId),
                SettlementId = settlementId
            };
        }

        /// <summary>
        /// Builds the canonical participant state from the authority context and the attachment of
        /// the besieger camp's leader. The result depends only on the input filled here, since
        /// nothing else is handed to the factory.
        /// </summary>
        private ParticipantState BuildCanonicalSiegeContext(string settlementId,
            in SiegeAuthorityContext authorityContext)
        {
            var settlement = string.IsNullOrEmpty(settlementId) ? null : Settlement.Find(settlementId);
            var ghostPartyForContext = FindGhostParty();
            var besiegerLeader = settlement?.SiegeEvent?.BesiegerCamp?.LeaderParty;
            string localAttachmentPartyId = besiegerLeader?.StringId ?? string.Empty;
            // The camp leader is sorted into exactly one of three kinds: the local main party, a
            // known ghost party, or some other party. All three are false when there is no leader.
            bool localAttachedAsPlayer = IsSameParty(besiegerLeader, MobileParty.MainParty);
            bool localAttachedAsGhost = !string.IsNullOrEmpty(localAttachmentPartyId) &&
                                        CoopSession.GhostPartyIds.Contains(localAttachmentPartyId);
            bool localAttachedAsOtherParty = besiegerLeader != null &&
                                             !localAttachedAsPlayer &&
                                             !localAttachedAsGhost;
            string currentMenu = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? string.Empty;
            bool activeSiegeAssault = IsAnyLocalActiveSiegeAssaultForSettlement(settlement);
            // Each observed fact goes into a fixed field of SiegeStateInput, so moving a fact to a
            // different field changes the state the factory builds.
            var input = default(SiegeStateInput);
            input.LocalSettlementId = settlementId;
            input.LocalPartyId = currentMenu;
            input.RemotePartyId = activeSiegeAssault ? "settlement-siege-assault-map-event" : string.Empty;
            input.IsPreAssaultFrozen = authorityContext.IsHost;
            input.IsSiegeActive = authorityContext.IsClient;
            input.IsMerged = settlement?.SiegeEvent != null || settlement?.IsUnderSiege == true;
            input.IsHostLeader = activeSiegeAssault;
            input.IsClientWaiting = SiegeContext.IsSettlementTakenMenu(currentMenu);
            input.IsRemoteResolved = authorityContext.IsLocalPartyBesiegingSettlement;
            input.HasPendingTakeover = authorityContext.IsLocalPartyInsideBesiegedSettlement;
            input.IsHostLeaving = string.Equals(ghostPartyForContext?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId,
                settlementId, StringComparison.Ordinal);
            input.IsClientLeaving = string.Equals(GetDefenderSiegeSettlement(ghostPartyForContext)?.StringId,
                settlementId, StringComparison.Ordinal);
            input.IsSiegeEventPending = false;
            input.IsAssaultPaused = authorityContext.IsClientPendingMergedSiege;
            input.IsMenuOpen = authorityContext.IsClientWaitingMergedSiege;
            input.HasWaitState = authorityContext.IsHostActiveMergedSiege;
            // The mode comes from the first merged state that applies: client pending, then client
            // waiting, then host active. Attacker is used when none applies.
            input.SiegeMode = authorityContext.IsClientPendingMergedSiege ? _clientPendingMergedSiegeMode :
                            authorityContext.IsClientWaitingMergedSiege ? _clientWaitingMergedSiegeMode :
                            authorityContext.IsHostActiveMergedSiege ? _hostActiveMergedSiegeMode :
                            MergedSiegeMode.Attacker;
            input.IsLeaderAway = authorityContext.IsHostActiveMergedSiege && _hostActiveMergedSiegeHostCommands;
            input.IsTakeoverAcked = localAttachedAsPlayer;
            input.IsRemoteAuthority = localAttachedAsGhost;
            input.IsPendingMenu = localAttachedAsOtherParty;
            input.IsRemoteUnresolved = false;
            return ParticipantStateFactory.Build(in input);
        }

        /// <summary>
        /// Takes a snapshot of what the merged siege should look like for one side right now, for
        /// validation to check against later. The local and remote party refs swap with
        /// isHostState: the host's local party is its main party, and the client's is the ghost.
        /// </summary>
        private SiegeRecord BuildExpectedMergedSiegeState(Settlement settlement, MergedSiegeMode mode,
            bool isHostState, string source)
        {
            var authorityContext = BuildSiegeAuthorityContext(settlement.StringId);
            var canonical = BuildCanonicalSiegeContext(settlement.StringId, authorityContext);
            var ghostParty = FindGhostParty();
            var localRuntime = isHostState ? MobileParty.MainParty : ghostParty;
            var remoteRuntime = isHostState ? ghostParty : MobileParty.MainParty;
            // A planned leader is recorded only for attacker mode, taken from the besieger camp.
            // Defender snapshots leave it empty.
            var plannedRuntime = mode == MergedSiegeMode.Attacker
                ? settlement.SiegeEvent?.BesiegerCamp?.LeaderParty
                : null;
            var now = DateTime.UtcNow;
            var expected = default(SiegeRecord);
            expected.SetTitle(settlement.StringId);
            expected.SetMode(mode);
            expected.SetTarget(canonical.Side);
            expected.SetOrigin(mode == MergedSiegeMode.Attacker ? QueueKind.Value1 : QueueKind.Value2);
            expected.SetDestination(isHostState ? QualityKind.Value1 : QualityKind.Value4);
            expected.SetRoute(canonical.Role);
            expected.SetBattle(ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0);
            expected.SetAttacker(BuildExpectedPartyRef(localRuntime));
            expected.SetDefender(BuildExpectedPartyRef(remoteRuntime));
            expected.SetObserver(BuildExpectedPartyRef(plannedRuntime));
            expected.SetNote(BuildSiegeEventIdentity(settlement));
            // Seed, label, schedule and duration start at fixed zero or empty values, and created
            // equals updated. A new snapshot therefore carries no age or history.
            expected.SetSeed(0u);
            expected.SetCode(isHostState
                ? _hostActiveMergedSiegeOriginalOwnerClanId ?? string.Empty
                : _clientMergedSiegeOriginalOwnerClanId ?? string.Empty);
            expected.SetLabel(string.Empty);
            expected.SetSchedule(RankKind.Value0);
            expected.SetToken(GetExpectedMergedSiegeMenuId(mode, isHostState, canonical.Role));
            expected.SetCreated(now);
            expected.SetUpdated(now);
            expected.SetDuration(TimeSpan.Zero);

            DiagnosticLog2.Verbose("[SIEGE STATE] ExpectedStateCreated side=" + (isHostState ? "host" : "client") + " " +
                     "settlement=" + expected.Title() + " mode=" + expected.Mode() + " phase=" + expected.Target() + " " +
                     "role=" + expected.Origin() + " authority=" + expected.Destination() + " command=" + expected.Route() + " " +
                     "clanMode=" + expected.Battle() + " menu=" + ValueOrNone(expected.Token()) + " source=" + source);
            return expected;
        }

        /// <summary>
        /// Checks the host's active merged siege against its expected record. If the record is
        /// missing but the settlement still exists, it is rebuilt first. The return value reports
        /// whether validation acted on the mismatch.
        /// </summary>
        private bool ValidateHostMergedSiegeStateDiagnostics(string source)
        {
            if (!CoopSession.IsHost || string.IsNullOrEmpty(_hostActiveMergedSiegeSettlementId))
            {
                return false;
            }

            if (_hostExpectedMergedSiegeState == null)
            {
                var settlement = Settlement.Find(_hostActiveMergedSiegeSettlementId);
                if (settlement == null)
                {
                    return false;
                }

                _hostExpectedMergedSiegeState = BuildExpectedMergedSiegeState(settlement,
                    _hostActiveMergedSiegeMode, true, "diagnostic-rebuild");
            }

            return ValidateMergedSiegeStateDiagnostics(_hostExpectedMergedSiegeState.Value, true, source,
                ref _nextHostMergedSiegeValidationLogUtc);
        }

        /// <summary>
        /// The client counterpart of the host check. It rebuilds a missing expected record the same
        /// way but ignores whether validation acted.
        /// </summary>
        private void ValidateClientMergedSiegeStateDiagnostics(string source)
        {
            if (!CoopSession.IsClient || string.IsNullOrEmpty(_clientWaitingMergedSiegeSettlementId))
            {
                return;
            }

            if (_clientExpectedMergedSiegeState == null)
            {
                var settlement = Settlement.Find(_clientWaitingMergedSiegeSettlementId);
                if (settlement == null)
                {
                    return;
                }

                _clientExpectedMergedSiegeState = BuildExpectedMergedSiegeState(settlement,
                    _clientWaitingMergedSiegeMode, false, "diagnostic-rebuild");
            }

            ValidateMergedSiegeStateDiagnostics(_clientExpectedMergedSiegeState.Value, false, source,
                ref _nextClientMergedSiegeValidationLogUtc);
        }

        /// <summary>
        /// Compares expected with current facts, logs on a throttle and then offers the result to
        /// the host and client consume handlers. A failed check always logs and pushes the next log
        /// at least 5 seconds out. A passing check logs at most every 15 seconds.
        /// </summary>
        private bool ValidateMergedSiegeStateDiagnostics(SiegeRecord expected, bool isHostState,
            string source, ref DateTime nextLogUtc)
        {
            var current = BuildCurrentMergedSiegeStateFacts(in expected, isHostState, false, 0u);
            var reconciliation = SiegeSyncValidator.Validate(in expected, in current);
            bool invalid = !reconciliation.IsAttacker;
            var now = DateTime.UtcNow;
            // A passing check inside the throttle window returns at once, so the consume handlers
            // run only when something is logged. Example: a pass at t=0 logs and sets the gate to
            // t=15, so a pass at t=10 returns false untouched.
            if (!invalid && now < nextLogUtc)
            {
                return false;
            }

            nextLogUtc = now.AddSeconds(invalid ? 5 : 15);
            string side = isHostState ? "host" : "client";
            string reason = SiegeSyncValidator.DescribeReason(reconciliation.State);
            string alignment = SiegeSyncValidator.DescribeAlignments(in expected, in current);
            string message = "[SIEGE STATE] Validation side=" + side + " kind=" + reconciliation.Role + " reason=" + reason + " " +
                             "settlement=" + expected.Title() + " expectedPhase=" + expected.Target() + " currentPhase=" + reconciliation.Target + " " +
                             "expectedRole=" + expected.Origin() + " currentRole=" + current.Options().Phase + " " +
                             "expectedCommand=" + expected.Route() + " currentCommand=" + current.Options().Role + " " +
                             "clanMode=" + expected.Battle() + "/" + current.Encounter() + " " +
                             "alignment=" + alignment + " " +
                             "hostSide=" + current.IsReady() + "/" + current.IsHidden() + " " +
                             "remoteSide=" + current.IsPaused() + "/" + current.IsSynced() + " " +
                             "menu=" + ValueOrNone(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? string.Empty) +
                             " source=" + source;
            if (invalid)
            {
                DiagnosticLog2.Info(message);
            }
            else
            {
                DiagnosticLog2.Verbose(message);
            }

            // The shadow decision is logged for every check that gets past the throttle, passing
            // or failing.
            LogShadowDecision(isHostState ? "host-active-merged" : "client-merged-waiting",
                in expected, in current, in reconciliation, isHostState, source, invalid);

            if (TryConsumeHostMergedSiegeValidation(in expected, in current, in reconciliation, source))
            {
                return true;
            }

            // The client handler runs only for client records. It is reached only if the host
            // handler did not already consume the result.
            if (!isHostState && TryConsumeClientMergedSiegeValidation(in expected, in current, in reconciliation, source))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether a failed client check should end the waiting state. It first tries to
        /// repair the attacker wait in place. If repair is not possible, it asks the siege planner
        /// whether a stale waiting client may attach as attacker, and only then leaves the wait.
        /// </summary>
        private bool TryConsumeClientMergedSiegeValidation(in SiegeRecord expected,
            in SiegeStatus current, in SiegeParticipant result, string source)
        {
            if (!CoopSession.IsClient)
            {
                return false;
            }

            if (!string.Equals(_clientWaitingMergedSiegeSettlementId, expected.Title(), StringComparison.Ordinal))
            {
                return false;
            }

            // Only results that the exit rule accepts go further. Any other mismatch leaves the
            // client waiting.
            if (!ShouldClientExitWaitingForValidation(in result))
            {
                return false;
            }

            string reasonName = SiegeSyncValidator.DescribeReason(result.State);
            if (TryRepairClientMergedSiegeValidation(in expected, in current, in result, reasonName, source))
            {
                return true;
            }

            // The planner input describes a stale, merged, waiting client without host command, so
            // its answer covers just the case being dropped.
            var attackerSiege = default(SiegePlanInput);
            attackerSiege.SetIsClient(true);
            attackerSiege.SetSettlementId(expected.Title());
            attackerSiege.SetMode(expected.Mode());
            attackerSiege.SetHasSiegeEvent(true);
            attackerSiege.SetHostCommands(false);
            attackerSiege.SetClientRole(SiegeClientRole.Waiting);
            attackerSiege.SetIsMerged(true);
            attackerSiege.SetIsWaiting(true);
            attackerSiege.SetIsStale(true);
            var attackerDecision = SiegePlanner.Plan(in attackerSiege);
            LogSiegePlan("ClientWaiting", in attackerSiege, in attackerDecision, source, true);
            // If the planner would not let the client attach as attacker, the client stays
            // waiting. Leaving would otherwise strand it outside the siege.
            if (!attackerDecision.Allows(PlanFlag.AttachAsAttacker))
            {
                return false;
            }

            LeaveClientMergedSiegeWaitingState(expected.Title(),
                false, "stale-host-authority:" + reasonName + ":" + source);
            return true;
        }

        /// <summary>
        /// Rebuilds a client attacker wait in place instead of dropping it. It applies only to
        /// client-side (Value4) attacker records with origin Value1, a repairable reason, and no
        /// single-player-native battle or mission running.
        /// </summary>
        private bool TryRepairClientMergedSiegeValidation(in SiegeRecord expected,
            in SiegeStatus current, in SiegeParticipant result,
            string reason, string source)
        {
            if (!CoopSession.IsClient)
            {
                return false;
            }

            if (expected.Destination() != QualityKind.Value4)
            {
                return false;
            }

            if (expected.Mode() != MergedSiegeMode.Attacker ||
                expected.Origin() != QueueKind.Value1)
            {
                return false;
            }

            if (!IsClientMergedSiegeRepairableReason(result.State))
            {
                return false;
            }

            if (CoopSession.InSpNativeBattle || Mission.Current != null)
            {
                return false;
            }

            var settlement = Settlement.Find(expected.Title());
            var ghostParty = FindGhostParty();
            if (settlement == null || ghostParty == null || MobileParty.MainParty == null)
            {
                return false;
            }

            try
            {
                // The order matters: the host's visual siege must exist before checking for a
                // besieger camp. The participants and war stance follow, and only then is the
                // player siege started and prepared.
                EnsureRemoteHostPlayerVisualSiege(expected.Title(), ghostParty);

                if (settlement.SiegeEvent?.BesiegerCamp == null)
                {
                    return false;
                }

                EnsureClientMergedAttackerParticipants(settlement, ghostParty,
                    "validation-repair:" + reason + ":" + source);
                EnsureMergedAttackerWarStance(ghostParty, settlement, "client-validation-repair");

                PlayerSiege.StartPlayerSiege(BattleSideEnum.Attacker, false, settlement);
                PlayerSiege.StartSiegePreparation();

                SiegeSnapshot snapshot;
                // A cached snapshot, when present, is applied after preparation, so its values are
                // laid over the freshly started siege.
                if (_activeSiegeSnapshots.TryGetValue(expected.Title(), out snapshot))
                {
                    ApplySiegeSnapshot(snapshot);
                }

                TrySetSiegeDefaultTactics(settlement.SiegeEvent);
                TryValidateClientMergedAttackerWaitingMenuInputs(settlement,
                    "validation-repair:" + reason + ":" + source, true);
                TrySwitchClientMergedAttackerWaitMenu(settlement,
                    "validation-repair:" + reason + ":" + source);

                // The expected record is rebuilt after repair, so the next validation compares
                // against the repaired state and not the stale one.
                _clientExpectedMergedSiegeState = BuildExpectedMergedSiegeState(settlement,
                    expected.Mode(), false, "client-repair:" + reason + ":" + source);
                DiagnosticLog2.Info("[SIEGE STATE] Reconcile side=client action=repair-waiting-attacker " +
                         "settlement=" + expected.Title() + " mode=" + expected.Mode() + " " +
                         "reason=stale-host-authority:" + reason + ":" + source + " " +
                         "currentPhase=" + current.Options().Side + " " +
                         "hostSide=" + current.IsReady() + "/" + current.IsHidden() + " " +
                         "remoteSide=" + current.IsPaused() + "/" + current.IsSynced());
                return true;
            }
            catch (Exception ex)
            {
                // A failure still returns true, so the caller treats the case as handled and does
                // not fall through to leaving the wait state.
                DiagnosticLog2.Info("[SIEGE STATE] Reconcile side=client action=repair-waiting-attacker-failed " +
                         "settlement=" + expected.Title() + " mode=" + expected.Mode() + " " +
                         "reason=stale-host-authority:" + reason + ":" + source + " ex=" +
                         ex.GetType().Name + ":" + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Value7, Value8 and Value9 are the only reasons repair is tried for. All three are also
        /// in the exit rule, so repair can be reached from a validation exit.
        /// </summary>
        private static bool IsClientMergedSiegeRepairableReason(SizeKind reason)
        {
            switch (reason)
            {
                case SizeKind.Value7:
                case SizeKind.Value8:
                case SizeKind.Value9:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A client leaves waiting only when the result is marked defender and its state is one of
        /// the listed reasons. Any other state keeps the wait.
        /// </summary>
        private static bool ShouldClientExitWaitingForValidation(in SiegeParticipant result)
        {
            if (!result.IsDefender)
                return false;

            switch (result.State)
            {
                case SizeKind.Value1:
                case SizeKind.Value2:
                case SizeKind.Value3:
                case SizeKind.Value5:
                case SizeKind.Value7:
                case SizeKind.Value8:
                case SizeKind.Value9:
                case SizeKind.Value10:
                case SizeKind.Value11:
                case SizeKind.Value13:
                case SizeKind.Value14:
                case SizeKind.Value15:
                case SizeKind.Value16:
                case SizeKind.Value17:
                    return true;
                default:
                    return false;
            }
        }
    }
}
