using System;
using System.Collections.Generic;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Client-only release shield for the local hero once a co-op battle is already underway.
    /// Native end-of-battle release paths can call EndCaptivityAction.ApplyInternal(Hero.MainHero, ...)
    /// while TaleWorlds still has a stale PartyBelongedToAsPrisoner/MobileParty pointer. Those releases
    /// are not an honest peace handoff; clearing co-op battle/participants relies on that dirty capture
    /// and SetPartyInCurrentSimulation(null) explodes.
    /// </summary>
    [HarmonyPatch(typeof(EndCaptivityAction), "ApplyInternal")]
    internal static class ClientMainHeroCaptivityPeaceGracePatch
    {
        /// <summary>
        /// __state carries the captor party from before release to the Postfix, since the native
        /// call may clear the prisoner pointer.
        /// </summary>
        private static bool Prefix(Hero prisoner, EndCaptivityDetail detail, ref MobileParty __state)
        {
            __state = null;

            if (!CoopSession.IsActive || !CoopSession.IsClient)
            {
                return true;
            }

            if (prisoner != Hero.MainHero)
            {
                return true;
            }

            // Captured before the decision so the Postfix gets the captor even when release
            // proceeds.
            __state = Hero.MainHero?.PartyBelongedToAsPrisoner?.MobileParty;
            if (ShouldSuppressMainHeroReleaseDuringCoopFight(__state, detail, out string reason))
            {
                DiagnosticLog2.Log(
                    $"[BT CAPTIVITY] SuppressMainHeroReleaseDuringCoopFight detail={detail} " +
                    $"captor={DescribeParty(__state)} reason={reason}");
                // Skipping the native method leaves the hero a prisoner; the Postfix then sees
                // IsPrisoner and does nothing.
                return false;
            }

            return true;
        }

        private static void Postfix(Hero prisoner, EndCaptivityDetail detail, MobileParty __state)
        {
            // The Postfix also runs after a suppressed call, so the IsPrisoner check below is what
            // separates a real release.
            if (!CoopSession.IsClient || prisoner != Hero.MainHero)
            {
                return;
            }

            if (Hero.MainHero?.IsPrisoner == true)
            {
                return;
            }

            // Hands the pre-release captor to battle sync only once captivity has actually ended.
            BattleSyncBehavior.Instance?.HandleClientMainHeroCaptivityRelease(__state, detail);
        }

        // The native release path keeps the main hero as a prisoner until native
        // Player.FinishBattle runs FinishPlayerCaptivityIfNeeded. Ending that captivity
        // while native Player battle pointers are still list-readable crashes in
        // Hero.SetPartyInCurrentSimulation(null). Shield only the proven coop fight: the local
        // hero is still attached to its native captor party and that exact party id appears in an
        // updated co-op battle. Do not use live human-party scans here; the tutorial has human
        // non-coop battles/parties, and treating those as "coop fights" prevents the legitimate
        // tutorial release from reaching native finish.
        private static bool ShouldSuppressMainHeroReleaseDuringCoopFight(
            MobileParty captor,
            EndCaptivityDetail detail,
            out string reason)
        {
            reason = string.Empty;
            // Without a captor id there is nothing to match against battles, so release proceeds.
            if (captor == null || string.IsNullOrEmpty(captor.StringId))
            {
                return false;
            }

            // Battle and death releases always go through; only the other kinds can be held back.
            if (!IsNonBattleRelease(detail))
            {
                return false;
            }

            // Live map event is checked first; tracked membership covers battles not visible
            // through the captor's MapEvent.
            if (ActiveMapEventContainsCoopPlayer(captor, out reason))
            {
                return true;
            }

            if (TrackedBattleContainsCoopPlayer(captor, out reason))
            {
                return true;
            }

            return false;
        }

        private static bool IsNonBattleRelease(EndCaptivityDetail detail)
        {
            switch (detail)
            {
                case EndCaptivityDetail.ReleasedAfterBattle:
                case EndCaptivityDetail.Death:
                    return false; // battle defeat/death-family cleanup, not benign peace-grace release
                case EndCaptivityDetail.Ransom:
                case EndCaptivityDetail.ReleasedAfterPeace:
                case EndCaptivityDetail.ReleasedAfterEscape:
                case EndCaptivityDetail.ReleasedByChoice:
                case EndCaptivityDetail.ReleasedByCompensation:
                    return true;
                // Unlisted details are treated as non-battle releases and may be suppressed.
                default:
                    return true;
            }
        }

        private static bool ActiveMapEventContainsCoopPlayer(MobileParty captor, out string reason)
        {
            reason = string.Empty;
            MapEvent mapEvent = captor.MapEvent;
            // A finalized event counts as no fight.
            if (mapEvent == null || mapEvent.IsFinalized)
            {
                return false;
            }

            bool captorPresent = false;
            bool coopPlayerPresent = false;
            IEnumerable<PartyBase> parties = mapEvent.InvolvedParties;
            foreach (PartyBase party in parties)
            {
                MobileParty involvedParty = party?.MobileParty;
                if (involvedParty == null)
                {
                    continue;
                }

                string id = involvedParty.StringId;
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                if (string.Equals(id, captor.StringId, StringComparison.Ordinal))
                {
                    captorPresent = true;
                }

                if (IsCoopPlayerPartyId(id))
                {
                    coopPlayerPresent = true;
                }
            }

            // Both the captor and a co-op player must be in the same event; either alone does not
            // suppress.
            if (!captorPresent || !coopPlayerPresent)
            {
                return false;
            }

            reason = $"active-map-event:{mapEvent.EventType}";
            return true;
        }

        private static bool TrackedBattleContainsCoopPlayer(MobileParty captor, out string reason)
        {
            reason = string.Empty;

            // Returns on the first battle that is player-involved or that lists a co-op party id.
            foreach (uint battleId in BattleMembership.GetBattlesOf(captor.StringId))
            {
                if (BattleSyncBehavior.Instance?.IsPlayerInvolvedRemoteBattle(battleId) == true)
                {
                    reason = $"tracked-player-remote-battle:{battleId}";
                    return true;
                }

                foreach (string partyId in BattleMembership.GetPartiesOf(battleId))
                {
                    if (IsCoopPlayerPartyId(partyId))
                    {
                        reason = $"tracked-coop-party-battle:{battleId}:{partyId}";
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsCoopPlayerPartyId(string partyId)
        {
            if (string.IsNullOrEmpty(partyId))
            {
                return false;
            }

            // Ordinal match on the local main party id, or membership in the known ghost party
            // ids.
            if (string.Equals(partyId, MobileParty.MainParty?.StringId, StringComparison.Ordinal))
            {
                return true;
            }

            return CoopSession.GhostPartyIds.Contains(partyId);
        }

        private static string DescribeParty(MobileParty party)
        {
            return party?.StringId ?? "null";
        }
    }
}
