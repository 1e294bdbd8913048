// Stand-in for the game's API: the war and peace decisions of a kingdom and the peace offers to the player.
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Election;

namespace TaleWorlds.CampaignSystem.Overlay
{
    /// <summary>Whether a kingdom declares war on a faction.</summary>
    public class DeclareWarDecision : KingdomDecision
    {
        public DeclareWarDecision(Clan proposerClan, IFaction factionToDeclareWarOn) : base(proposerClan)
        {
            FactionToDeclareWarOn = factionToDeclareWarOn;
        }

        public class DeclareWarDecisionOutcome : DecisionOutcome
        {
            public DeclareWarDecisionOutcome(bool shouldWarBeDeclared) { ShouldWarBeDeclared = shouldWarBeDeclared; }
            public bool ShouldWarBeDeclared { get; private set; }
        }

        public IFaction FactionToDeclareWarOn { get; private set; }

        public override IEnumerable<DecisionOutcome> DetermineInitialCandidates()
        {
            yield return new DeclareWarDecisionOutcome(true);
            yield return new DeclareWarDecisionOutcome(false);
        }

        public override float DetermineSupport(Clan clan, DecisionOutcome possibleOutcome) =>
            possibleOutcome is DeclareWarDecisionOutcome outcome && outcome.ShouldWarBeDeclared ? 1f : 0f;

        public override void ApplyChosenOutcome(DecisionOutcome chosenOutcome)
        {
            if (chosenOutcome is DeclareWarDecisionOutcome outcome && outcome.ShouldWarBeDeclared)
                DeclareWarAction.ApplyByKingdomDecision(Kingdom, FactionToDeclareWarOn);
        }
    }

    /// <summary>Whether a kingdom makes peace with a faction.</summary>
    public class MakePeaceKingdomDecision : KingdomDecision
    {
        public MakePeaceKingdomDecision(Clan proposerClan, IFaction factionToMakePeaceWith) : base(proposerClan)
        {
            FactionToMakePeaceWith = factionToMakePeaceWith;
        }

        public class MakePeaceDecisionOutcome : DecisionOutcome
        {
            public MakePeaceDecisionOutcome(bool shouldPeaceBeDeclared) { ShouldPeaceBeDeclared = shouldPeaceBeDeclared; }
            public bool ShouldPeaceBeDeclared { get; private set; }
        }

        public IFaction FactionToMakePeaceWith { get; private set; }
        public int DailyTributeToBePaid { get; private set; }
        public int DailyTributeDuration { get; private set; }

        public override IEnumerable<DecisionOutcome> DetermineInitialCandidates()
        {
            yield return new MakePeaceDecisionOutcome(true);
            yield return new MakePeaceDecisionOutcome(false);
        }

        public override float DetermineSupport(Clan clan, DecisionOutcome possibleOutcome) =>
            possibleOutcome is MakePeaceDecisionOutcome outcome && outcome.ShouldPeaceBeDeclared ? 1f : 0f;

        public override void ApplyChosenOutcome(DecisionOutcome chosenOutcome)
        {
            if (chosenOutcome is MakePeaceDecisionOutcome outcome && outcome.ShouldPeaceBeDeclared)
                MakePeaceAction.ApplyByKingdomDecision(Kingdom, FactionToMakePeaceWith, DailyTributeToBePaid, DailyTributeDuration);
        }
    }

    /// <summary>A peace offer to the player's kingdom from an opponent.</summary>
    public class PeaceOfferCampaignBehavior : CampaignBehaviorBase
    {
        private IFaction _opponentFaction;

        private void AcceptPeaceOffer()
        {
            if (_opponentFaction == null || Clan.PlayerClan?.MapFaction == null) return;
            MakePeaceAction.Apply(Clan.PlayerClan.MapFaction, _opponentFaction);
            _opponentFaction = null;
        }
    }
}
