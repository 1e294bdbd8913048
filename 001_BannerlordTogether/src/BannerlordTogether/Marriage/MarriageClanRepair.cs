/*
 * Marries two heroes by setting the spouse link, relation, romance level and clan directly,
 * without MarriageAction, and records the outcome in a result packet. The two entry points differ
 * in how ids become heroes (the host's ghost hero for the remote player, or the local main hero)
 * and in the reason written on success. Both go through TryMarry, which moves each hero into the
 * proposer's current clan through TryApplyClan and, when the context passed preflight, may first
 * break up a lord's party, army and hostilities. EnrichCompletionState rewrites the packet's
 * completion and snapshot fields at the start and end of each attempt. RepairClientLocalMarriages
 * is a separate client pass that relinks fugitive heroes of one clan to the main hero and the
 * player clan, logging each change.
 */
using System;
using System.Linq;
using Authority;
using BannerlordTogether.Packets;
using Diagnostics;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;

namespace BannerlordTogether.Marriage;

internal static class MarriageClanRepair
{
    /// <summary>
    /// Romance level of a married pair as a byte, compared with the byte written into packets.
    /// </summary>
    private const byte MarriedRomanceLevel = (byte)Romance.RomanceLevelEnum.Marriage;

    /// <summary>
    /// Prefix of the known-desync text written when a marriage applied but the heroes did not both
    /// end up in the clan recorded on the packet.
    /// </summary>
    internal const string ClanAfterNotAppliedReason = "clan-after-not-applied";

    /// <summary>
    /// A decision qualifies only when it is ready, is a Marry action, did not request the native
    /// apply, and its context string passes IsPreflightPassed.
    /// </summary>
    internal static bool IsEligibleForClanRepair(MarriageActionDecision decision)
        => decision.IsReady()
            && decision.ActionKind() == MarriageAction2.Marry
            && !decision.NativeApplyRequested()
            && IsPreflightPassed(decision.Context());

    /// <summary>
    /// The proposer is looked up with the layer, so on the host the remote player's id can resolve
    /// to the ghost hero; the spouse is looked up by id only.
    /// </summary>
    internal static MarriageActionResultPacket ApplyResultResolvingHeroes(
        MarriageActionResultPacket packet,
        LayerKind layer,
        out string reason)
    {
        Hero? proposer = FindHero(packet.ProposerHeroId, layer);
        Hero? spouse = FindHeroById(packet.ProposedSpouseHeroId);
        return TryMarry(packet, proposer, spouse, IsPreflightPassed(packet.Context), "applied", out reason);
    }

    /// <summary>
    /// Both ids prefer the local main hero before the general lookup, and success is reported as
    /// "mirrored" rather than "applied".
    /// </summary>
    internal static MarriageActionResultPacket ApplyResultMirrored(
        MarriageActionResultPacket packet,
        out string reason)
    {
        Hero? proposer = FindHeroPreferMain(packet.ProposerHeroId);
        Hero? spouse = FindHeroPreferMain(packet.ProposedSpouseHeroId);
        return TryMarry(packet, proposer, spouse, IsPreflightPassed(packet.Context), "mirrored", out reason);
    }

