using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether;
using TaleWorlds.CampaignSystem;

namespace BannerlordTogether.Marriage
{
    // Host-side native preflight for marriage actions.  This does not call
    // ChangeRomanticStateAction.Apply and does not mutate HeroVariables or clan
    // membership.  It evaluates the live campaign MarriageModel only when both
    // requested heroes resolve locally and reports exact blockers otherwise.
    internal static class MarriagePreflight
    {
        /// <summary>
        /// Passes default(LayerKind) as the slot. The ghost-hero substitution in ResolveHero
        /// applies only when the slot is LayerKind.Value2.
        /// </summary>
        internal static MarriageCompletionState EvaluatePreflight(string proposerHeroId, string proposedSpouseHeroId)
        {
            return EvaluatePreflightFor(proposerHeroId, proposedSpouseHeroId, default(LayerKind));
        }

        /// <summary>
        /// Checks run in stages. If either hero fails to resolve, the method returns at once with
        /// raw ids and no clan. Otherwise it collects identity, clan, player, synthetic-clan and
        /// existing-spouse blockers. The MarriageModel is consulted only when that list is still
        /// empty, and clan-change blockers come last. The first constructor argument is true only
        /// when no blocker was collected.
        /// </summary>
        internal static MarriageCompletionState EvaluatePreflightFor(string proposerHeroId, string proposedSpouseHeroId, LayerKind authoritySlot)
        {
            var blockers = new List<string>();
            var proposer = ResolveHero(proposerHeroId, authoritySlot);
            var proposedSpouse = ResolveHero(proposedSpouseHeroId, authoritySlot);

            if (proposer == null)
            {
                blockers.Add("native-proposer-hero-missing");
            }

            if (proposedSpouse == null)
            {
                blockers.Add("native-proposed-spouse-hero-missing");
            }

            if (proposer == null || proposedSpouse == null)
            {
                // The early return passes the caller's ids rather than resolved StringIds, an
                // empty clan id and false clan-change flags, because nothing further can be
                // evaluated.
                return new MarriageCompletionState(
                    false,
                    proposerHeroId,
                    proposedSpouseHeroId,
                    "",
                    false,
                    false,
                    blockers);
            }

            // Hero reference equality, so two different ids that resolve to the same hero are also
            // caught here.
            if (proposer == proposedSpouse)
            {
                blockers.Add("native-distinct-spouse-required");
            }

            if (proposer.Clan == null)
            {
                blockers.Add("native-proposer-clan-missing");
            }

            if (proposedSpouse.Clan == null)
            {
                blockers.Add("native-proposed-spouse-clan-missing");
            }

            if (proposer.IsHumanPlayerCharacter)
            {
                blockers.Add("native-proposer-player-hero-unsupported");
            }

            if (proposedSpouse.IsHumanPlayerCharacter)
            {
                blockers.Add("native-proposed-spouse-player-hero-unsupported");
            }

            if (IsSyntheticRemoteClan(proposer.Clan))
            {
                blockers.Add("native-proposer-synthetic-remote-clan-unsafe");
            }

            if (IsSyntheticRemoteClan(proposedSpouse.Clan))
            {
                blockers.Add("native-proposed-spouse-synthetic-remote-clan-unsafe");
            }

            if (proposer.Spouse != null)
            {
                blockers.Add("native-proposer-already-married");
            }

            if (proposedSpouse.Spouse != null)
            {
                blockers.Add("native-proposed-spouse-already-married");
            }

            Clan clanAfterMarriage = null;
            // The model is skipped whenever any earlier blocker exists. In that case
            // clanAfterMarriage stays null and both clan-change flags below are false.
            if (blockers.Count == 0)
            {
                try
                {
                    if (!Campaign.Current.Models.MarriageModel.IsCoupleSuitableForMarriage(proposer, proposedSpouse))
                    {
                        blockers.Add("native-couple-unsuitable");
                    }
                    else
                    {
                        clanAfterMarriage =
                            Campaign.Current.Models.MarriageModel.GetClanAfterMarriage(proposer, proposedSpouse);
                    }
                }
                catch (Exception ex)
                {
                    // A throwing model call becomes a blocker carrying the exception type name,
                    // such as "native-marriage-model-error:NullReferenceException", so it does not
                    // escape.
                    blockers.Add("native-marriage-model-error:" + ex.GetType().Name);
                }
            }

            // Only reported when nothing else failed. A model that says the couple is suitable but
            // returns no clan ends up here.
            if (blockers.Count == 0 && clanAfterMarriage == null)
            {
                blockers.Add("native-clan-after-marriage-missing");
            }

            if (IsSyntheticRemoteClan(clanAfterMarriage))
            {
                blockers.Add("native-clan-after-synthetic-remote-unsafe");
            }

            // For example: proposer in clan A, spouse in clan B, model returns A. Then
            // proposerClanWillChange is false and proposedSpouseClanWillChange is true, so only
            // the spouse is checked by AddClanChangeBlockers.
            var proposerClanWillChange = clanAfterMarriage != null && proposer.Clan != clanAfterMarriage;
            var proposedSpouseClanWillChange = clanAfterMarriage != null && proposedSpouse.Clan != clanAfterMarriage;
            if (clanAfterMarriage != null)
            {
                AddClanChangeBlockers(proposer, proposerClanWillChange, "proposer", blockers);
                AddClanChangeBlockers(proposedSpouse, proposedSpouseClanWillChange, "proposed-spouse", blockers);
            }

            return new MarriageCompletionState(
                blockers.Count == 0,
                proposer.StringId,
                proposedSpouse.StringId,
                clanAfterMarriage?.StringId ?? "",
                proposerClanWillChange,
                proposedSpouseClanWillChange,
                blockers);
        }

