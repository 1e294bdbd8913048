/*
 * Traces lord party and lord hero lifecycle events when verbose logging is on. Harmony prefixes
 * and postfixes on take-prisoner, end-captivity, leader removal, leader change, party destruction
 * and lord party creation each write one "[LORDTRACE]" line with a description of the party or
 * hero and up to five calling methods. LordPartyTraceUtil decides what is traced and formats each
 * description. None of the patches changes arguments or results; the destroy prefix also passes
 * the party to LordPartySyncBehavior.CaptureHostDestroyingParty before logging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Settlements;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Shared filters and formatters for the trace patches; Log checks the verbose flag again, so
    /// direct calls to it are gated as well.
    /// </summary>
    internal static class LordPartyTraceUtil
    {
        /// <summary>
        /// Null parties, non-lord parties and parties whose StringId is in GhostPartyIds are not
        /// traced.
        /// </summary>
        internal static bool ShouldTraceParty(MobileParty party)
        {
            return CoopSession.EnableVerboseLogging &&
                party != null &&
                party.IsLordParty &&
                !CoopSession.GhostPartyIds.Contains(party.StringId);
        }

        internal static bool ShouldTraceHero(Hero hero)
        {
            if (!CoopSession.EnableVerboseLogging)
            {
                return false;
            }

            if (hero == null)
            {
                return false;
            }

            // A non-lord hero is still traced when it belongs to a traced lord party; a null
            // PartyBelongedTo gives false through ShouldTraceParty.
            return hero.IsLord || ShouldTraceParty(hero.PartyBelongedTo);
        }

        internal static string DescribeParty(MobileParty party)
        {
            if (party == null)
            {
                return "party=null";
            }

            // Each missing reference prints "null" or "none" instead of throwing, so a party that
            // is only partly set up can still be described.
            return $"party={party.StringId} leader={party.LeaderHero?.StringId ?? "null"} " +
                $"active={party.IsActive} mapEvent={party.MapEvent != null} " +
                $"armyLeader={party.Army?.LeaderParty?.StringId ?? "none"} " +
                $"currentSettlement={party.CurrentSettlement?.StringId ?? "none"} " +
                $"besieged={party.BesiegedSettlement?.StringId ?? "none"} " +
                $"camp={party.BesiegerCamp != null} faction={party.MapFaction?.StringId ?? "none"}";
        }

        internal static string DescribePartyBase(PartyBase party)
        {
            if (party == null)
            {
                return "partyBase=null";
            }

            // Checked in order: mobile party first, then settlement, otherwise the map faction.
            if (party.IsMobile)
            {
                return "partyBase=" + DescribeParty(party.MobileParty);
            }

            if (party.IsSettlement)
            {
                return "partyBase=settlement:" + (party.Settlement?.StringId ?? "none");
            }

            return "partyBase=nonmobile:faction:" + (party.MapFaction?.StringId ?? "none");
        }

        internal static string DescribeHero(Hero hero)
        {
            if (hero == null)
            {
                return "hero=null";
            }

            // The prisoner location shows the holding mobile party if there is one, otherwise the
            // holding settlement, otherwise "none".
            return $"hero={hero.StringId} state={hero.HeroState} " +
                $"party={hero.PartyBelongedTo?.StringId ?? "none"} " +
                $"prisonerParty={hero.PartyBelongedToAsPrisoner?.MobileParty?.StringId ?? hero.PartyBelongedToAsPrisoner?.Settlement?.StringId ?? "none"} " +
                $"currentSettlement={hero.CurrentSettlement?.StringId ?? "none"}";
        }

        /// <summary>
        /// Walks the stack and keeps the first five frames that survive the filter, joined as
        /// "callers=A.M &lt;- B.N". Any exception during the walk becomes
        /// "callers=error:&lt;type&gt;" instead of propagating into the patched game code.
        /// </summary>
        internal static string SummarizeCallers()
        {
            try
            {
                // Skipping one frame drops SummarizeCallers itself; false skips file and line
                // information.
                var frames = new StackTrace(1, false).GetFrames();
                if (frames == null || frames.Length == 0)
                {
                    return "callers=none";
                }

                var callers = new List<string>();
                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    if (method == null)
                    {
                        continue;
                    }

                    var declaringName = method.DeclaringType?.FullName ?? "";
                    // Frames from System, HarmonyLib, types whose name starts with InvokeStub_,
                    // unnamed types, and any type whose full name contains one of the two trace
                    // class names are skipped.
                    if (string.IsNullOrEmpty(declaringName) ||
                        declaringName.StartsWith("System.", StringComparison.Ordinal) ||
                        declaringName.StartsWith("HarmonyLib.", StringComparison.Ordinal) ||
                        declaringName.IndexOf("LordPartyLifecycleTrace", StringComparison.Ordinal) >= 0 ||
                        declaringName.IndexOf("LordPartyTraceUtil", StringComparison.Ordinal) >= 0 ||
                        declaringName.StartsWith("InvokeStub_", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    callers.Add(declaringName + "." + method.Name);
                    // Stops after five kept frames, so each log line stays bounded.
                    if (callers.Count >= 5)
                    {
                        break;
                    }
                }

                return "callers=" + (callers.Count > 0 ? string.Join(" <- ", callers) : "none");
            }
            catch (Exception ex)
            {
                return "callers=error:" + ex.GetType().Name;
            }
        }

        internal static void Log(string message)
        {
            if (!CoopSession.EnableVerboseLogging)
            {
                return;
            }

            DiagnosticLog2.WriteVerbose("[LORDTRACE] " + message);
        }
    }

    [HarmonyPatch(typeof(TakePrisonerAction), "ApplyInternal")]
    internal static class LordPartyTakePrisonerTracePatch
    {
        /// <summary>
        /// Runs before the action, so prisonerWasLeader reflects the hero's party as it was before
        /// capture.
        /// </summary>
        private static void Prefix(PartyBase capturerParty, Hero prisonerCharacter, bool isEventCalled = true)
        {
            if (!LordPartyTraceUtil.ShouldTraceHero(prisonerCharacter))
            {
                return;
            }

            LordPartyTraceUtil.Log("TakePrisoner " + LordPartyTraceUtil.DescribeHero(prisonerCharacter) +
                " " + LordPartyTraceUtil.DescribePartyBase(capturerParty) +
                " prisonerWasLeader=" + ReferenceEquals(prisonerCharacter?.PartyBelongedTo?.LeaderHero, prisonerCharacter).ToString() +
                " isEventCalled=" + isEventCalled.ToString() +
                " " + LordPartyTraceUtil.SummarizeCallers());
        }
    }

    [HarmonyPatch(typeof(EndCaptivityAction), "ApplyInternal")]
    internal static class LordPartyEndCaptivityTracePatch
    {
        /// <summary>
        /// Harmony binds these by parameter name, so the spelling facilitatior has to match the
        /// patched method's own parameter name.
        /// </summary>
        private static void Prefix(
            Hero prisoner,
            EndCaptivityDetail detail,
            Hero facilitatior = null,
            bool showNotification = true)
        {
            if (!LordPartyTraceUtil.ShouldTraceHero(prisoner))
            {
                return;
            }

            LordPartyTraceUtil.Log("EndCaptivity detail=" + detail.ToString() +
                " " + LordPartyTraceUtil.DescribeHero(prisoner) +
                " facilitator=" + (facilitatior?.StringId ?? "none") +
                " showNotification=" + showNotification.ToString() +
                " " + LordPartyTraceUtil.SummarizeCallers());
        }
    }

    [HarmonyPatch(typeof(MobileParty), "RemovePartyLeader")]
    internal static class LordPartyRemoveLeaderTracePatch
    {
        /// <summary>
        /// Runs as a prefix, so the description still shows the leader that is about to be removed.
        /// </summary>
        private static void Prefix(MobileParty __instance)
        {
            if (!LordPartyTraceUtil.ShouldTraceParty(__instance))
            {
                return;
            }

            LordPartyTraceUtil.Log("RemovePartyLeader " + LordPartyTraceUtil.DescribeParty(__instance) +
                " " + LordPartyTraceUtil.SummarizeCallers());
        }
    }

    [HarmonyPatch(typeof(PartyComponent), "ChangePartyLeader")]
    internal static class LordPartyChangeLeaderTracePatch
    {
        /// <summary>
        /// __state carries the leader from before the change into the postfix.
        /// </summary>
        private static void Prefix(PartyComponent __instance, Hero newLeader, out Hero __state)
        {
            __state = __instance?.Leader;
        }

        private static void Postfix(PartyComponent __instance, Hero newLeader, Hero __state)
        {
            var party = __instance?.MobileParty;
            if (!LordPartyTraceUtil.ShouldTraceParty(party))
            {
                return;
            }

            var leader = party.LeaderHero;
            // Logging is skipped only when the old, requested and current leaders are all the same
            // hero. For example, old A, requested A, current A is silent, while old A, requested
            // B, current B is logged.
            if (ReferenceEquals(__state, leader) && ReferenceEquals(leader, newLeader))
            {
                return;
            }

            LordPartyTraceUtil.Log("ChangePartyLeader party=" + party.StringId +
                " oldLeader=" + (__state?.StringId ?? "null") +
                " requestedLeader=" + (newLeader?.StringId ?? "null") +
                " currentLeader=" + (leader?.StringId ?? "null") +
                " mapEvent=" + (party.MapEvent != null).ToString() +
                " armyLeader=" + (party.Army?.LeaderParty?.StringId ?? "none") +
                " " + LordPartyTraceUtil.SummarizeCallers());
        }
    }

    [HarmonyPatch(typeof(DestroyPartyAction), "ApplyInternal")]
    internal static class LordPartyDestroyTracePatch
    {
        /// <summary>
        /// Runs before destruction, so the party is still intact for the description.
        /// </summary>
        private static void Prefix(PartyBase destroyerParty, MobileParty destroyedParty)
        {
            if (!LordPartyTraceUtil.ShouldTraceParty(destroyedParty))
            {
                return;
            }

            // Called only when the trace conditions hold, so with verbose logging off this capture
            // is not made.
            LordPartySyncBehavior.Instance?.CaptureHostDestroyingParty(destroyedParty);

            LordPartyTraceUtil.Log("DestroyParty " + LordPartyTraceUtil.DescribeParty(destroyedParty) +
                " destroyer=" + LordPartyTraceUtil.DescribePartyBase(destroyerParty) +
                " " + LordPartyTraceUtil.SummarizeCallers());
        }
    }

    [HarmonyPatch(typeof(LordPartyComponent), "CreateLordParty")]
    internal static class LordPartyCreateTracePatch
    {
        /// <summary>
        /// A postfix, because the new party exists only in __result once creation finishes; the
        /// position and radius are printed with two decimals.
        /// </summary>
        private static void Postfix(
            string stringId,
            Hero hero,
            CampaignVec2 position,
            float spawnRadius,
            Settlement spawnSettlement,
            Hero partyLeader,
            MobileParty __result)
        {
            if (!LordPartyTraceUtil.ShouldTraceParty(__result))
            {
                return;
            }

            LordPartyTraceUtil.Log("CreateLordParty baseId=" + (stringId ?? "null") +
                " " + LordPartyTraceUtil.DescribeParty(__result) +
                " owner=" + (hero?.StringId ?? "null") +
                " partyLeaderArg=" + (partyLeader?.StringId ?? "null") +
                " spawnSettlement=" + (spawnSettlement?.StringId ?? "none") +
                $" pos=({position.X:F2},{position.Y:F2}) radius={spawnRadius:F2} " +
                LordPartyTraceUtil.SummarizeCallers());
        }
    }
}