    private static MarriageActionResultPacket TryMarry(
        MarriageActionResultPacket packet,
        Hero? proposer,
        Hero? spouse,
        bool treatAlreadyLockedReactionAsSynced,
        string appliedReason,
        out string reason)
    {
        // Resets the completion and snapshot fields before any check, so every early return
        // carries a not-applied state holding whatever hero ids resolved.
        packet = EnrichCompletionState(packet, false, false, proposer, spouse, "", EmptyCleanup(), null);
        if (proposer is null || spouse is null)
        {
            reason = "missing-hero";
            return packet;
        }

        if (ReferenceEquals(proposer, spouse))
        {
            reason = "same-hero";
            return packet;
        }

        // The target clan is the proposer's current clan, so normally only the spouse is expected
        // to move. For a proposer with no clan, both will-change flags are false and
        // ApplyAndVerifyClanAfter reports "clan-after-missing".
        Clan? clanAfterMarriage = ResolveClanAfterMarriage(proposer);
        packet.ClanAfterMarriageId = clanAfterMarriage?.StringId ?? "";
        packet.ProposerClanWillChange = clanAfterMarriage is not null && !ReferenceEquals(proposer.Clan, clanAfterMarriage);
        packet.ProposedSpouseClanWillChange = clanAfterMarriage is not null && !ReferenceEquals(spouse.Clan, clanAfterMarriage);
        // A pair in which either hero has a different spouse is refused, while a pair already
        // married to each other passes and is processed again.
        if ((proposer.Spouse is not null && !ReferenceEquals(proposer.Spouse, spouse))
            || (spouse.Spouse is not null && !ReferenceEquals(spouse.Spouse, proposer)))
        {
            reason = "already-married-to-other";
            return packet;
        }

        string clanAfterReason = "";
        Bl002ClanAfterCleanupBlockers cleanup = EmptyCleanup();
        int proposerRelationBefore = proposer.GetRelation(spouse);
        try
        {
            // Steps run in this order: spouse link, relation gain, romance level set to Marriage,
            // then clan moves. An exception at any step leaves the earlier steps in place and
            // returns "apply-error:" with the exception type.
            proposer.Spouse = spouse;
            // The relation step's own reason is discarded; a zero increase or an exception inside
            // it only skips the relation change.
            ApplyMarriageRelation(proposer, spouse, out _);
            ChangeRomanticStateAction.Apply(proposer, spouse, (Romance.RomanceLevelEnum)MarriedRomanceLevel);
            // Its boolean result does not decide the outcome. Its reason and cleanup blockers are
            // kept for the packet, where a clan that did not change shows up as a known desync.
            ApplyAndVerifyClanAfter(
                proposer,
                spouse,
                clanAfterMarriage,
                treatAlreadyLockedReactionAsSynced,
                out clanAfterReason,
                out cleanup);
        }
        catch (Exception ex)
        {
            reason = $"apply-error:{ex.GetType().Name}";
            return EnrichCompletionState(packet, false, false, proposer, spouse, clanAfterReason, cleanup, proposerRelationBefore);
        }

        // Success requires mutual spouse links and the Marriage romance level; the clan result
        // plays no part in it.
        bool applied = ReferenceEquals(proposer.Spouse, spouse)
            && ReferenceEquals(spouse.Spouse, proposer)
            && Romance.GetRomanticLevel(proposer, spouse) == (Romance.RomanceLevelEnum)MarriedRomanceLevel;
        reason = applied ? appliedReason : "state-mismatch";
        return EnrichCompletionState(packet, applied, applied, proposer, spouse, clanAfterReason, cleanup, proposerRelationBefore);
    }