        /// <summary>
        /// Copies every request field unchanged and replaces only outcome, reasons, notice and
        /// error flag, based on whether the preflight applied.
        /// </summary>
        internal static MarriageActionDecision ApplyPreflight(MarriageActionDecision request, MarriageCompletionState preflight)
        {
            if (preflight.IsApplied())
            {
                return new MarriageActionDecision(
                    MarriageOutcome.Planned,
                    request.ActionKind(),
                    request.InitiatorRole(),
                    request.AuthorityRole(),
                    request.ProposerHeroId(),
                    request.ProposedSpouseHeroId(),
                    request.Context(),
                    request.NativeApplyRequested(),
                    Array.Empty<string>(),
                    "[BT] Marriage request passed host native preflight.",
                    showAsError: false);
            }

            string[] blockingReasons = preflight.CleanupBlockers().ToArray();
            return new MarriageActionDecision(
                MarriageOutcome.Blocked,
                request.ActionKind(),
                request.InitiatorRole(),
                request.AuthorityRole(),
                request.ProposerHeroId(),
                request.ProposedSpouseHeroId(),
                request.Context(),
                request.NativeApplyRequested(),
                blockingReasons,
                BuildNotice(blockingReasons),
                showAsError: true);
        }

        /// <summary>
        /// Unlike RomanceStateApplier.ResolveHero, there is no main-hero shortcut here. Blank ids
        /// return null before the ghost check, and the ghost may itself be null if
        /// CoopCampaignBehavior.Instance is missing.
        /// </summary>
        private static Hero ResolveHero(string heroId, LayerKind authoritySlot)
        {
            if (string.IsNullOrWhiteSpace(heroId))
            {
                return null;
            }

            if (CoopSession.IsHost && authoritySlot == LayerKind.Value2
                && ClanModeSyncBehavior.Instance?.HasRemoteSnapshot == true
                && string.Equals(
                    ClanModeSyncBehavior.Instance.RemoteSnapshot.PlayerHeroId,
                    heroId,
                    StringComparison.Ordinal))
            {
                return CoopCampaignBehavior.Instance?.RemoteGhostHero;
            }

            return Hero.Find(heroId)
                   ?? Hero.AllAliveHeroes.FirstOrDefault(hero =>
                       string.Equals(hero.StringId, heroId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Null-tolerant, so it can be called with the possibly null clan-after-marriage result.
        /// </summary>
        private static bool IsSyntheticRemoteClan(Clan clan)
        {
            return clan != null && RemoteClanSync.IsRemoteKey(clan.StringId);
        }

        /// <summary>
        /// Does nothing unless the hero's clan will change. It can add up to four blockers for one
        /// hero, each built as "native-" + label + suffix. A spouse who is a governor and in a
        /// party gets both "native-proposed-spouse-governor-clan-change-unsafe" and
        /// "native-proposed-spouse-party-clan-change-unsafe".
        /// </summary>
        private static void AddClanChangeBlockers(
            Hero hero,
            bool clanWillChange,
            string label,
            List<string> blockers)
        {
            if (!clanWillChange)
            {
                return;
            }

            if (hero.IsHumanPlayerCharacter)
            {
                blockers.Add("native-" + label + "-player-clan-change-unsafe");
            }

            if (hero.GovernorOf != null)
            {
                blockers.Add("native-" + label + "-governor-clan-change-unsafe");
            }

            if (hero.PartyBelongedTo != null)
            {
                blockers.Add("native-" + label + "-party-clan-change-unsafe");
            }

            if (hero.PartyBelongedToAsPrisoner != null)
            {
                blockers.Add("native-" + label + "-prisoner-clan-change-unsafe");
            }
        }

        /// <summary>
        /// Priority order: any reason containing "missing" wins first. That covers missing heroes
        /// as well as "native-proposer-clan-missing" and "native-clan-after-marriage-missing". Next
        /// comes model unsuitability, and everything else shares one generic unsafe-state message.
        /// </summary>
        private static string BuildNotice(IReadOnlyList<string> blockingReasons)
        {
            if (blockingReasons.Count == 0)
            {
                return "";
            }

            if (blockingReasons.Any(reason => reason.IndexOf(
                    "missing",
                    StringComparison.Ordinal) >= 0))
            {
                return "[BT] Marriage is blocked because the host could not resolve both heroes.";
            }

            if (blockingReasons.Contains("native-couple-unsuitable"))
            {
                return "[BT] Marriage is blocked because the host says this couple cannot marry.";
            }

            return "[BT] Marriage is blocked because the native apply would touch unsafe campaign state.";
        }
    }
}
