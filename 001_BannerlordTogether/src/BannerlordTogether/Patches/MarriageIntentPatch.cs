/*
 * Intercepts native romance and marriage steps that involve the main hero in a co-op session and
 * turns them into requests to MarriageSyncBehavior. Each prefix returns the negation of its
 * TryRoute method, so a true result skips the native code. The courtship-open and romance-state
 * routes act on clients only and let the native code run whenever the request is not sent. The two
 * marriage-apply routes act on host and client. Once they find a pair that includes the main hero,
 * they skip the native code even when the request was not sent.
 */
using BannerlordTogether.Marriage;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.BarterSystem.Barterables;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using static TaleWorlds.CampaignSystem.Romance;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(RomanceCampaignBehavior), "conversation_player_opens_courtship_on_consequence")]
    internal static class MarriageCourtshipOpenConsequencePatch
    {
        private static bool Prefix()
        {
            // The proposer is the main hero, and the spouse is whoever the one-to-one conversation
            // is with.
            return !TryRoutePlayerCourtshipOpenConsequence(
                Hero.MainHero,
                Hero.OneToOneConversationHero,
                "dialog-consequence");
        }

        internal static bool TryRoutePlayerCourtshipOpenConsequence(Hero proposer, Hero proposedSpouse, string source)
        {
            if (!CoopSession.IsClient)
                return false;
            if (proposer == null || proposedSpouse == null)
            {
                DiagnosticLog2.Log(
                    "[MARRIAGE] CourtshipOpenIntentFallback reason=missing-hero source=" + source +
                    " proposer=" + proposer?.StringId + " spouse=" + proposedSpouse?.StringId);
                return false;
            }

            RomanceLevelEnum level = Romance.GetRomanticLevel(proposer, proposedSpouse);
            // A failed romance level is not routed, so the native consequence handles the refusal.
            if (level == RomanceLevelEnum.FailedInCompatibility || level == RomanceLevelEnum.FailedInPracticalities)
            {
                DiagnosticLog2.Log(
                    "[MARRIAGE] CourtshipOpenIntentFallback reason=failed-romance-level source=" + source +
                    string.Format(" proposer={0} spouse={1} level={2}", proposer.StringId, proposedSpouse.StringId, level));
                return false;
            }

            // When no request is sent, false is returned and the native consequence runs as a
            // fallback.
            bool sent = MarriageSyncBehavior.TryRequestCourtshipOfferIntent(proposer, proposedSpouse, source);
            DiagnosticLog2.Log(
                "[MARRIAGE] CourtshipOpenIntentRoute result=" + (sent ? "sent" : "fallback") +
                " source=" + source + " " +
                string.Format("proposer={0} spouse={1} level={2}", proposer.StringId, proposedSpouse.StringId, level));
            return sent;
        }
    }

    [HarmonyPatch(typeof(ChangeRomanticStateAction), "Apply")]
    internal static class MarriageRomanceStateActionPatch
    {
        private static bool Prefix(Hero person1, Hero person2, RomanceLevelEnum toWhat)
        {
            return !TryRouteRomanceStateAction(person1, person2, toWhat, "change-romantic-state-action");
        }

        /// <summary>
        /// Only the levels CoupleDecidedThatTheyAreCompatible and CoupleAgreedOnMarriage are
        /// routed. Every other transition, and any call that is not on a client, runs natively.
        /// </summary>
        internal static bool TryRouteRomanceStateAction(
            Hero romanceStarter,
            Hero romanceTarget,
            RomanceLevelEnum toWhat,
            string source)
        {
            if (!CoopSession.IsClient)
                return false;
            // While an intent is being applied, the change runs natively instead of being sent
            // again as a new intent.
            if (MarriageSyncBehavior.IsApplyingIntentAtomic)
                return false;
            if (toWhat != RomanceLevelEnum.CoupleDecidedThatTheyAreCompatible && toWhat != RomanceLevelEnum.CoupleAgreedOnMarriage)
                return false;

            Hero proposer = Hero.MainHero;
            if (proposer == null || romanceStarter == null || romanceTarget == null)
                return false;

            // The spouse is whichever side is not the main hero. If neither side is the main hero,
            // the change concerns other heroes and runs natively.
            Hero proposedSpouse = null;
            if (romanceStarter == proposer)
                proposedSpouse = romanceTarget;
            else if (romanceTarget == proposer)
                proposedSpouse = romanceStarter;
            if (proposedSpouse == null)
                return false;

            bool sent = MarriageSyncBehavior.TryRequestRomanceStateIntent(proposer, proposedSpouse, toWhat, source);
            DiagnosticLog2.Log(
                "[MARRIAGE] RomanceStateActionRoute result=" + (sent ? "sent" : "fallback") +
                " source=" + source + " " +
                string.Format("proposer={0} spouse={1} level={2}",
                    proposer.StringId, proposedSpouse.StringId, (byte)toWhat));
            return sent;
        }
    }

    [HarmonyPatch(typeof(MarriageBarterable), "Apply")]
    internal static class MarriageFinalBarterApplyPatch
    {
        private static bool Prefix(MarriageBarterable __instance)
        {
            // A null barterable yields null heroes. In an active session this leads to the
            // missing-hero log, and the native Apply runs.
            return !TryRouteFinalBarterAccept(
                __instance?.HeroBeingProposedTo,
                __instance?.ProposingHero,
                "marriage-barterable-apply");
        }

        internal static bool TryRouteFinalBarterAccept(Hero heroBeingProposedTo, Hero proposingHero, string source)
        {
            // Requires an active session in which this side is either host or client.
            if (!CoopSession.IsActive || (!CoopSession.IsClient && !CoopSession.IsHost))
                return false;

            Hero proposer = Hero.MainHero;
            if (proposer == null || heroBeingProposedTo == null || proposingHero == null)
            {
                DiagnosticLog2.Log(
                    "[MARRIAGE] FinalBarterAcceptRoute result=fallback reason=missing-hero source=" + source +
                    " proposer=" + proposingHero?.StringId + " spouse=" + heroBeingProposedTo?.StringId);
                return false;
            }

            Hero proposedSpouse = null;
            if (proposingHero == proposer)
                proposedSpouse = heroBeingProposedTo;
            else if (heroBeingProposedTo == proposer)
                proposedSpouse = proposingHero;
            if (proposedSpouse == null)
                return false;

            // The notification is turned off on this path, unlike the native-apply route below.
            bool sent = MarriageSyncBehavior.TryRequestMarriageAction(
                MarriageAction2.Apply,
                proposer.StringId,
                proposedSpouse.StringId,
                "dialog-final-barter-accept",
                applyNotification: false);
            DiagnosticLog2.Log(
                "[MARRIAGE] FinalBarterAcceptRoute result=" + (sent ? "sent" : "suppressed") +
                " source=" + source + " proposer=" + proposer.StringId +
                " spouse=" + proposedSpouse.StringId);
            // Returns true even when the request was not sent, so the native barter apply does not
            // run for a marriage that includes the main hero. In that case the log says
            // suppressed.
            return true;
        }
    }

    [HarmonyPatch(typeof(MarriageAction), "Apply")]
    internal static class MarriageNativeApplyIntentPatch
    {
        private static bool Prefix(Hero firstHero, Hero secondHero, bool showNotification)
        {
            return !TryRouteNativeApply(firstHero, secondHero, showNotification, "marriage-action-apply");
        }

        internal static bool TryRouteNativeApply(
            Hero firstHero,
            Hero secondHero,
            bool showNotification,
            string source)
        {
            // Unlike the barter route, this checks only the host or client role and not
            // CoopSession.IsActive.
            if (!CoopSession.IsClient && !CoopSession.IsHost)
                return false;

            Hero proposer = Hero.MainHero;
            if (proposer == null || firstHero == null || secondHero == null)
                return false;

            Hero proposedSpouse = null;
            if (firstHero == proposer)
                proposedSpouse = secondHero;
            else if (secondHero == proposer)
                proposedSpouse = firstHero;
            if (proposedSpouse == null)
                return false;

            // The showNotification argument is only logged; the request always asks for a
            // notification.
            bool sent = MarriageSyncBehavior.TryRequestMarriageAction(
                MarriageAction2.Apply,
                proposer.StringId,
                proposedSpouse.StringId,
                "client-native-marriage-apply",
                applyNotification: true);
            DiagnosticLog2.Log(
                "[MARRIAGE] NativeApplyIntentRoute result=" + (sent ? "sent" : "suppressed") +
                " source=" + source + " " +
                string.Format("proposer={0} spouse={1} showNotification={2}",
                    proposer.StringId, proposedSpouse.StringId, showNotification ? 1 : 0));
            // As with the barter route, the native marriage is skipped even when the request is
            // not sent.
            return true;
        }
    }
}