    /// <summary>
    /// Fills the completion and native snapshot fields from live hero state. A null relationBefore
    /// means no relation snapshot: with both heroes found and relation now 40, After is 40 but
    /// Delta stays 0, while a before value of 10 would give a Delta of 30.
    /// </summary>
    private static MarriageActionResultPacket EnrichCompletionState(
        MarriageActionResultPacket packet,
        bool applied,
        bool matchesResult,
        Hero? proposer,
        Hero? spouse,
        string clanAfterReason,
        Bl002ClanAfterCleanupBlockers cleanup,
        int? relationBefore)
    {
        packet.MarriageCompletionApplied = applied;
        packet.MarriageCompletionMatchesResult = matchesResult;
        packet.MarriageCompletionProposerHeroId = proposer?.StringId ?? "";
        packet.MarriageCompletionProposedSpouseHeroId = spouse?.StringId ?? "";
        // Desync text is written only for an applied marriage whose heroes are not both in the
        // packet's clan; the clan step's reason is appended after a colon when it is not blank.
        packet.MarriageCompletionKnownDesyncs = applied && !ClanAfterMarriageMatches(packet, proposer, spouse)
            ? DescribeClanAfterNotApplied(clanAfterReason)
            : "";
        packet.MarriageCompletionClanAfterCleanupSteps = (int)cleanup.Step;
        packet.MarriageCompletionClanAfterCleanupBlockerCount = cleanup.Blockers.Count;
        packet.MarriageCompletionClanAfterCleanupBlockers = cleanup.Blockers.ToArray();

        bool captured = proposer is not null && spouse is not null;
        packet.NativeStateSnapshotCaptured = captured;
        packet.NativeStateMatchesResult = matchesResult;
        packet.ProposerSpouseHeroIdAfter = proposer?.Spouse?.StringId ?? "";
        packet.ProposedSpouseSpouseHeroIdAfter = spouse?.Spouse?.StringId ?? "";
        packet.ProposerClanIdAfter = proposer?.Clan?.StringId ?? "";
        packet.ProposedSpouseClanIdAfter = spouse?.Clan?.StringId ?? "";
        packet.NativeRomanceSnapshotCaptured = captured;
        packet.NativeRomanceLevelAfter = captured
            ? (byte)Romance.GetRomanticLevel(proposer!, spouse!)
            : (byte)0;
        packet.NativeRomanceMarriageLevelMatches = packet.NativeRomanceLevelAfter == MarriedRomanceLevel;
        packet.NativeRelationSnapshotCaptured = captured && relationBefore.HasValue;
        packet.NativeRelationBefore = relationBefore.GetValueOrDefault();
        packet.NativeRelationAfter = captured ? proposer!.GetRelation(spouse!) : 0;
        packet.NativeRelationDelta = packet.NativeRelationSnapshotCaptured
            ? packet.NativeRelationAfter - packet.NativeRelationBefore
            : 0;
        return packet;
    }

    /// <summary>
    /// Cleanup result meaning nothing to do: step None and no blockers. It is used as the starting
    /// value and for heroes already in the clan.
    /// </summary>
    private static Bl002ClanAfterCleanupBlockers EmptyCleanup()
        => new Bl002ClanAfterCleanupBlockers(ClanCleanupStep.None, Array.Empty<string>());

    private static Clan? ResolveClanAfterMarriage(Hero proposer)
        => proposer.Clan;

    private static string DescribeClanAfterNotApplied(string? clanAfterReason)
    {
        if (!string.IsNullOrWhiteSpace(clanAfterReason))
        {
            return $"{ClanAfterNotAppliedReason}:{clanAfterReason}";
        }

        return ClanAfterNotAppliedReason;
    }

    /// <summary>
    /// The proposer is moved first and the spouse only if that succeeded; the out values describe
    /// whichever call ran last.
    /// </summary>
    private static bool ApplyAndVerifyClanAfter(
        Hero proposer,
        Hero spouse,
        Clan? clanAfterMarriage,
        bool treatAlreadyLockedReactionAsSynced,
        out string reason,
        out Bl002ClanAfterCleanupBlockers cleanup)
    {
        reason = "";
        cleanup = EmptyCleanup();
        if (clanAfterMarriage is null)
        {
            reason = "clan-after-missing";
            return false;
        }

        if (!TryApplyClan(proposer, clanAfterMarriage, treatAlreadyLockedReactionAsSynced, out reason, out cleanup))
        {
            return false;
        }

        return TryApplyClan(spouse, clanAfterMarriage, treatAlreadyLockedReactionAsSynced, out reason, out cleanup);
    }

