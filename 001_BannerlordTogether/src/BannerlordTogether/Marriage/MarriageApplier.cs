/*
 * Applies and checks a native marriage between two heroes named by stable ids, starting from
 * either a passed preflight state or a result packet, and records the native state seen afterwards
 * in a result packet. Each apply path resolves both heroes and runs the guards in
 * CanOperateOnHeroes. It then calls MarriageAction through TryMarry and confirms the outcome with
 * VerifyMarriage, returning a reason string and a relation snapshot taken around the action. The
 * result path skips the action when the pair is already mutually married, so repeating it does not
 * marry twice. CaptureNativeState clears the packet's relation fields, so it must run before
 * ApplyRelationSnapshot.
 */
using System;
using System.Linq;
using BannerlordTogether.Packets;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;

namespace BannerlordTogether.Marriage;

internal static class MarriageApplier
{
    /// <summary>
    /// Romance level of a married pair, stored as a byte so it can be compared with the byte
    /// written into packets.
    /// </summary>
    private const byte MarriedRomanceLevel = (byte)Romance.RomanceLevelEnum.Marriage;

    /// <summary>
    /// Returns false with "preflight-not-passed" unless the state is marked applied. Otherwise the
    /// guards and the marriage run, and reason ends as "applied" or names the step that failed.
    /// </summary>
    internal static bool ApplyPreflightMarriage(
        MarriageCompletionState state,
        out string reason,
        out RelationSnapshot relation)
    {
        reason = "";
        relation = default;
        if (!state.IsApplied())
        {
            reason = "preflight-not-passed";
            return false;
        }

        Hero? proposer = FindHero(state.ProposerHeroId());
        Hero? spouse = FindHero(state.ProposedSpouseHeroId());
        if (!CanOperateOnHeroes(proposer, spouse, state.ClanAfterMarriageId(), out reason))
        {
            return false;
        }

        // The null-forgiving operators rely on CanOperateOnHeroes having already rejected a null
        // hero with "hero-missing".
        return TryMarry(proposer!, spouse!, state.ClanAfterMarriageId(), "apply-error:", out reason, out relation);
    }

    /// <summary>
    /// Mirrors a marriage that another side reports as natively applied; a packet with
    /// NativeApplied false is rejected without touching either hero.
    /// </summary>
    internal static bool ApplyResultMarriage(
        MarriageActionResultPacket packet,
        out string reason,
        out RelationSnapshot relation)
    {
        reason = "";
        relation = default;
        if (!packet.NativeApplied)
        {
            reason = "result-not-applied";
            return false;
        }

        Hero? proposer = FindHero(packet.ProposerHeroId);
        Hero? spouse = FindHero(packet.ProposedSpouseHeroId);
        // When the pair is already mutually married, the action is not run again and the snapshot
        // records no change. For example, relation 25 gives before 25, after 25 and delta 0, and
        // only the clan is still verified.
        if (proposer is not null && spouse is not null
            && ReferenceEquals(proposer.Spouse, spouse)
            && ReferenceEquals(spouse.Spouse, proposer))
        {
            int relationNow = proposer.GetRelation(spouse);
            relation = new RelationSnapshot(true, relationNow, relationNow);
            return VerifyMarriage(proposer, spouse, packet.ClanAfterMarriageId, out reason);
        }

        if (!CanOperateOnHeroes(proposer, spouse, packet.ClanAfterMarriageId, out reason))
        {
            return false;
        }

        // "mirror-error:" marks exceptions thrown on this path, where the preflight path uses
        // "apply-error:".
        return TryMarry(proposer!, spouse!, packet.ClanAfterMarriageId, "mirror-error:", out reason, out relation);
    }

