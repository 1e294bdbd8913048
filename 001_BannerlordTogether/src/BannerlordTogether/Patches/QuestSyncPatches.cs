/*
 * Harmony patches that, in a co-op session as host or client, hide the issues of notables listed
 * in QuestSyncBehavior.SuppressedNotableIds, and on clients also hide caravan issues, across
 * several game surfaces. The Hero.Issue getter returns null for these issues, and the settlement's
 * available-issue count is lowered using the same filter. The nameplate view model is forced to
 * rebuild its quest markers on each Tick, the hero quest-state list is emptied, and
 * StartIssueQuest is refused with an on-screen message. Each hook returns without effect when
 * neither client nor host is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.Library;
using TestCommands;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Hides the Hero.Issue associated with any notable whose issue was already
    /// accepted by our partner. Keeps the quest log, town notables panel,
    /// encounter menu, and party-screen issue button coherent.
    /// </summary>
    [HarmonyPatch(typeof(Hero), "get_Issue")]
    public static class HeroIssuePatch
    {
        private static void Postfix(Hero __instance, ref IssueBase __result)
        {
            // Outside a co-op session the native issue is returned unchanged.
            if (!CoopSession.IsClient && !CoopSession.IsHost) return;
            if (__result == null) return;
            // Caravan issues are hidden from clients even when a quest for them is running, which
            // is why this check comes before the ongoing-quest exemption below.
            if (CoopSession.IsClient && CaravanIssueMatcher.IsCaravanIssue(__result))
            {
                __result = null;
                return;
            }
            // An issue whose quest is already ongoing stays visible, so a quest underway on this
            // machine keeps its notable's issue reachable even if that notable is in the
            // suppressed set.
            if (__result.IssueQuest != null && __result.IssueQuest.IsOngoing) return;
            if (QuestSyncBehavior.SuppressedNotableIds.Contains(__instance.StringId))
                __result = null;
        }
    }

    /// <summary>
    /// Reduces the issue count returned by GetNumOfAvailableIssuesInSettlement
    /// so it only counts issues the player can actually take here.
    /// </summary>
    [HarmonyPatch(typeof(IssueManager), "GetNumOfAvailableIssuesInSettlement")]
    public static class GetNumOfAvailableIssuesPatch
    {
        private static void Postfix(IssueManager __instance, Settlement settlement, ref int __result)
        {
            if (!CoopSession.IsClient && !CoopSession.IsHost) return;
            // A count of zero or less has nothing to subtract, which also skips the walk over
            // every issue.
            if (__result <= 0) return;
            int suppressed = 0;
            // Counts issues from the same two groups that HeroIssuePatch hides: suppressed
            // notables, and caravan issues on clients.
            foreach (var kv in __instance.Issues)
            {
                if (kv.Value == null) continue;
                if (!QuestSyncBehavior.SuppressedNotableIds.Contains(kv.Key.StringId)
                    && !(CoopSession.IsClient && CaravanIssueMatcher.IsCaravanIssue(kv.Value)))
                    continue;
                // Issues already being solved, located elsewhere, with an existing quest object,
                // or failing their stay-alive check are skipped, so only open issues in this
                // settlement are subtracted.
                bool alreadySolving = kv.Value.IsSolvingWithAlternative
                    || kv.Value.IsSolvingWithLordSolution
                    || kv.Value.IsSolvingWithQuest;
                // An issue is local if its settlement is this one or its owner is currently inside
                // it.
                bool belongsToThisSettlement = kv.Value.IssueSettlement == settlement
                    || kv.Value.IssueOwner?.CurrentSettlement == settlement;
                if (alreadySolving || !belongsToThisSettlement) continue;
                if (kv.Value.IssueQuest != null) continue;
                if (!kv.Value.IssueStayAliveConditions()) continue;
                suppressed++;
            }
            // Clamped at zero: a native result of 2 with 3 matching suppressed issues gives 0, not
            // -1.
            __result = Math.Max(0, __result - suppressed);
        }
    }

    /// <summary>
    /// Marks the settlement nameplate quest state dirty on every Tick so
    /// hidden notables are filtered again.
    /// </summary>
    public static class SettlementNameplateForceDirtyPatch
    {
        /// <summary>
        /// Reflection handle to the view model's private dirty flag; it stays null until TryApply
        /// finds it, and Prefix then does nothing.
        /// </summary>
        private static FieldInfo? _areQuestsDirtyField;

        /// <summary>
        /// Patched manually: the view model type is found by full name across every loaded
        /// assembly. Returns false, leaving Tick unpatched, if the type, field or Tick method is
        /// missing or patching throws.
        /// </summary>
        public static bool TryApply(Harmony harmony)
        {
            try
            {
                var vmType = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a =>
                    {
                        // When some types of an assembly fail to load, the ones that did load are
                        // still searched; OfType drops the null entries.
                        try { return a.GetTypes(); }
                        catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>(); }
                    })
                    .FirstOrDefault(t => t.FullName == "SandBox.ViewModelCollection.Nameplate.SettlementNameplateEventsVM");
                if (vmType == null)
                    return false;

                _areQuestsDirtyField = AccessTools.Field(vmType, "_areQuestsDirty");
                if (_areQuestsDirtyField == null)
                    return false;

                var tick = AccessTools.Method(vmType, "Tick");
                if (tick == null)
                    return false;

                // Prefix is private, so it is found with NonPublic binding flags.
                var pre = new HarmonyMethod(typeof(SettlementNameplateForceDirtyPatch)
                    .GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)!);
                harmony.Patch(tick, prefix: pre);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Raising the flag before each Tick makes the view model recompute quest markers, so a
        /// notable newly added to the suppressed set loses its marker without any other trigger.
        /// </summary>
        private static void Prefix(object __instance)
        {
            if (!CoopSession.IsClient && !CoopSession.IsHost) return;
            _areQuestsDirtyField?.SetValue(__instance, true);
        }
    }

    /// <summary>
    /// Clears the quest state shown for notables whose issue our partner solves
    /// or that clients cannot take.
    /// </summary>
    [HarmonyPatch(typeof(CampaignUIHelper), nameof(CampaignUIHelper.GetQuestStateOfHero))]
    public static class GetQuestStateOfHeroPatch
    {
        private static void Postfix(
            Hero queriedHero,
            ref List<ValueTuple<CampaignUIHelper.IssueQuestFlags, TaleWorlds.Localization.TextObject, TaleWorlds.Localization.TextObject>> __result)
        {
            if (!CoopSession.IsClient && !CoopSession.IsHost) return;
            bool clearState = false;
            // Only clients hide caravan issues, matching HeroIssuePatch; the host keeps their
            // quest state.
            if (CoopSession.IsClient)
            {
                // Read directly from IssueManager instead of through Hero.Issue, because on
                // clients the patched getter already returns null for caravan issues.
                clearState = Campaign.Current?.IssueManager != null
                    && Campaign.Current.IssueManager.Issues.TryGetValue(queriedHero, out var issue)
                    && CaravanIssueMatcher.IsCaravanIssue(issue);
            }

            // Emptying the list in place leaves the UI with no quest state for this hero.
            if (clearState || QuestSyncBehavior.SuppressedNotableIds.Contains(queriedHero.StringId))
                __result.Clear();
        }
    }

    /// <summary>
    /// Blocks starting a quest from a notable whose issue our partner already
    /// accepted or that clients cannot take.
    /// </summary>
    [HarmonyPatch(typeof(IssueManager), nameof(IssueManager.StartIssueQuest))]
    public static class StartIssueQuestPatch
    {
        private static bool Prefix(Hero issueOwner, ref bool __result)
        {
            if (!CoopSession.IsClient && !CoopSession.IsHost) return true;
            // A null owner is left to the native method.
            if (issueOwner == null) return true;

            // The caravan check runs first on clients, so its message wins when a notable is both
            // a caravan issue owner and suppressed.
            if (CoopSession.IsClient
                && Campaign.Current?.IssueManager != null
                && Campaign.Current.IssueManager.Issues.TryGetValue(issueOwner, out var issue)
                && CaravanIssueMatcher.IsCaravanIssue(issue))
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[Co-op] {issueOwner.Name}'s quest is not supported for clients yet.",
                    Colors.Red));
                // Returning false skips the native StartIssueQuest, and __result reports the start
                // as failed.
                __result = false;
                return false;
            }

            if (QuestSyncBehavior.SuppressedNotableIds.Contains(issueOwner.StringId))
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[Co-op] {issueOwner.Name}'s quest is no longer available — your partner already accepted it.",
                    Colors.Red));
                __result = false;
                return false;
            }
            return true;
        }
    }
}