    private static bool TryApplyClan(
        Hero hero,
        Clan clanAfterMarriage,
        bool treatAlreadyLockedReactionAsSynced,
        out string reason,
        out Bl002ClanAfterCleanupBlockers cleanup)
    {
        reason = "";
        cleanup = EmptyCleanup();
        // A hero already in the target clan counts as success with reason "already", and no
        // cleanup runs.
        if (ReferenceEquals(hero.Clan, clanAfterMarriage))
        {
            reason = "already";
            return true;
        }

        // The preflight context records whether the hero is a human player, governs a settlement,
        // belongs to a party or is held prisoner; the policy's Ready flag decides whether the clan
        // can be set directly.
        cleanup = Bl002ClanAfterMarriagePolicy.ResolvePreflight(
            new Bl002ClanAfterCleanupContext(
                true,
                hero.IsHumanPlayerCharacter,
                hero.GovernorOf is not null,
                hero.PartyBelongedTo is not null,
                hero.PartyBelongedToAsPrisoner is not null));
        if (!cleanup.Ready)
        {
            // When the block is at the party cleanup step and the context passed preflight, the
            // party is dismantled here and success is reported with an empty blocker list. Any
            // other block returns the policy's reason.
            if (treatAlreadyLockedReactionAsSynced
                && cleanup.Step == ClanCleanupStep.PartyCleanup
                && TryRepairPartyCleanup(hero, clanAfterMarriage, out reason))
            {
                cleanup = new Bl002ClanAfterCleanupBlockers(ClanCleanupStep.PartyCleanup, Array.Empty<string>());
                return true;
            }

            reason = cleanup.Reason;
            return false;
        }

        hero.Clan = clanAfterMarriage;
        // The home settlement is refreshed after the clan change so that it follows the new clan.
        hero.UpdateHomeSettlement();
        reason = ReferenceEquals(hero.Clan, clanAfterMarriage) ? "applied" : "clan-mismatch";
        return ReferenceEquals(hero.Clan, clanAfterMarriage);
    }

    /// <summary>
    /// Only the dialog's final barter accept context passes, plus a probe context accepted only in
    /// test mode; the comparison is ordinal, so case must match exactly.
    /// </summary>
    private static bool IsPreflightPassed(string? context)
        => string.Equals(
            context,
            "dialog-final-barter-accept",
            StringComparison.Ordinal)
            || (CoopSession.IsTestMode
                && string.Equals(
                    context,
                    "e2e-party-cleanup-probe",
                    StringComparison.Ordinal));

    /// <summary>
    /// Runs only on a client. It returns 0 without changes when the campaign, main hero or player
    /// clan is missing; otherwise it returns how many heroes were relinked.
    /// </summary>
    internal static int RepairClientLocalMarriages(string? source)
    {
        if (!CoopSession.IsClient || Campaign.Current is null || Hero.MainHero is null || Clan.PlayerClan is null)
        {
            return 0;
        }

        // Candidates are living, married fugitives in the clan whose id equals this faction key,
        // with no party, no governorship and no captor party.
        string clanId = RemoteClanSync.GetFactionKey(LayerKind.Value2);
        int repaired = 0;
        foreach (Hero spouse in Hero.AllAliveHeroes.Where(hero =>
            hero is not null
            && hero.Spouse is not null
            && hero.Clan is not null
            && string.Equals(hero.Clan.StringId, clanId, StringComparison.Ordinal)
            && hero.PartyBelongedTo is null
            && hero.GovernorOf is null
            && hero.PartyBelongedToAsPrisoner is null
            && hero.IsFugitive))
        {
            // Once the main hero has a spouse, only that spouse is processed and every other
            // candidate is skipped.
            if (Hero.MainHero.Spouse is not null && !ReferenceEquals(Hero.MainHero.Spouse, spouse))
            {
                continue;
            }

            string beforeSpouseId = spouse.Spouse?.StringId ?? "";
            string beforeClanId = spouse.Clan?.StringId ?? "";
            // A candidate married to another hero whose link points back is detached from that
            // hero first, so the old partner does not keep a spouse link to a hero who is now
            // married to the main hero.
            if (spouse.Spouse is not null
                && !ReferenceEquals(spouse.Spouse, Hero.MainHero)
                && ReferenceEquals(spouse.Spouse.Spouse, spouse))
            {
                spouse.Spouse.Spouse = null;
            }

            // Both directions of the link are set explicitly, followed by the clan move and a home
            // settlement refresh.
            Hero.MainHero.Spouse = spouse;
            spouse.Spouse = Hero.MainHero;
            spouse.Clan = Clan.PlayerClan;
            spouse.UpdateHomeSettlement();
            repaired++;
            DiagnosticLog2.LogToFile(
                "[MARRIAGE] ClientLocalMarriageClanAfterRepair " +
                $"source={source} spouse={spouse.StringId} oldSpouse={beforeSpouseId} newSpouse={spouse.Spouse?.StringId} " +
                $"oldClan={beforeClanId} newClan={spouse.Clan?.StringId} " +
                $"hasParty={spouse.PartyBelongedTo is not null} isFugitive={spouse.IsFugitive}");
        }

        // The main hero's home settlement is refreshed once after all repairs rather than once per
        // hero.
        if (repaired > 0)
        {
            Hero.MainHero.UpdateHomeSettlement();
            DiagnosticLog2.LogToFile($"[MARRIAGE] ClientLocalMarriageClanAfterRepairSummary source={source ?? ""} repaired={repaired}");
        }
        return repaired;
    }