    /// <summary>
    /// True only when both heroes exist, each is the other's spouse and ClanAfterMarriageMatches
    /// passes; nothing is changed.
    /// </summary>
    internal static bool IsResultFullyApplied(MarriageActionResultPacket packet)
    {
        Hero? proposer = FindHero(packet.ProposerHeroId);
        Hero? spouse = FindHero(packet.ProposedSpouseHeroId);
        return proposer is not null
            && spouse is not null
            && ReferenceEquals(proposer.Spouse, spouse)
            && ReferenceEquals(spouse.Spouse, proposer)
            && ClanAfterMarriageMatches(proposer, spouse, packet.ClanAfterMarriageId);
    }

    /// <summary>
    /// Clears every snapshot field first, so a packet whose heroes cannot be found carries no
    /// values from an earlier capture. Only the state and romance captured flags become true when
    /// both heroes are found.
    /// </summary>
    internal static MarriageActionResultPacket CaptureNativeState(
        MarriageActionResultPacket packet)
    {
        packet.NativeStateSnapshotCaptured = false;
        packet.NativeStateMatchesResult = false;
        packet.ProposerSpouseHeroIdAfter = "";
        packet.ProposedSpouseSpouseHeroIdAfter = "";
        packet.ProposerClanIdAfter = "";
        packet.ProposedSpouseClanIdAfter = "";
        packet.NativeRomanceSnapshotCaptured = false;
        packet.NativeRomanceLevelAfter = 0;
        packet.NativeRomanceMarriageLevelMatches = false;
        packet.NativeRelationSnapshotCaptured = false;
        packet.NativeRelationBefore = 0;
        packet.NativeRelationAfter = 0;
        packet.NativeRelationDelta = 0;

        Hero? proposer = FindHero(packet.ProposerHeroId);
        Hero? spouse = FindHero(packet.ProposedSpouseHeroId);
        if (proposer is null || spouse is null)
        {
            return packet;
        }

        packet.NativeStateSnapshotCaptured = true;
        packet.ProposerSpouseHeroIdAfter = proposer.Spouse?.StringId ?? "";
        packet.ProposedSpouseSpouseHeroIdAfter = spouse.Spouse?.StringId ?? "";
        packet.ProposerClanIdAfter = proposer.Clan?.StringId ?? "";
        packet.ProposedSpouseClanIdAfter = spouse.Clan?.StringId ?? "";
        packet.NativeRomanceSnapshotCaptured = true;
        packet.NativeRomanceLevelAfter = (byte)Romance.GetRomanticLevel(proposer, spouse);
        packet.NativeRomanceMarriageLevelMatches = packet.NativeRomanceLevelAfter == MarriedRomanceLevel;
        // The match flag needs the reported native apply as well as the live mutual spouse links
        // and clan, so a pair married locally but reported as not applied still counts as a
        // mismatch.
        packet.NativeStateMatchesResult = packet.NativeApplied
            && ReferenceEquals(proposer.Spouse, spouse)
            && ReferenceEquals(spouse.Spouse, proposer)
            && ClanAfterMarriageMatches(proposer, spouse, packet.ClanAfterMarriageId);
        return packet;
    }

    /// <summary>
    /// Copies a snapshot from TryMarry or from the already-married branch into the packet; call it
    /// after CaptureNativeState, which zeroes these fields.
    /// </summary>
    internal static MarriageActionResultPacket ApplyRelationSnapshot(
        MarriageActionResultPacket packet,
        RelationSnapshot relation)
    {
        packet.NativeRelationSnapshotCaptured = relation.IsCaptured;
        packet.NativeRelationBefore = relation.RelationBefore;
        packet.NativeRelationAfter = relation.RelationAfter;
        packet.NativeRelationDelta = relation.RelationDelta;
        return packet;
    }

