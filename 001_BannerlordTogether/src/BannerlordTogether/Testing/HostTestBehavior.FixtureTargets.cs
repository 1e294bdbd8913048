/*
 * Finds and checks the campaign parties and settlements that host-side tests use as fixtures for
 * party-map rewrites, settlement transitions, armies, sieges, sim battles and hideout clearing.
 * The candidate filters reject the main party, ghost and coop parties, inactive or empty parties,
 * and parties tied up in map events, armies or sieges. A chosen target is stored in
 * _cachedAiTarget or _cachedSiegeSmokeTarget as ids plus fallback keys. It is later resolved again
 * against Campaign.Current.MobileParties, falling back to the leader hero when the party id no
 * longer matches. Siege picks move through towns and castles using _usedSiegeSmokeSettlementIds,
 * and the hideout fixture spawns a bandit party when a hideout has no defenders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;

namespace BannerlordTogether.Testing
{
    public partial class HostTestBehavior : TaleWorlds.CampaignSystem.CampaignBehaviorBase
    {
        /// <summary>
        /// Resolves the cached AI target into a live party and the settlement named by the target's
        /// Caption, checking in order: target present, party resolvable, party not in a map event,
        /// settlement found, and party not sitting in some other settlement. The first failed check
        /// sets reason and returns false. A party outside every settlement always passes the last
        /// check. allowOutsideSettlement = true skips that check entirely, so a party inside a
        /// different settlement is accepted too.
        /// </summary>
        private bool TryResolvePartyMapSettlementTransitionFixture(out TaleWorlds.CampaignSystem.Party.MobileParty party, out TaleWorlds.CampaignSystem.Settlements.Settlement settlement, out string reason, bool allowOutsideSettlement = false)
        {
            // All outputs are set before any return, so a caller may read reason or the nulls on
            // every failure path.
            party = null;
            settlement = null;
            reason = "";
            HostTestBehavior.AiPartyTarget target = _cachedAiTarget;
            if (target == null)
            {
                reason = "settlement transition target not prepared";
                return false;
            }
            // TryResolvePartySyncDesyncTarget already rejects parties with a MapEvent, so the
            // check below only adds the MapEventSide case.
            if (!TryResolvePartySyncDesyncTarget(target, out party))
            {
                reason = "party '" + target.TargetId + "' not found";
                return false;
            }
            if (party.MapEvent != null || party.Party?.MapEventSide != null)
            {
                reason = "party '" + party.StringId + "' is in MapEvent state";
                return false;
            }
            settlement = TaleWorlds.CampaignSystem.Settlements.Settlement.Find(target.Caption);
            if (settlement == null)
            {
                reason = "settlement '" + target.Caption + "' not found";
                return false;
            }
            // Example: a party in town A checked against target settlement B fails here unless
            // allowOutsideSettlement is set.
            if (!allowOutsideSettlement && party.CurrentSettlement != null && party.CurrentSettlement != settlement)
            {
                reason = "party '" + party.StringId + "' is in unexpected settlement '" + party.CurrentSettlement.StringId + "'";
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only for a party that PartyMapSyncRuntime treats as a rewrite candidate and whose
        /// diagnostics carry a nonzero epoch and a nonzero sequence. The unused owner, decision and
        /// reason outputs exist only to satisfy the call.
        /// </summary>
        private static bool IsReadyPartyMapRewriteTarget(TaleWorlds.CampaignSystem.Party.MobileParty party)
        {
            string oldOwner;
            string newOwner;
            string fallbackOwner;
            string decision;
            string reasonText;
            if (!PartyMapSyncRuntime.IsPartyMapRewriteCandidateForDiagnostics(party))
            {
                return false;
            }
            string epochText;
            string sequenceText;
            uint epoch;
            uint sequence;
            // Both numbers are parsed with the invariant culture as unsigned integers. Text that
            // is empty or not numeric fails the parse, so the method returns false. Example: epoch
            // "3" with sequence "0" returns false, and epoch "3" with sequence "7" returns true.
            return PartyMapSyncRuntime.TryGetPartyMapRewriteDiagnostics(party, out oldOwner, out newOwner, out fallbackOwner, out epochText, out sequenceText, out decision, out reasonText) && uint.TryParse(epochText, NumberStyles.Integer, CultureInfo.InvariantCulture, out epoch) && epoch > 0 && uint.TryParse(sequenceText, NumberStyles.Integer, CultureInfo.InvariantCulture, out sequence) && sequence != 0;
        }

        /// <summary>
        /// Base filter for bandit parties that are free on the map. The party must have an id, must
        /// not be a ghost or coop party, must be active with men, must hold a map faction, must be
        /// outside every settlement, must be out of map events, armies, attachments and sieges, and
        /// must not be tracked by either world party registry. Every check rejects, so the order
        /// only affects which test fails first.
        /// </summary>
        private static bool IsPartyMapRewriteFixtureBaseCandidate(TaleWorlds.CampaignSystem.Party.MobileParty party)
        {
            if (party == null || party == TaleWorlds.CampaignSystem.Party.MobileParty.MainParty)
            {
                return false;
            }
            if (string.IsNullOrEmpty(party.StringId))
            {
                return false;
            }
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                return false;
            }
            if (party.PartyComponent is CoopPartyComponent)
            {
                return false;
            }
            if (!party.IsActive || party.Party?.IsActive != true)
            {
                return false;
            }
            if (!party.IsBandit)
            {
                return false;
            }
            if (party.MapFaction == null)
            {
                return false;
            }
            if (party.MemberRoster?.TotalManCount <= 0)
            {
                return false;
            }
            if (party.CurrentSettlement != null)
            {
                return false;
            }
            if (party.MapEvent != null || party.Party?.MapEventSide != null)
            {
                return false;
            }
            if (party.Army != null || party.AttachedTo != null || party.BesiegerCamp != null)
            {
                return false;
            }
            if (global::TestCommands.WorldPartyRegistry.IsTrackedKind(global::TestCommands.WorldPartyRegistry.GetPartyKind(party)))
            {
                return false;
            }
            if (global::BannerlordTogether.Diagnostics.PartyRegistry.IsRegistered(party))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Filter for AI-led lord parties that are idle on the map. Beyond the base exclusions, the
        /// party must have no long-term or short-term target settlement or party, must not be
        /// attached to another party or have parties attached to it, and must not be tracked by
        /// Authority.PartyRegistry. Lord companion parties and clan-mode war parties, as
        /// WorldPartyRegistry classifies them, are also rejected.
        /// </summary>
        private static bool IsPartyMapLordRewriteFixtureCandidate(TaleWorlds.CampaignSystem.Party.MobileParty party)
        {
            if (party == null || party == TaleWorlds.CampaignSystem.Party.MobileParty.MainParty)
            {
                return false;
            }
            if (string.IsNullOrEmpty(party.StringId))
            {
                return false;
            }
            if (CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                return false;
            }
            if (!(party.PartyComponent is TaleWorlds.CampaignSystem.Party.PartyComponents.LordPartyComponent))
            {
                return false;
            }
            // A missing leader, or a leader who is the human player character, both disqualify the
            // party.
            if (party.LeaderHero == null || party.LeaderHero.IsHumanPlayerCharacter)
            {
                return false;
            }
            if (!party.IsActive || party.Party?.IsActive != true)
            {
                return false;
            }
            if (party.MapFaction == null)
            {
                return false;
            }
            if (party.MemberRoster?.TotalManCount <= 0)
            {
                return false;
            }
            if (party.CurrentSettlement != null)
            {
                return false;
            }
            if (party.TargetSettlement != null || party.ShortTermTargetSettlement != null)
            {
                return false;
            }
            if (party.TargetParty != null || party.ShortTermTargetParty != null)
            {
                return false;
            }
            if (party.MapEvent != null || party.Party?.MapEventSide != null)
            {
                return false;
            }
            if (party.Army != null || party.AttachedTo != null || (party.AttachedParties?.Count ?? 0) > 0)
            {
                return false;
            }
            if (party.BesiegerCamp != null)
            {
                return false;
            }
            if (global::Authority.PartyRegistry.IsTracked(party))
            {
                return false;
            }
            if (global::TestCommands.WorldPartyRegistry.IsLordCompanionParty(party))
            {
                return false;
            }
            if (global::TestCommands.WorldPartyRegistry.IsClanModeWarParty(party))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces any previous cached target with a snapshot of this party. AuxKey holds the
        /// leader hero id and AuxValue holds the home settlement id of a villager party. These are
        /// the two fallback keys that TryResolvePartySyncDesyncTarget tries when the party id no
        /// longer resolves. TimeoutSeconds and PollIntervalSeconds carry the party's map X and Y
        /// here, and Summary carries the domain hint.
        /// </summary>
        private void CachePartyMapTarget(TaleWorlds.CampaignSystem.Party.MobileParty party, string domainHint)
        {
            _cachedAiTarget = new HostTestBehavior.AiPartyTarget
            {
                TargetId = (party.StringId),
                AuxKey = (party.LeaderHero?.StringId ?? ""),
                AuxValue = ((party.PartyComponent as TaleWorlds.CampaignSystem.Party.PartyComponents.VillagerPartyComponent)?.Village.Settlement.StringId ?? ""),
                TroopTotal = (party.MemberRoster.TotalManCount),
                TimeoutSeconds = (party.Position.X),
                PollIntervalSeconds = (party.Position.Y),
                Summary = (domainHint)
            };
        }

        /// <summary>
        /// Looks up a party by exact ordinal id match. A blank id and a missing party each return
        /// false with their own reason. When no campaign is loaded, the lookup yields null, so the
        /// result is reported as not found.
        /// </summary>
        private static bool TryResolveArmySmokeParty(string partyId, out TaleWorlds.CampaignSystem.Party.MobileParty party, out string reason)
        {
            if (string.IsNullOrWhiteSpace(partyId))
            {
                party = null;
                reason = "empty army party id";
                return false;
            }
            party = TaleWorlds.CampaignSystem.Campaign.Current?.MobileParties?.FirstOrDefault((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && string.Equals(p.StringId, partyId, StringComparison.Ordinal));
            if (party == null)
            {
                reason = "army party '" + partyId + "' not found";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Freezes a party in place for an army rewrite test. Its current position is rewrapped and
        /// used as both its position and its move target, and it is then put on hold. Finally the
        /// AI is told to make no new decisions. A failure in that last call is logged with the role
        /// and party id, but preparation still continues and the party's visual is still marked
        /// dirty.
        /// </summary>
        private static void PrepareArmyMapRewriteParty(TaleWorlds.CampaignSystem.Party.MobileParty party, string role)
        {
            TaleWorlds.CampaignSystem.CampaignVec2 campaignVec = new TaleWorlds.CampaignSystem.CampaignVec2(party.Position.ToVec2(), true);
            party.Position = campaignVec;
            party.MoveTargetPoint = campaignVec;
            party.SetMoveModeHold();
            try
            {
                party.Ai?.SetDoNotMakeNewDecisions(true);
            }
            catch (Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.Error("PartyMapArmyConvergence prepare SetDoNotMakeNewDecisions failed role=" + role + " party=" + party.StringId + ": " + ex.Message);
            }
            party.Party.SetVisualAsDirty();
        }

        /// <summary>
        /// Builds a single-line key=value snapshot of a party's map state and rewrite diagnostics
        /// for log output. The return value of TryGetPartyMapRewriteDiagnostics is ignored, so its
        /// out values are printed whatever they hold.
        /// </summary>
        private static string DescribePartyMapRewriteReadiness(TaleWorlds.CampaignSystem.Party.MobileParty party)
        {
            if (party == null) return "party=null";
            string oldOwner;
            string newOwner;
            string fallbackOwner;
            string epoch;
            string sequence;
            string decision;
            string reason;
            PartyMapSyncRuntime.TryGetPartyMapRewriteDiagnostics(party, out oldOwner, out newOwner, out fallbackOwner, out epoch, out sequence, out decision, out reason);
            // There are 19 placeholders, numbered 0 to 18, and they must stay in step with the 19
            // array entries below. Behavior prints as default/short-term.
            string format = "party={0};component={1};army={2};attached={3};followers={4};settlement={5};targetParty={6};targetSettlement={7};mapEvent={8};side={9};behavior={10}/{11};oldOwner={12};newOwner={13};fallbackOwner={14};epoch={15};sequence={16};decision={17};reason={18}";
            object[] obj = new object[19]
            {
                party.StringId,
                party.PartyComponent?.GetType().Name ?? "",
                party.Army?.LeaderParty?.StringId ?? "",
                party.AttachedTo?.StringId ?? "",
                party.AttachedParties?.Count ?? 0,
                party.CurrentSettlement?.StringId ?? "",
                party.TargetParty?.StringId ?? party.ShortTermTargetParty?.StringId ?? "",
                party.TargetSettlement?.StringId ?? party.ShortTermTargetSettlement?.StringId ?? "",
                party.MapEvent?.EventType.ToString() ?? "",
                party.Party?.MapEventSide != null ? "1" : "0",
                party.DefaultBehavior,
                party.ShortTermBehavior,
                oldOwner,
                newOwner,
                fallbackOwner,
                epoch,
                sequence,
                decision,
                reason
            };
            return string.Format(format, obj);
        }

        /// <summary>
        /// Matches parties whose id starts with "looters_", using an ordinal, case-sensitive
        /// comparison. A null party or empty id gives false.
        /// </summary>
        private static bool IsLooterPartyId(TaleWorlds.CampaignSystem.Party.MobileParty party)
        {
            return party != null && !string.IsNullOrEmpty(party.StringId) && party.StringId.StartsWith("looters_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Resolves the target in three steps and stops at the first match: exact party id, then
        /// leader hero id (AuxKey), then the villager home settlement id (AuxValue). The blank-key
        /// checks keep an empty key from matching parties whose leader id is empty. Returns false
        /// when no campaign is loaded.
        /// </summary>
        private static bool TryResolvePartySyncDesyncTarget(HostTestBehavior.AiPartyTarget target, out TaleWorlds.CampaignSystem.Party.MobileParty party)
        {
            party = null;
            TaleWorlds.Library.MBReadOnlyList<TaleWorlds.CampaignSystem.Party.MobileParty> mobileParties = TaleWorlds.CampaignSystem.Campaign.Current?.MobileParties;
            if (mobileParties == null) return false;
            party = mobileParties.FirstOrDefault((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && p.StringId == target.TargetId);
            if (party == null && !string.IsNullOrWhiteSpace(target.AuxKey))
            {
                party = mobileParties.FirstOrDefault((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && p.LeaderHero?.StringId == target.AuxKey);
            }
            if (party == null)
            {
                if (!string.IsNullOrWhiteSpace(target.AuxValue))
                {
                    party = mobileParties.FirstOrDefault((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && (p.PartyComponent as TaleWorlds.CampaignSystem.Party.PartyComponents.VillagerPartyComponent)?.Village.Settlement.StringId == target.AuxValue);
                }
            }
            // Even when a party is found, it only counts when it is not the main party, not a
            // ghost, active at both the mobile and the party level, and outside any map event. On
            // false, the out parameter may still hold the rejected party.
            return party != null && party != TaleWorlds.CampaignSystem.Party.MobileParty.MainParty && !CoopSession.GhostPartyIds.Contains(party.StringId) && party.IsActive && party.Party?.IsActive == true && party.MapEvent == null;
        }

        /// <summary>
        /// Joins the fallback keys for reporting. Example: AuxKey "hero_a", AuxValue "" and Summary
        /// "lord" give "hero_a|;domain=lord". A blank Summary drops the domain suffix.
        /// </summary>
        private static string BuildAiAux(HostTestBehavior.AiPartyTarget target)
        {
            return target.AuxKey + "|" + target.AuxValue + (string.IsNullOrWhiteSpace(target.Summary) ? "" : ";domain=" + target.Summary);
        }

        /// <summary>
        /// Returns a settlement plus an attacking lord party for siege smoke tests. The cached pair
        /// is reused only while it still resolves, no siege is running there, its party is not
        /// besieging, and it matches any preferred settlement id. Otherwise a new pair is chosen,
        /// cached, and its settlement marked as used. Returns null when no pairing exists.
        /// </summary>
        private HostTestBehavior.SiegeSmokeTarget GetSiegeStateSmokeTarget(string preferredSettlementId = "")
        {
            if (_cachedSiegeSmokeTarget != null && TryResolveSiegeStateSmokeTarget(_cachedSiegeSmokeTarget, out TaleWorlds.CampaignSystem.Settlements.Settlement cachedSettlement, out TaleWorlds.CampaignSystem.Party.MobileParty cachedParty))
            {
                if (cachedSettlement.SiegeEvent == null)
                {
                    if (cachedParty.BesiegerCamp == null)
                    {
                        if (string.IsNullOrWhiteSpace(preferredSettlementId) || string.Equals(_cachedSiegeSmokeTarget.SettlementId, preferredSettlementId, StringComparison.Ordinal))
                        {
                            return _cachedSiegeSmokeTarget;
                        }
                    }
                }
            }
            // list5 holds all towns and castles ordered by id, so the selection order is
            // deterministic. list6 keeps only those with a map faction that have not been used
            // yet.
            List<TaleWorlds.CampaignSystem.Settlements.Settlement> list5 = Settlement.All.Where((Settlement s) => s != null && (s.IsTown || s.IsCastle)).OrderBy((Settlement s) => s?.StringId ?? "").ToList();
            var list6 = list5.Where((Settlement s) => s.MapFaction != null && !_usedSiegeSmokeSettlementIds.Contains(s.StringId)).ToList();
            // Once every settlement has been used, the used set is cleared and the full list is
            // used again, so repeated calls cycle rather than run dry.
            if (list6.Count == 0 && list5.Count > 0)
            {
                _usedSiegeSmokeSettlementIds.Clear();
                list6 = list5;
            }
            if (list6.Count == 0) return null;
            // Attackers must be led by an active hero, have men, and be free. Free means not coop
            // or ghost, not in a map event, not in or heading to a settlement, and not besieging.
            List<TaleWorlds.CampaignSystem.Party.MobileParty> list3 = TaleWorlds.CampaignSystem.Campaign.Current?.MobileParties?.Where((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && (p.LeaderHero != null && p.LeaderHero.IsActive) && p.IsActive && p.Party?.IsActive == true && p.MemberRoster.TotalManCount > 0 && p.MapFaction != null && !(p.PartyComponent is CoopPartyComponent) && !CoopSession.GhostPartyIds.Contains(p.StringId) && p.MapEvent == null && p.CurrentSettlement == null && p.TargetSettlement == null && p.ShortTermTargetSettlement == null && p.BesiegerCamp == null).ToList();
            if (list3 == null || list3.Count == 0) return null;
            Settlement settlement = null;
            TaleWorlds.CampaignSystem.Party.MobileParty party = null;
            // A preferred settlement is honoured only if it is still in list6. It is paired with
            // the nearest attacker of a different map faction, measured by squared distance. If no
            // such attacker exists, both picks stay null and the loop below chooses instead.
            if (!string.IsNullOrWhiteSpace(preferredSettlementId))
            {
                TaleWorlds.CampaignSystem.Settlements.Settlement preferredSettlement = list6.FirstOrDefault((TaleWorlds.CampaignSystem.Settlements.Settlement s) => string.Equals(s.StringId, preferredSettlementId, StringComparison.Ordinal));
                if (preferredSettlement != null)
                {
                    party = list3.Where((TaleWorlds.CampaignSystem.Party.MobileParty p) => p.MapFaction != preferredSettlement.MapFaction).OrderBy((TaleWorlds.CampaignSystem.Party.MobileParty p) => p.Position.ToVec2().DistanceSquared(preferredSettlement.GetPosition2D)).FirstOrDefault();
                    if (party != null)
                    {
                        settlement = preferredSettlement;
                    }
                }
            }
            // When the preferred pair is already set, this breaks at once. Otherwise it takes the
            // first settlement, in id order, that has any attacker from another faction, together
            // with that faction's nearest party.
            foreach (TaleWorlds.CampaignSystem.Settlements.Settlement item in list6)
            {
                if (settlement != null && party != null)
                {
                    break;
                }
                party = list3.Where((TaleWorlds.CampaignSystem.Party.MobileParty p) => p.MapFaction != item.MapFaction).OrderBy((TaleWorlds.CampaignSystem.Party.MobileParty p) => p.Position.ToVec2().DistanceSquared(item.GetPosition2D)).FirstOrDefault();
                if (party != null)
                {
                    settlement = item;
                }
            }
            if (settlement == null || party == null)
            {
                return null;
            }
            // The attacker is recorded by party id and leader hero id so that it can be found
            // again by either. Label holds the owner clan id.
            _cachedSiegeSmokeTarget = new HostTestBehavior.SiegeSmokeTarget
            {
                SettlementId = (settlement.StringId),
                SiegeTag = (party.StringId),
                AttackerName = ((party.LeaderHero?.StringId) ?? ""),
                Label = ((settlement.OwnerClan?.StringId) ?? "")
            };
            _usedSiegeSmokeSettlementIds.Add(settlement.StringId);
            return _cachedSiegeSmokeTarget;
        }

        /// <summary>
        /// Re-finds a cached siege target by settlement id and then attacker: first by party id,
        /// then by leader hero id. The attacker must not be a ghost, must be active, must be
        /// outside every settlement, and must not be in a map event.
        /// </summary>
        private static bool TryResolveSiegeStateSmokeTarget(HostTestBehavior.SiegeSmokeTarget target, out TaleWorlds.CampaignSystem.Settlements.Settlement settlement, out TaleWorlds.CampaignSystem.Party.MobileParty party)
        {
            settlement = TaleWorlds.CampaignSystem.Settlements.Settlement.Find(target.SettlementId);
            party = null;
            TaleWorlds.Library.MBReadOnlyList<TaleWorlds.CampaignSystem.Party.MobileParty> mobileParties = TaleWorlds.CampaignSystem.Campaign.Current?.MobileParties;
            if (settlement == null || mobileParties == null)
            {
                return false;
            }
            party = mobileParties.FirstOrDefault((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && string.Equals(p.StringId, target.SiegeTag, StringComparison.Ordinal));
            if (party == null)
            {
                if (!string.IsNullOrEmpty(target.AttackerName))
                {
                    party = mobileParties.FirstOrDefault((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && p.LeaderHero?.StringId == target.AttackerName);
                }
            }
            return party != null && (!CoopSession.GhostPartyIds.Contains(party.StringId) && party.IsActive && party.CurrentSettlement == null && party.MapEvent == null);
        }

        /// <summary>
        /// Same resolution as TryResolveSiegeStateSmokeTarget, except that an attacker already in a
        /// map event, such as the siege battle itself, is still accepted.
        /// </summary>
        private static bool TryResolveSiegeStateSmokeTargetAllowMapEvent(HostTestBehavior.SiegeSmokeTarget target, out TaleWorlds.CampaignSystem.Settlements.Settlement settlement, out TaleWorlds.CampaignSystem.Party.MobileParty party)
        {
            settlement = TaleWorlds.CampaignSystem.Settlements.Settlement.Find(target.SettlementId);
            party = null;
            TaleWorlds.Library.MBReadOnlyList<TaleWorlds.CampaignSystem.Party.MobileParty> mobileParties = TaleWorlds.CampaignSystem.Campaign.Current?.MobileParties;
            if (settlement == null || mobileParties == null)
            {
                return false;
            }
            party = mobileParties.FirstOrDefault((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && string.Equals(p.StringId, target.SiegeTag, StringComparison.Ordinal));
            if (party == null)
            {
                if (!string.IsNullOrEmpty(target.AttackerName))
                {
                    party = mobileParties.FirstOrDefault((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && p.LeaderHero?.StringId == target.AttackerName);
                }
            }
            return party != null && (!CoopSession.GhostPartyIds.Contains(party.StringId) && party.IsActive && party.CurrentSettlement == null);
        }

        /// <summary>
        /// Returns the bandit party with at least one man that is closest to the main party in
        /// straight-line distance. Returns null when there is no campaign, no main party or no such
        /// bandit.
        /// </summary>
        private static TaleWorlds.CampaignSystem.Party.MobileParty FindSimBattleBandit()
        {
            if (TaleWorlds.CampaignSystem.Campaign.Current == null)
            {
                return null;
            }
            TaleWorlds.CampaignSystem.Party.MobileParty mainParty = TaleWorlds.CampaignSystem.Party.MobileParty.MainParty;
            if (mainParty == null)
            {
                return null;
            }
            Vec2 mainPosition = mainParty.Position.ToVec2();
            return TaleWorlds.CampaignSystem.Campaign.Current.MobileParties.Where((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && p.IsBandit && p.MemberRoster.TotalManCount >= 1).OrderBy((TaleWorlds.CampaignSystem.Party.MobileParty p) => p.Position.ToVec2().Distance(mainPosition)).FirstOrDefault();
        }

        /// <summary>
        /// Picks the hideout with the most defender parties, with ties broken by settlement id in
        /// ordinal order. If it has no defenders, a bandit party is spawned for it. The hideout is
        /// then marked spotted and visible and its attack time reset, and its settlement id is
        /// returned.
        /// </summary>
        private static bool TryPrepareHideoutClientClearFixture(out string settlementId, out string reason)
        {
            settlementId = "";
            reason = "";
            if (TaleWorlds.CampaignSystem.Campaign.Current == null)
            {
                reason = "campaign not loaded";
                return false;
            }
            TaleWorlds.CampaignSystem.Settlements.Hideout hideout = TaleWorlds.CampaignSystem.Settlements.Hideout.All.Where((TaleWorlds.CampaignSystem.Settlements.Hideout h) => h?.Settlement != null).OrderByDescending((TaleWorlds.CampaignSystem.Settlements.Hideout h) => CountHideoutDefenders(h.Settlement)).ThenBy((TaleWorlds.CampaignSystem.Settlements.Hideout h) => h?.Settlement?.StringId ?? "", StringComparer.Ordinal).FirstOrDefault();
            if (hideout?.Settlement == null)
            {
                reason = "no hideout found in campaign";
                return false;
            }
            TaleWorlds.CampaignSystem.Settlements.Settlement settlement = ((TaleWorlds.CampaignSystem.Settlements.SettlementComponent)hideout).Settlement;
            // Sorting puts the most-defended hideout first, so a zero count here means no hideout
            // has defenders. If spawning fails, its reason is returned unchanged.
            if (CountHideoutDefenders(settlement) == 0 && !TryCreateBanditForHideout(hideout, out reason)) return false;
            // Recounts after spawning, because the new party only counts once it is active, holds
            // men and sits inside the settlement.
            if (CountHideoutDefenders(settlement) == 0)
            {
                reason = "hideout '" + settlement.StringId + "' has no defender parties after fixture setup";
                return false;
            }
            hideout.IsSpotted = true;
            hideout.SetNextPossibleAttackTime(TaleWorlds.CampaignSystem.CampaignTime.Hours(-1f));
            settlement.IsVisible = true;
            settlement.Party?.SetVisualAsDirty();
            settlementId = settlement.StringId;
            return true;
        }

        /// <summary>
        /// Creates one bandit party at the hideout's gate and enters it into the settlement. The
        /// party id is "bt_e2e_hideout_clear_" plus the settlement id. The clan is chosen from
        /// bandit factions that have a default template.
        /// </summary>
        private static bool TryCreateBanditForHideout(TaleWorlds.CampaignSystem.Settlements.Hideout hideout, out string reason)
        {
            reason = "";
            TaleWorlds.CampaignSystem.Settlements.Settlement settlement = ((TaleWorlds.CampaignSystem.Settlements.SettlementComponent)hideout).Settlement;
            if (settlement == null)
            {
                reason = "hideout settlement missing";
                return false;
            }
            // OrderByDescending on a bool puts true first, so clans that share the settlement's
            // map faction come first, and the rest follow by clan id in ordinal order.
            TaleWorlds.CampaignSystem.Clan banditClan = TaleWorlds.CampaignSystem.Clan.BanditFactions.Where((TaleWorlds.CampaignSystem.Clan c) => c?.DefaultPartyTemplate != null).OrderByDescending((TaleWorlds.CampaignSystem.Clan c) => c != null && settlement.MapFaction != null && settlement.MapFaction == c.MapFaction).ThenBy((TaleWorlds.CampaignSystem.Clan c) => c?.StringId ?? "", StringComparer.Ordinal).FirstOrDefault();
            if (banditClan == null) { reason = "no bandit clan with default party template found"; return false; }
            try
            {
                TaleWorlds.CampaignSystem.Party.MobileParty mobileParty = TaleWorlds.CampaignSystem.Party.PartyComponents.BanditPartyComponent.CreateBanditParty("bt_e2e_hideout_clear_" + settlement.StringId, banditClan, hideout, false, banditClan.DefaultPartyTemplate, settlement.GatePosition);
                if (mobileParty == null) { reason = "native bandit party creation returned null"; return false; }
                // The party is given a move order to the settlement before EnterSettlementAction
                // places it inside.
                mobileParty.SetMoveGoToSettlement(settlement, mobileParty.NavigationCapability, false);
                TaleWorlds.CampaignSystem.Actions.EnterSettlementAction.ApplyForParty(mobileParty, settlement);
                return true;
            }
            catch (Exception ex) { reason = "hideout bandit fixture creation failed: " + ex.GetBaseException().Message; return false; }
        }

        /// <summary>
        /// Counts active parties in the settlement that have men and either default to
        /// DefendSettlement behavior or carry a BanditPartyComponent. Hideout selection and the
        /// post-spawn check both depend on this count.
        /// </summary>
        private static int CountHideoutDefenders(TaleWorlds.CampaignSystem.Settlements.Settlement settlement)
        {
            return settlement.Parties.Count((TaleWorlds.CampaignSystem.Party.MobileParty p) => p != null && p.IsActive && p.Party?.IsActive == true && p.MemberRoster.TotalManCount > 0 && (p.DefaultBehavior == AiBehavior.DefendSettlement || p.PartyComponent is TaleWorlds.CampaignSystem.Party.PartyComponents.BanditPartyComponent));
        }
    }
}