    /// <summary>
    /// Only a lord party led by this hero qualifies. A missing source clan or party returns a
    /// specific reason and changes nothing.
    /// </summary>
    private static bool TryRepairPartyCleanup(
        Hero hero,
        Clan targetClan,
        out string reason)
    {
        reason = "";
        Clan? sourceClan = hero.Clan;
        MobileParty? party = hero.PartyBelongedTo;
        if (sourceClan is null)
        {
            reason = "party-cleanup-missing-source-clan";
            return false;
        }
        if (party is null)
        {
            reason = "party-cleanup-missing-party";
            return false;
        }
        if (!ReferenceEquals(party.LeaderHero, hero) || !party.IsLordParty)
        {
            reason = "party-cleanup-not-party-leading-lord";
            return false;
        }

        try
        {
            Army? army = party.Army;
            // The army leader id is read before the army can be disbanded so that the log can
            // still name it.
            string armyLeaderPartyId = army?.LeaderParty?.StringId ?? "";
            // Army and hostilities are touched only when the source and target clans belong to
            // different kingdoms: a leading party disbands the army, and a following party just
            // leaves it.
            if (!ReferenceEquals(sourceClan.Kingdom, targetClan.Kingdom))
            {
                if (army is not null)
                {
                    if (ReferenceEquals(army.LeaderParty, party))
                    {
                        DisbandArmyAction.ApplyByUnknownReason(army);
                    }
                    else
                    {
                        party.Army = null;
                    }
                }

                // Hostile actions end against the target's kingdom, or against the target clan
                // itself when it has no kingdom.
                FactionHelper.FinishAllRelatedHostileActionsOfNobleToFaction(
                    hero,
                    (IFaction?)targetClan.Kingdom ?? targetClan);
            }

            MobileParty? heroParty = hero.PartyBelongedTo;
            bool wasLeader = ReferenceEquals(heroParty?.LeaderHero, hero);
            // The hero leaves the roster and becomes a fugitive before the party disbands, so the
            // lord is not inside the party being broken up.
            heroParty?.MemberRoster.RemoveTroop(hero.CharacterObject);
            MakeHeroFugitiveAction.Apply(hero, false);
            if (wasLeader && heroParty?.IsLordParty == true)
            {
                DisbandPartyAction.StartDisband(heroParty!);
            }

            // The clan is set after the hero is detached; every hero left in the source clan and
            // every hero in the target clan then refreshes its home settlement.
            hero.Clan = targetClan;
            foreach (Hero remainingSourceHero in sourceClan.Heroes)
            {
                remainingSourceHero.UpdateHomeSettlement();
            }

            foreach (Hero remainingTargetHero in targetClan.Heroes)
            {
                remainingTargetHero.UpdateHomeSettlement();
            }

            reason = ReferenceEquals(hero.Clan, targetClan)
                ? "party-cleanup-applied"
                : "party-cleanup-clan-mismatch";
            DiagnosticLog2.LogToFile(
                "[MARRIAGE] PartyCleanupRepair " +
                $"hero={hero.StringId} party={heroParty?.StringId} sourceClan={sourceClan.StringId} targetClan={targetClan.StringId} " +
                $"wasLeader={wasLeader} hadArmy={army is not null} armyLeader={armyLeaderPartyId} " +
                $"result={reason} hasParty={hero.PartyBelongedTo is not null} isFugitive={hero.IsFugitive}");
            return ReferenceEquals(hero.Clan, targetClan);
        }
        catch (Exception ex)
        {
            reason = $"party-cleanup-error:{ex.GetType().Name}";
            DiagnosticLog2.LogToFile(
                "[MARRIAGE] PartyCleanupRepair " +
                $"hero={hero.StringId} targetClan={targetClan.StringId} result={reason}");
            return false;
        }
    }

