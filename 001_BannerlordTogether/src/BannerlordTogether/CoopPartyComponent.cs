/*
 * Supplies a party component whose owner is always the player's main hero and whose home
 * settlement is whatever Settlement.GetFirst returns.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether;

public class CoopPartyComponent : PartyComponent
{
    public override Hero PartyOwner => Hero.MainHero;
    public override TextObject Name => new TextObject("{=!}[OldGhost]");
    public override Settlement HomeSettlement => Settlement.GetFirst;

    /// <summary>
    /// Returning null leaves this component without a default banner of its own.
    /// </summary>
    public override Banner GetDefaultComponentBanner() => null;
}
