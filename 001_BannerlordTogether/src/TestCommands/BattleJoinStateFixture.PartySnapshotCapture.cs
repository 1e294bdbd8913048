/*
 * Samples every eligible campaign mobile party into a per-party health snapshot for a battle-join
 * test command, then either saves it to a log file or compares it with a snapshot from the host.
 * BuildComparisonResult drives the flow: CaptureSnapshot filters parties through
 * IsSnapshotCandidate, orders them, and turns each one into a PartyRecord with BuildPartyRecord.
 * BuildPartyRecord merges registry identity, battle membership, map-sync telemetry, player-surface
 * state and host AI evidence into flags, and passes them to the classifier helpers. The static
 * lastIndex counter numbers every record, so sequence numbers keep rising across captures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Authority;
using BannerlordTogether;
using BannerlordTogether.Testing;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// A null sequence is treated as empty and blank entries are dropped. The ordinal sort
        /// keeps the output independent of culture, so { "b", " ", "a" } becomes "a,b".
        /// </summary>
        private static string JoinSortedItems(IEnumerable<string> values)
        {
            return string.Join(",", (values ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).OrderBy(value => value, StringComparer.Ordinal));
        }

        /// <summary>
        /// With recover false, the local capture is only recorded and saved. With recover true, a
        /// host snapshot is parsed from the packet and compared with the fresh local capture, and
        /// the outcome is written as "client" and "diff" diagnostic batches.
        /// </summary>
        private static OperationStatus BuildComparisonResult(TestCommandPacket pkt, bool recover)
        {
            var first = CaptureSnapshot(pkt);
            // A failed capture returns its caption as the failure text, for example "campaign
            // parties unavailable", and writes no batch or file.
            if (!first.IsLocked) return Fail(first.Caption);
            if (!recover)
            {
                // The host path writes a batch with no comparison report and returns the
                // "snapshot-file=<path>" text from WriteSnapshotFile.
                WriteDiagnosticBatch("host", first, null);
                return Ok(WriteSnapshotFile(first));
            }

            DiagnosticBatch snapshot;
            string parseError;
            // A null ExpectedString is passed on as an empty string. When parsing fails, a report
            // with the group "mismatch:host-snapshot-parse" is built and carries the parse error
            // as its alias, so the local capture is still recorded next to the failure.
            if (!TryLoadSnapshot(pkt.ExpectedString ?? "", out snapshot, out parseError))
            {
                var parseFault = new ComparisonReport { GroupName = "mismatch:host-snapshot-parse", GroupAlias = parseError, MaxTier = 1 };
                WriteDiagnosticBatch("client", first, parseFault);
                WriteDiagnosticBatch("diff", first, parseFault);
                return FromOutcome(parseFault.GroupName, parseFault.GroupAlias);
            }

            // The parsed host snapshot goes first and the local capture second.
            var outcome = ComparePartySnapshots(snapshot, first);
            WriteDiagnosticBatch("client", first, outcome);
            WriteDiagnosticBatch("diff", first, outcome);
            return FromOutcome(outcome.GroupName, outcome.GroupAlias);
        }

        /// <summary>
        /// Builds one batch for the current session role. IsLocked true marks a usable capture, and
        /// false carries only a caption and an empty entry list.
        /// </summary>
        private static DiagnosticBatch CaptureSnapshot(TestCommandPacket pkt)
        {
            // Host is checked before client, and a session that is neither is labelled "solo".
            var role = CoopSession.IsHost ? "host" : CoopSession.IsClient ? "client" : "solo";
            // The "phase" aux value is used when it is not blank; otherwise the phase is
            // "snapshot".
            var phase = string.IsNullOrWhiteSpace(GetAuxValue(pkt.AuxValue, "phase")) ? "snapshot" : GetAuxValue(pkt.AuxValue, "phase");
            var list = new List<PartyRecord>();
            var parties = TaleWorlds.CampaignSystem.Campaign.Current?.MobileParties;
            // Without a running campaign there is nothing to sample, so an unlocked batch is
            // returned.
            if (parties == null) return new DiagnosticBatch { IsLocked = false, Caption = "campaign parties unavailable", Entries = list };
            var fixturePartyId = GetAuxValue(pkt.AuxValue, "fixturePartyId");
            // Ordering by StringId with ordinal comparison gives the same record order on every
            // machine for the same set of parties.
            foreach (var party in parties.Where(party => IsSnapshotCandidate(party)).OrderBy(party => party.StringId, StringComparer.Ordinal))
                list.Add(BuildPartyRecord(party, pkt, role, phase, fixturePartyId));
            // Footer uses the same test-id fallback as each record's Scenario. Note holds the
            // summary computed from the records just built.
            return new DiagnosticBatch { IsLocked = true, Description = role, Footer = string.IsNullOrWhiteSpace(pkt.TestId) ? "party-map-all-health" : pkt.TestId, Subtitle = phase, Summary = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), Details = SettlementAuthority.DescribeCounters(), Entries = list, Note = SumIntegerIds(list) };
        }

        /// <summary>
        /// Leaves out null or id-less parties, the main party, ghost party ids from the session,
        /// and parties without an underlying Party. An inactive party is still kept when battle
        /// membership tracks or excludes it, so leftover battle state gets sampled.
        /// </summary>
        private static bool IsSnapshotCandidate(MobileParty party)
        {
            if (party == null || string.IsNullOrEmpty(party.StringId)) return false;
            if (party == MobileParty.MainParty || party.IsMainParty) return false;
            if (CoopSession.GhostPartyIds.Contains(party.StringId)) return false;
            if (party.Party == null) return false;
            return party.IsActive || party.Party.IsActive || BattleMembership.IsTrackedParty(party.StringId) || BattleMembership.IsExcluded(party.StringId);
        }

        /// <summary>
        /// Fills one PartyRecord and derives its health verdict. "eligible" means the party looks
        /// stuck: its battle bookkeeping or map-event side is left over, or it is hidden or barred
        /// from new AI decisions with no valid reason to hold it.
        /// </summary>
        private static PartyRecord BuildPartyRecord(MobileParty party, TestCommandPacket pkt, string role, string phase, string fixturePartyId)
        {
            var campaignId = "";
            // The kind from GetPartyKind is used only when the party is not registered. A
            // registered entry overwrites both kinds, and only then do the numeric and string ids
            // become non-zero and non-empty.
            var partyKind = WorldPartyRegistry.GetPartyKind(party).ToString();
            var campaignNumeric = 0ul;
            var wp = WorldPartyRegistry.GetPartyKind(party);
            var effectiveAuthority = "";
            if (WorldPartyRegistry.TryGetRegisteredParty(party, out var registeredId, out var parsedWorldPartyKind))
            {
                campaignNumeric = registeredId;
                wp = parsedWorldPartyKind;
                campaignId = registeredId.ToString(CultureInfo.InvariantCulture);
                partyKind = parsedWorldPartyKind.ToString();
                // The authority slot stays empty unless the registered id also has a registry
                // entry.
                if (WorldPartyRegistry.TryGetEntry(registeredId, out var identity)) effectiveAuthority = identity.Authority.ToString();
            }
            // Each cast gives null for a different component type, so for example a militia party
            // leaves the caravan and villager settlement ids empty.
            var comp = party.PartyComponent as CaravanPartyComponent;
            var villager = party.PartyComponent as VillagerPartyComponent;
            var militia = party.PartyComponent as MilitiaPartyComponent;
            var owner = comp?.Owner?.StringId ?? "";
            var caravanSettlement = comp?.Settlement?.StringId ?? "";
            var villagerHomeSettlement = villager?.Village?.Settlement?.StringId ?? "";
            var militiaHomeSettlement = militia?.Settlement?.StringId ?? "";
            var resolvedLeaderHeroId = PartyIdResolver.ResolveLeaderHeroId(party);
            // The Try result is not checked, so the out strings are used as returned. They feed
            // the owner and sequence checks below and several record fields.
            PartyMapSyncRuntime.TryGetPartyMapRewriteDiagnostics(party, out string writerMode, out string ownerMode, out string committingSource, out string dueSeq, out string maxSeq, out string leaseDecision, out string staleQuarantines);
            PartyMapSyncRuntime.GetPartyMapRewriteTelemetry(party, out string committed, out string deferred, out string superseded, out string lastRole, out string lastState, out string lastHost, out string lastClient, out string lastSource, out string lastDecision, out string lastApplied, out string lastSeqSkew, out string lastResult, out string lastDrift);
            // battleId stays 0 when the party is in no battle, and 0 is written as an empty string
            // later.
            BattleMembership.TryGetBattle(party.StringId, out uint battleId);
            var tracked = BattleMembership.IsTrackedParty(party.StringId);
            var excluded = BattleMembership.IsExcluded(party.StringId);
            var localMapEvent = party.MapEvent != null;
            var localPartyMapEvent = party.Party?.MapEventSide != null;
            // Membership says the party is tracked or excluded, yet it has neither a map event nor
            // a map-event side. For example, tracked with both null gives true.
            var staleLocalBattleState = (tracked || excluded) && !localMapEvent && !localPartyMapEvent;
            var remoteBattleId = 0u;
            var remoteBattleReason = "";
            // With no behavior instance this is false, and the battle id and reason keep 0 and "".
            var remoteAuthorityBattleTracking = BattleSyncBehavior.Instance?.ShouldPreserveClientRemoteAuthorityBattleTracking(party.StringId, out remoteBattleId, out remoteBattleReason) ?? false;
            // Three outcomes: full remote detail, "remoteAuthority=False" for a party that is only
            // locally tracked or excluded, or "none".
            var remoteBattleDetail = remoteAuthorityBattleTracking
                ? $"remoteAuthority=True battleId={remoteBattleId} reason={remoteBattleReason}"
                : tracked || excluded
                    ? "remoteAuthority=False"
                    : "none";
            // The party has a map-event side but no map event of its own.
            var hostServicingMapEvent = localPartyMapEvent && !localMapEvent;
            // Here "authority" simply means the party is not visible, and it becomes the Hidden
            // flag.
            var partyAuthority = !party.IsVisible;
            var decisionSuppressed = party.Ai?.DoNotMakeNewDecisions == true;
            // This check is global, not per party: any open player encounter, player map event or
            // mission holds every sampled party.
            var playerSurfaceActive = PlayerEncounter.Current != null || MapEvent.PlayerMapEvent != null || Mission.Current != null;
            var hostAiWitnessSummary = BattleSyncBehavior.Instance?.GetHostAiEventEvidenceSummary(party) ?? "";
            var hostAiEvidenceActive = !string.IsNullOrEmpty(hostAiWitnessSummary);
            // Host-owned map-sync projection; see IsHostOwnedRewrite for the exact rule.
            var hostSiegeProjection = IsHostOwnedRewrite(ownerMode, dueSeq, maxSeq, leaseDecision);
            // Ownership by the older position path is recognised by the writer mode
            // "AiPositionBatch" together with committing source "old".
            var hostSiegeOwner = string.Equals(writerMode, "AiPositionBatch", StringComparison.Ordinal) && string.Equals(committingSource, "old", StringComparison.Ordinal);
            // Host AI evidence is not a reason to hold a party, so a party with only that evidence
            // can still be eligible.
            var held = localMapEvent || remoteAuthorityBattleTracking || playerSurfaceActive || hostSiegeProjection || hostSiegeOwner;
            // For example, a hidden party with nothing holding it is eligible. The same party
            // while Mission.Current is set is held and not eligible, unless its battle state is
            // stale or it is servicing a map event.
            var eligible = (staleLocalBattleState && !remoteAuthorityBattleTracking) || hostServicingMapEvent || ((partyAuthority || decisionSuppressed) && !held);
            // The first true condition wins, in the order shown, so a local map event hides every
            // later reason.
            var activeState = localMapEvent ? "active-local-mapevent" : remoteAuthorityBattleTracking ? "active-remote-battle" : playerSurfaceActive ? "player-surface-active" : hostAiEvidenceActive ? "host-ai-event-evidence" : hostSiegeProjection ? "host-owned-map-sync" : hostSiegeOwner ? "legacy-ai-position-owner" : "none";
            // "production-recovered" applies only to the fixture party, and only when it is no
            // longer eligible.
            var quarantineResult = eligible ? "failed-or-pending" : !string.IsNullOrEmpty(fixturePartyId) && string.Equals(party.StringId, fixturePartyId, StringComparison.Ordinal) ? "production-recovered" : "none";
            // An eligible party gets an empty no-op reason. Otherwise "validly-held" applies when
            // some active state exists, and "already-good" when none does.
            var decision = eligible ? "" : activeState != "none" ? "validly-held" : "already-good";
            var aiBehaviorInteractable = party.Ai?.AiBehaviorInteractable != null;
            // playerSurfaceActive is passed into the parameter named owner.
            var classification = ClassifyGuardReason(localMapEvent, remoteAuthorityBattleTracking, playerSurfaceActive, hostAiEvidenceActive, hostSiegeProjection, hostSiegeOwner, tracked, excluded, decisionSuppressed, partyAuthority, aiBehaviorInteractable);
            // A remote battle id takes priority over the local membership id. A zero local id
            // gives an empty string.
            var realBoundaryId = remoteAuthorityBattleTracking
                ? remoteBattleId.ToString(CultureInfo.InvariantCulture)
                : battleId == 0u ? "" : battleId.ToString(CultureInfo.InvariantCulture);
            var releaseSource = ResolveReleaseAction(classification, ownerMode, committingSource);
            // The four verdicts cover every party: stale-unreleased exactly when eligible, then
            // production-recovered, validly-held and already-good.
            var healthState = eligible ? "stale-unreleased" : quarantineResult == "production-recovered" ? "production-recovered" : activeState != "none" ? "validly-held" : "already-good";
            var targetParty = party.TargetParty ?? party.ShortTermTargetParty;
            // Distances are measured to the main party and to the remote ghost party, and the
            // nearest one is taken from their formatted strings.
            var nearestHost = FormatDistanceToPlayer(party, MobileParty.MainParty);
            var nearestGhost = FormatDistanceToPlayer(party, CoopCampaignBehavior.Instance?.RemoteGhostParty);
            var nearestLocal = FormatNearestDistance(nearestHost, nearestGhost);
            var boundaryEventType = "";
            var boundarySide = "";
            var boundarySettlementId = "";
            var boundarySafetyMeters = "";
            // Fills the evidence fields only when fresh evidence exists; otherwise all four stay
            // empty.
            if (BattleSyncBehavior.Instance?.TryGetFreshHostAiEventEvidence(party, out HostAiEventEvidenceEntry boundaryEvent, out double boundarySafetyMetersValue) == true)
            {
                // An event type that is not a defined BattleTypes value is written as its raw
                // number instead of a name.
                var boundaryEventTypeValue = (MapEvent.BattleTypes)boundaryEvent.EventType;
                boundaryEventType = Enum.IsDefined(typeof(MapEvent.BattleTypes), boundaryEventTypeValue)
                    ? boundaryEventTypeValue.ToString()
                    : boundaryEvent.EventType.ToString(CultureInfo.InvariantCulture);
                boundarySide = boundaryEvent.Side.ToString(CultureInfo.InvariantCulture);
                boundarySettlementId = boundaryEvent.SettlementId ?? "";
                // The double returned with the evidence is formatted with up to three decimals.
                boundarySafetyMeters = boundarySafetyMetersValue.ToString("0.###", CultureInfo.InvariantCulture);
            }
            // Sequence uses the shared static counter, so numbering continues across captures
            // rather than restarting at 1. Several fields take the map-sync strings: OldOwner,
            // NewOwner and FallbackOwner take the writer mode, owner mode and committing source.
            // ActivityEpoch, CorrectionSequence and the two LastCanApply fields take the due and
            // max sequence, the lease decision and the stale quarantines. SyncTier and the
            // correction fields take the committed, deferred and superseded counts. The remaining
            // telemetry goes into MoveTargetMode, AuthoritativeTargetX and Y, and
            // InterpolationMode.
            return new PartyRecord
            {
                Sequence = ++lastIndex,
                Role = role,
                Scenario = string.IsNullOrWhiteSpace(pkt.TestId) ? "party-map-all-health" : pkt.TestId,
                Phase = phase,
                SampleUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                SimulationTimeHours = (float)CampaignTime.Now.ToHours,
                PartyId = party.StringId ?? "",
                Family = ClassifyPartyRole(party),
                LifecycleFamily = ClassifyPartyKind(party, campaignNumeric, wp, resolvedLeaderHeroId, owner, caravanSettlement, villagerHomeSettlement, militiaHomeSettlement),
                ComponentKind = party.PartyComponent?.GetType().Name ?? "",
                LeaderHeroId = party.LeaderHero?.StringId ?? "",
                WorldPartySyncId = campaignId,
                WorldPartyKind = partyKind,
                OwnerSlot = effectiveAuthority,
                CaravanOwnerHeroId = owner,
                CaravanHomeSettlementId = caravanSettlement,
                VillageSettlementId = villagerHomeSettlement,
                MilitiaHomeSettlementId = militiaHomeSettlement,
                OldOwner = writerMode,
                NewOwner = ownerMode,
                FallbackOwner = committingSource,
                X = party.Position.X,
                Y = party.Position.Y,
                TargetX = party.MoveTargetPoint.X,
                TargetY = party.MoveTargetPoint.Y,
                DistanceToMainParty = nearestHost,
                DistanceToRemotePlayer = nearestGhost,
                NearestPlayerDistance = nearestLocal,
                NearestPlayerProximity = ClassifyDistanceBand(nearestLocal),
                HostAiEvidenceEventType = boundaryEventType,
                HostAiEvidenceSide = boundarySide,
                HostAiEvidenceSettlementId = boundarySettlementId,
                HostAiEvidenceAgeSeconds = boundarySafetyMeters,
                Activity = party.DefaultBehavior.ToString(),
                ShortActivity = party.ShortTermBehavior.ToString(),
                CurrentSettlementId = party.CurrentSettlement?.StringId ?? "",
                TargetSettlementId = party.TargetSettlement?.StringId ?? party.ShortTermTargetSettlement?.StringId ?? "",
                TargetPartyId = targetParty?.StringId ?? "",
                TargetPartyIdentityKey = DescribeWorldParty(targetParty),
                ArmyLeaderId = party.Army?.LeaderParty?.StringId ?? "",
                AttachedTo = party.AttachedTo?.StringId ?? "",
                BesiegerCamp = party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                BattleId = battleId == 0u ? "" : battleId.ToString(CultureInfo.InvariantCulture),
                MapEventPresence = localMapEvent ? party.MapEvent?.EventType.ToString() ?? "active" : "none",
                MapEventSidePresence = localPartyMapEvent ? "present" : "none",
                HostAiEventEvidence = hostAiWitnessSummary,
                BattleTracked = tracked ? "1" : "0",
                Frozen = excluded ? "1" : "0",
                DoNotMakeNewDecisions = decisionSuppressed ? "1" : "0",
                Hidden = partyAuthority ? "1" : "0",
                Active = party.IsActive && party.Party?.IsActive == true ? "1" : "0",
                Interactable = aiBehaviorInteractable ? "1" : "0",
                PlayerEncounterGuard = playerSurfaceActive ? "1" : "0",
                ScopedReason = activeState,
                ReasonOwner = activeState == "none" ? "" : "production",
                ReasonAge = "unknown",
                ReleaseEligibility = eligible ? "eligible" : "not-eligible",
                RecoveryAction = quarantineResult,
                PostRecoveryActivityTarget = $"{party.DefaultBehavior}:{party.TargetSettlement?.StringId ?? party.TargetParty?.StringId ?? ""}",
                NoOpReason = decision,
                RemoteBattleGuardReasonAge = remoteBattleDetail,
                ActivityEpoch = dueSeq,
                CorrectionSequence = maxSeq,
                LastCanApplyDecision = leaseDecision,
                LastCanApplyReason = staleQuarantines,
                SyncTier = committed,
                CorrectionAgeSeconds = deferred,
                CorrectionSampleIntervalSeconds = superseded,
                MoveTargetMode = lastDrift,
                AuthoritativeTargetX = lastSeqSkew,
                AuthoritativeTargetY = lastResult,
                InterpolationMode = lastApplied,
                SuppressionOwner = classification,
                SuppressionOwnerId = realBoundaryId,
                SuppressionAgeSec = "unknown",
                ExpectedReleasePath = releaseSource,
                LastApplyPath = string.Equals(ownerMode, "PartyMapSyncRewrite", StringComparison.Ordinal) ? "PartyMapSyncBatch" : "legacy-or-native",
                LastReleasePath = string.Equals(committingSource, "old", StringComparison.Ordinal) ? "host-domain-exit" : "",
                SuppressionVerdict = healthState,
                Missing = "0",
                Duplicate = "0",
                StaleGuardFlag = staleLocalBattleState && !remoteAuthorityBattleTracking ? "1" : "0",
                StaleSideFlag = hostServicingMapEvent ? "1" : "0",
                BadStateFlag = eligible ? "1" : "0",
                FixtureMutation = string.Equals(party.StringId, fixturePartyId, StringComparison.Ordinal) ? "seeded-bad-state" : "",
                ProductionPath = string.Equals(ownerMode, "PartyMapSyncRewrite", StringComparison.Ordinal) ? "PartyMapSyncBatch" : "legacy-or-observed"
            };
        }

        /// <summary>
        /// The order of checks sets precedence. For example, a tracked party that is also barred
        /// from decisions gives "StaleBattleGuard". A party that is merely non-interactable gives
        /// "UnscopedVisibilitySuppression". Host AI evidence is reported only when no suppression
        /// case applies.
        /// </summary>
        private static string ClassifyGuardReason(bool active, bool remoteBattle, bool owner, bool hostEvidence, bool projection, bool siegeOwner, bool tracked, bool excluded, bool decision, bool hidden, bool aiBehaviorInteractable)
        {
            if (active) return "LocalMapEvent";
            if (remoteBattle) return "RemoteBattleFreeze";
            if (owner) return "PlayerSurfaceGuard";
            if (tracked || excluded) return "StaleBattleGuard";
            if (projection && decision) return "PartyMapSyncMirror";
            if (projection && (hidden || !aiBehaviorInteractable)) return "PartyMapSyncPresentation";
            if (siegeOwner && decision) return "LegacyAiPositionMirror";
            if (siegeOwner && (hidden || !aiBehaviorInteractable)) return "LegacyAiPositionPresentation";
            if (decision) return "UnscopedDecisionSuppression";
            if (hidden || !aiBehaviorInteractable) return "UnscopedVisibilitySuppression";
            if (hostEvidence) return "HostAiEventEvidence";
            return "none";
        }

        /// <summary>
        /// Returns an empty string when either party is missing or the player party is inactive.
        /// Any exception during measuring is also turned into an empty string, so a bad position
        /// never aborts the capture.
        /// </summary>
        private static string FormatDistanceToPlayer(MobileParty party, MobileParty playerParty)
        {
            if (party == null || playerParty == null || !playerParty.IsActive) return "";
            try
            {
                var distance = party.Position.ToVec2().Distance(playerParty.Position.ToVec2());
                return distance.ToString("0.###", CultureInfo.InvariantCulture);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Skips entries that do not parse or are negative and keeps the smallest value. For
        /// example, ("12.5", "") gives "12.5", and two empty strings give "".
        /// </summary>
        private static string FormatNearestDistance(params string[] distances)
        {
            var nearest = float.MaxValue;
            var found = false;
            foreach (var text in distances ?? Array.Empty<string>())
            {
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= 0f && value < nearest)
                {
                    nearest = value;
                    found = true;
                }
            }
            if (!found) return "";
            return nearest.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each upper bound is inclusive: 5 is "contact", 5.1 is "near", 150 is "regional" and
        /// 150.01 is "distant". An empty or unparsable distance is "unknown".
        /// </summary>
        private static string ClassifyDistanceBand(string distance)
        {
            if (!float.TryParse(distance, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return "unknown";
            if (value <= 5f) return "contact";
            if (value <= 20f) return "near";
            if (value <= 50f) return "nearby";
            if (value <= 150f) return "regional";
            return "distant";
        }

        /// <summary>
        /// Only the "PartyMapSyncRewrite" owner mode qualifies. On the host that alone is enough.
        /// On a client, any due or max sequence other than exactly "0", including an empty string,
        /// counts, and so does a lease decision of apply, defer or host-owned.
        /// </summary>
        private static bool IsHostOwnedRewrite(string ownerMode, string dueSeq, string maxSeq, string leaseDecision)
        {
            if (!string.Equals(ownerMode, "PartyMapSyncRewrite", StringComparison.Ordinal)) return false;
            if (CoopSession.IsHost) return true;
            if (!string.Equals(dueSeq, "0", StringComparison.Ordinal) || !string.Equals(maxSeq, "0", StringComparison.Ordinal)) return true;
            return string.Equals(leaseDecision, "apply", StringComparison.Ordinal) || string.Equals(leaseDecision, "defer", StringComparison.Ordinal) || string.Equals(leaseDecision, "host-owned", StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps each guard classification to the text of the release path expected to end it.
        /// Unknown classifications, including "HostAiEventEvidence", map to "none".
        /// </summary>
        private static string ResolveReleaseAction(string classification, string ownerMode, string committingSource)
        {
            switch (classification)
            {
                case "LocalMapEvent": return "MapEventEnd/BattleResult";
                case "RemoteBattleFreeze":
                case "StaleBattleGuard": return "RemoteBattleLifecycleClear/StaleBattleGuardRecovered";
                case "PlayerSurfaceGuard": return "PlayerEncounterOrMissionClose";
                case "PartyMapSyncMirror":
                case "PartyMapSyncPresentation": return string.Equals(ownerMode, "PartyMapSyncRewrite", StringComparison.Ordinal) ? "host-domain-exit or owner policy release" : string.Equals(committingSource, "old", StringComparison.Ordinal) ? "legacy-owner-release" : "none";
                case "LegacyAiPositionMirror":
                case "LegacyAiPositionPresentation": return "legacy-owner-release";
                case "UnscopedDecisionSuppression":
                case "UnscopedVisibilitySuppression": return "eligible:needs-production-recovery-or-domain-classification";
                default: return "none";
            }
        }

        /// <summary>
        /// The first matching rule wins. A lord leading an army is "army-leader", and a registered
        /// caravan inside no army is "world-party".
        /// </summary>
        private static string ClassifyPartyRole(MobileParty party)
        {
            if (party.Army != null && party.Army.LeaderParty == party) return "army-leader";
            if (party.Army != null || party.AttachedTo != null) return "army-member";
            if (WorldPartyRegistry.GetPartyKind(party) != WorldPartyKind.None) return "world-party";
            if (party.IsLordParty || party.PartyComponent is LordPartyComponent) return "lord";
            if (party.CurrentSettlement != null || party.TargetSettlement != null) return "settlement-transition";
            if (party.BesiegerCamp != null || party.BesiegedSettlement != null) return "siege-raid";
            return "ordinary-ai";
        }

        /// <summary>
        /// Only Patrol, Villager, Caravan and WarParty get direct labels here. Other tracked kinds
        /// fall through to the lord, militia and bandit checks and then to PartyKindLabel, which
        /// receives the kind as a byte.
        /// </summary>
        private static string ClassifyPartyKind(MobileParty party, ulong campaignId, WorldPartyKind kind, string leaderHeroId, string owner, string caravanSettlement, string villagerHome, string militiaHome)
        {
            if (WorldPartyRegistry.IsTrackedKind(kind))
            {
                switch (kind)
                {
                    case WorldPartyKind.Patrol: return "patrol";
                    case WorldPartyKind.Villager: return "villager";
                    case WorldPartyKind.Caravan: return "caravan";
                    case WorldPartyKind.WarParty: return "warparty";
                }
            }
            if (party.IsLordParty || party.PartyComponent is LordPartyComponent) return "lord";
            if (party.PartyComponent is MilitiaPartyComponent) return "militia";
            if (party.IsBandit) return "bandit";
            return PartyResolver.PartyKindLabel(campaignId, (byte)kind, party.StringId ?? "", leaderHeroId, owner, caravanSettlement, villagerHome, militiaHome);
        }

        /// <summary>
        /// Builds the summary text stored in the batch Note. Because every verdict falls into one
        /// of the four counted buckets, alreadyGood, validlyHeld, bad and recovered always add up
        /// to sampled.
        /// </summary>
        private static string SumIntegerIds(IEnumerable<PartyRecord> entries)
        {
            var ordered = entries.ToList();
            var alreadyGood = ordered.Count(entry => string.Equals(entry.SuppressionVerdict, "already-good", StringComparison.Ordinal));
            var validlyHeld = ordered.Count(entry => string.Equals(entry.SuppressionVerdict, "validly-held", StringComparison.Ordinal));
            var bad = ordered.Count(entry => string.Equals(entry.BadStateFlag, "1", StringComparison.Ordinal));
            var recovered = ordered.Count(entry => string.Equals(entry.SuppressionVerdict, "production-recovered", StringComparison.Ordinal));
            // byFamily groups by LifecycleFamily and byLifecycle by Family, and the keys are
            // sorted with the default string comparer.
            var byFamily = string.Join(",", ordered.GroupBy(entry => entry.LifecycleFamily).OrderBy(group => group.Key).Select(group => group.Key + ":" + group.Count()));
            var byLifecycle = string.Join(",", ordered.GroupBy(entry => entry.Family).OrderBy(group => group.Key).Select(group => group.Key + ":" + group.Count()));
            // Unregistered parties have an empty OwnerSlot, so they appear as ":count".
            var byOwner = string.Join(",", ordered.GroupBy(entry => entry.OwnerSlot).OrderBy(group => group.Key).Select(group => group.Key + ":" + group.Count()));
            return string.Format("sampled={0};alreadyGood={1};validlyHeld={2};bad={3};recovered={4};settlementAuthority={5};byFamily={6};byLifecycle={7};byOwner={8}", ordered.Count, alreadyGood, validlyHeld, bad, recovered, SettlementAuthority.DescribeCounters(), byFamily, byLifecycle, byOwner);
        }

        /// <summary>
        /// One serialized record per line, joined with "\n". An empty batch gives an empty string.
        /// </summary>
        private static string FormatRecordLines(DiagnosticBatch snapshot)
        {
            return string.Join("\n", snapshot.Entries.Select(entry => SerializeRecord(entry)));
        }

        /// <summary>
        /// BT_LOG_DIR overrides the default logs folder under LocalApplicationData. The file name
        /// holds only the role, so each role's file is replaced by its latest capture.
        /// </summary>
        private static string WriteSnapshotFile(DiagnosticBatch snapshot)
        {
            var logDir = Environment.GetEnvironmentVariable("BT_LOG_DIR");
            if (string.IsNullOrWhiteSpace(logDir)) logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BannerlordTogether", "logs");
            Directory.CreateDirectory(logDir);
            var path = Path.Combine(logDir, "bt-party-health-" + snapshot.Description + "-snapshot.txt");
            File.WriteAllText(path, FormatRecordLines(snapshot));
            return "snapshot-file=" + path;
        }
    }
}