    /// <summary>
    /// Both heroes must be in the packet's clan: with the proposer in "clan_a", the spouse in
    /// "clan_b" and id "clan_a", the result is false. An empty id or a missing hero also gives
    /// false.
    /// </summary>
    private static bool ClanAfterMarriageMatches(
        MarriageActionResultPacket packet,
        Hero? proposer,
        Hero? spouse)
    {
        if (string.IsNullOrWhiteSpace(packet.ClanAfterMarriageId))
        {
            return false;
        }

        if (string.Equals(
                proposer?.Clan?.StringId ?? "",
                packet.ClanAfterMarriageId,
                StringComparison.Ordinal))
        {
            return string.Equals(
                spouse?.Clan?.StringId ?? "",
                packet.ClanAfterMarriageId,
                StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    /// Applies the marriage model's relation increase between the pair. A zero increase skips the
    /// change with "relation-zero", and an exception is caught into "relation-error:" plus the type
    /// name.
    /// </summary>
    private static bool ApplyMarriageRelation(
        Hero proposer,
        Hero spouse,
        out string reason)
    {
        reason = "";
        try
        {
            int relationIncrease = Campaign.Current.Models.MarriageModel.GetEffectiveRelationIncrease(proposer, spouse);
            if (relationIncrease == 0)
            {
                reason = "relation-zero";
                return false;
            }

            ChangeRelationAction.ApplyRelationChangeBetweenHeroes(proposer, spouse, relationIncrease, false);
            reason = "applied";
            return true;
        }
        catch (Exception ex)
        {
            reason = $"relation-error:{ex.GetType().Name}";
            return false;
        }
    }

    /// <summary>
    /// On the host, for layer Value2, an id equal to the remote snapshot's player hero id maps to
    /// the ghost hero, which may be null; every other case uses the plain lookup.
    /// </summary>
    private static Hero? FindHero(string? stableId, LayerKind layer)
    {
        if (CoopSession.IsHost
            && layer == LayerKind.Value2
            && (ClanModeSyncBehavior.Instance?.HasRemoteSnapshot ?? false)
            && string.Equals(ClanModeSyncBehavior.Instance.RemoteSnapshot.PlayerHeroId, stableId, StringComparison.Ordinal))
        {
            return CoopCampaignBehavior.Instance?.RemoteGhostHero;
        }

        return FindHeroById(stableId);
    }

    private static Hero? FindHeroPreferMain(string? stableId)
    {
        if (Hero.MainHero is not null
            && string.Equals(Hero.MainHero.StringId, stableId, StringComparison.Ordinal))
        {
            return Hero.MainHero;
        }

        return FindHeroById(stableId);
    }

    /// <summary>
    /// Tries Hero.Find first, then an ordinal StringId scan over living heroes; a blank id gives
    /// null.
    /// </summary>
    private static Hero? FindHeroById(string? stableId)
    {
        if (string.IsNullOrWhiteSpace(stableId))
        {
            return null;
        }

        return Hero.Find(stableId)
            ?? Hero.AllAliveHeroes.FirstOrDefault(hero => string.Equals(hero.StringId, stableId, StringComparison.Ordinal));
    }
}
