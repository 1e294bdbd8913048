/*
 * Turns two native caravan actions on a client into requests to the host. Forming a caravan from
 * the magistrate conversation first computes the caravan type, forming cost and party template
 * locally. If ClientCaravanCreationBehavior accepts the intent, the native creation is skipped.
 * Any missing context, missing template or failed send lets the native code run instead.
 * Destroying a party is skipped only when the same behavior accepts a disband request for that
 * party.
 */
using Diagnostics;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Conversation;
using TaleWorlds.CampaignSystem.LogEntries;
using TaleWorlds.CampaignSystem.Overlay;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.Patches
{
    [HarmonyPatch(typeof(CaravanConversationsCampaignBehavior), "conversation_magistrate_form_a_caravan_accept_on_consequence")]
    internal static class ClientCaravanConversationCreationPatch
    {
        /// <summary>
        /// Reads the behavior's private selected-type field. It is read through a field reference,
        /// so the value is the one the conversation has just set on this instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<CaravanConversationsCampaignBehavior, int> SelectedCaravanTypeRef =
            AccessTools.FieldRefAccess<CaravanConversationsCampaignBehavior, int>("_selectedCaravanType");

        private static bool Prefix(CaravanConversationsCampaignBehavior __instance)
        {
            // Returning true lets the native consequence create the caravan locally, unchanged.
            if (!ClientCaravanCreationBehavior.IsClientCaravanIntentSupported())
            {
                return true;
            }

            CharacterObject leaderCharacter = ConversationSentence.SelectedRepeatObject as CharacterObject;
            Settlement fromSettlement = Settlement.CurrentSettlement;
            if (leaderCharacter?.HeroObject == null || fromSettlement == null)
            {
                DiagnosticLog2.Log(
                    $"[CLIENT CARAVAN] ConversationFallback reason=missing-context " +
                    $"leader={leaderCharacter?.StringId ?? "none"} settlement={fromSettlement?.StringId ?? "none"}");
                return true;
            }

            // A selected type of 1 marks the master-only variant, and whether the settlement has a
            // port sets the second flag. The cost model receives both flags as they are, while the
            // template lookup receives the negated port flag as its third argument.
            int selectedType = (int)SelectedCaravanTypeRef(__instance);
            bool isCaravanWithCaravanMasterOnly = selectedType == 1;
            bool isCaravanWithCaravanMaster = fromSettlement.HasPort;
            int expense = Campaign.Current.Models.CaravanModel.GetCaravanFormingCost(isCaravanWithCaravanMasterOnly, isCaravanWithCaravanMaster);
            PartyTemplateObject template = Helpers.CaravanHelper.GetRandomCaravanTemplate(
                fromSettlement.Culture,
                isCaravanWithCaravanMasterOnly,
                !isCaravanWithCaravanMaster);

            // No template means there is nothing to send, so the native path runs and its own
            // handling applies.
            if (template == null)
            {
                DiagnosticLog2.Log(
                    $"[CLIENT CARAVAN] ConversationFallback reason=template-missing " +
                    $"leader={leaderCharacter.HeroObject.StringId} settlement={fromSettlement.StringId}");
                return true;
            }

            if (!ClientCaravanCreationBehavior.TrySendClientCaravanIntent(
                leaderCharacter,
                fromSettlement,
                template,
                isCaravanWithCaravanMasterOnly,
                isCaravanWithCaravanMaster,
                expense))
            {
                // A rejected send also falls back to native creation, so the player's choice is
                // not lost.
                return true;
            }

            // The host owns the party id, job/logs, and the single CaravanAddedEvent.
            return false;
        }
    }

    [HarmonyPatch(typeof(DestroyPartyAction), "ApplyInternal")]
    internal static class ClientCaravanDisbandPatch
    {
        private static bool Prefix(PartyBase destroyerParty, MobileParty destroyedParty)
        {
            // The native destroy runs unless the disband request was accepted. A true result from
            // TryRequestClientCaravanDisband becomes a false return here, which makes Harmony skip
            // ApplyInternal.
            return !ClientCaravanCreationBehavior.TryRequestClientCaravanDisband(destroyedParty, "client-native-destroy");
        }
    }
}