    private static bool TryMarry(
        Hero proposer,
        Hero spouse,
        string clanAfterMarriageId,
        string errorPrefix,
        out string reason,
        out RelationSnapshot relation)
    {
        relation = default;
        // Relation is read before the action so the snapshot's delta covers only what
        // MarriageAction changed.
        int relationBefore = proposer.GetRelation(spouse);
        try
        {
            MarriageAction.Apply(proposer, spouse, false);
        }
        catch (Exception ex)
        {
            reason = $"{errorPrefix}{ex.GetType().Name}";
            return false;
        }

        relation = new RelationSnapshot(true, relationBefore, proposer.GetRelation(spouse));
        return VerifyMarriage(proposer, spouse, clanAfterMarriageId, out reason);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure sets the reason: a missing hero, a human
    /// player character, a hero in the player clan, a hero in a clan whose id is a remote key, an
    /// empty target clan id, then a target id that is itself a remote key.
    /// </summary>
    private static bool CanOperateOnHeroes(
        Hero? proposer,
        Hero? spouse,
        string clanAfterMarriageId,
        out string reason)
    {
        reason = "";
        if (proposer is null || spouse is null)
        {
            reason = "hero-missing";
            return false;
        }
        if (proposer.IsHumanPlayerCharacter || spouse.IsHumanPlayerCharacter)
        {
            reason = "player-hero-unsupported";
            return false;
        }
        if (ReferenceEquals(proposer.Clan, Clan.PlayerClan) || ReferenceEquals(spouse.Clan, Clan.PlayerClan))
        {
            reason = "player-clan-unsupported";
            return false;
        }
        if (IsSyntheticRemoteClan(proposer.Clan) || IsSyntheticRemoteClan(spouse.Clan))
        {
            reason = "synthetic-remote-clan-unsupported";
            return false;
        }
        if (string.IsNullOrWhiteSpace(clanAfterMarriageId))
        {
            reason = "clan-after-missing";
            return false;
        }
        if (RemoteClanSync.IsRemoteKey(clanAfterMarriageId))
        {
            reason = "synthetic-remote-clan-after-unsupported";
            return false;
        }

        return true;
    }

    private static bool VerifyMarriage(
        Hero proposer,
        Hero spouse,
        string clanAfterMarriageId,
        out string reason)
    {
        reason = "";
        if (!ReferenceEquals(proposer.Spouse, spouse) || !ReferenceEquals(spouse.Spouse, proposer))
        {
            reason = "spouse-not-reciprocal";
            return false;
        }

        if (!ClanAfterMarriageMatches(proposer, spouse, clanAfterMarriageId))
        {
            reason = "clan-after-not-applied";
            return false;
        }

        reason = "applied";
        return true;
    }

    /// <summary>
    /// An empty id never matches. Otherwise one hero in the target clan is enough: with the
    /// proposer in "clan_a", the spouse in "clan_b" and id "clan_b", the spouse comparison gives
    /// true.
    /// </summary>
    private static bool ClanAfterMarriageMatches(
        Hero proposer,
        Hero spouse,
        string clanAfterMarriageId)
    {
        if (string.IsNullOrWhiteSpace(clanAfterMarriageId))
        {
            return false;
        }

        if (!string.Equals(
                proposer.Clan?.StringId ?? "",
                clanAfterMarriageId,
                StringComparison.Ordinal))
        {
            return string.Equals(
                spouse.Clan?.StringId ?? "",
                clanAfterMarriageId,
                StringComparison.Ordinal);
        }

        return true;
    }

    /// <summary>
    /// Tries Hero.Find first, then falls back to an ordinal StringId scan of living heroes; a blank
    /// id gives null without any lookup.
    /// </summary>
    private static Hero? FindHero(string? stableId)
    {
        if (string.IsNullOrWhiteSpace(stableId))
        {
            return null;
        }

        return Hero.Find(stableId)
            ?? Hero.AllAliveHeroes.FirstOrDefault(hero => string.Equals(hero.StringId, stableId, StringComparison.Ordinal));
    }

    /// <summary>
    /// A null clan is never treated as remote.
    /// </summary>
    private static bool IsSyntheticRemoteClan(Clan? clan)
        => clan is not null
            && RemoteClanSync.IsRemoteKey(clan.StringId);
}
