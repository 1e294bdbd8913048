// Stand-in for the game's API: stances between factions, kingdom policies and kingdom decisions.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem.Election
{
    /// <summary>The stance between two factions: war or peace, with the tribute one pays the other.</summary>
    public class StanceLink
    {
        private int _dailyTributeFrom1To2;

        public StanceLink(IFaction faction1, IFaction faction2)
        {
            Faction1 = faction1;
            Faction2 = faction2;
        }

        public IFaction Faction1 { get; private set; }
        public IFaction Faction2 { get; private set; }
        public bool IsAtWar { get; set; }
        public bool IsAllied { get; set; }
        public bool IsAtConstantWar { get; set; }
        public int DailyTributeInstallments { get; private set; }

        /// <summary>The tribute the faction pays each day (negative when it receives it).</summary>
        public int GetDailyTributeToPay(IFaction faction)
        {
            if (DailyTributeInstallments <= 0) return 0;
            return faction == Faction1 ? _dailyTributeFrom1To2 : faction == Faction2 ? -_dailyTributeFrom1To2 : 0;
        }

        public void SetDailyTributePaid(IFaction payer, int dailyTribute, int installments) => SetDailyTribute(payer, dailyTribute, installments);

        public void SetDailyTribute(IFaction payer, int dailyTribute, int installments)
        {
            _dailyTributeFrom1To2 = payer == Faction2 ? -dailyTribute : dailyTribute;
            DailyTributeInstallments = installments;
        }
    }

    /// <summary>A kingdom policy.</summary>
    public class PolicyObject : MBObjectBase
    {
        /// <summary>The policies registered with the object manager.</summary>
        public static MBReadOnlyList<PolicyObject> All => MBObjectManager.Instance?.GetObjectTypeList<PolicyObject>() ?? new MBReadOnlyList<PolicyObject>();

        public TextObject Name { get; set; }
    }

    /// <summary>An outcome of a kingdom decision.</summary>
    public abstract class DecisionOutcome
    {
    }

    /// <summary>A clan's support in a kingdom decision.</summary>
    public class Supporter
    {
        public enum SupportWeights
        {
            Choose,
        }

        public Supporter(Clan clan) { Clan = clan; }

        public Clan Clan { get; private set; }
        public Hero Name => Clan?.Leader;
    }

    /// <summary>A decision a kingdom's clans vote on.</summary>
    public abstract class KingdomDecision
    {
        protected KingdomDecision(Clan proposerClan)
        {
            ProposerClan = proposerClan;
            Kingdom = proposerClan?.Kingdom;
            TriggerTime = CampaignTime.Now;
        }

        public Clan ProposerClan { get; private set; }
        public Kingdom Kingdom { get; protected set; }
        public CampaignTime TriggerTime { get; private set; }

        /// <summary>The clans of the kingdom that vote.</summary>
        public IEnumerable<Supporter> DetermineSupporters()
        {
            if (Kingdom == null) yield break;
            foreach (Clan clan in Kingdom.Clans)
                if (!clan.IsEliminated && !clan.IsUnderMercenaryService) yield return new Supporter(clan);
        }

        public abstract IEnumerable<DecisionOutcome> DetermineInitialCandidates();
        public abstract float DetermineSupport(Clan clan, DecisionOutcome possibleOutcome);
        public abstract void ApplyChosenOutcome(DecisionOutcome chosenOutcome);
    }

    /// <summary>Who gets a settlement the kingdom took.</summary>
    public class SettlementClaimantDecision : KingdomDecision
    {
        public class ClanAsDecisionOutcome : DecisionOutcome
        {
            public ClanAsDecisionOutcome(Clan clan) { Clan = clan; }
            public Clan Clan { get; private set; }
        }

        public SettlementClaimantDecision(Clan proposerClan, Settlement settlement, Hero capturerHero, Clan clanToExclude) : base(proposerClan)
        {
            Settlement = settlement;
            CapturerHero = capturerHero;
            ClanToExclude = clanToExclude;
            Kingdom = proposerClan?.Kingdom ?? settlement?.OwnerClan?.Kingdom;
        }

        public Settlement Settlement { get; private set; }
        public Hero CapturerHero { get; private set; }
        public Clan ClanToExclude { get; private set; }

        public override IEnumerable<DecisionOutcome> DetermineInitialCandidates()
        {
            if (Kingdom == null) yield break;
            foreach (Clan clan in Kingdom.Clans)
                if (clan != ClanToExclude && !clan.IsEliminated && !clan.IsUnderMercenaryService) yield return new ClanAsDecisionOutcome(clan);
        }

        /// <summary>A clan supports its own claim.</summary>
        public override float DetermineSupport(Clan clan, DecisionOutcome possibleOutcome) =>
            possibleOutcome is ClanAsDecisionOutcome outcome && outcome.Clan == clan ? 1f : 0f;

        public override void ApplyChosenOutcome(DecisionOutcome chosenOutcome)
        {
            if (chosenOutcome is ClanAsDecisionOutcome outcome && outcome.Clan?.Leader != null)
                Actions.ChangeOwnerOfSettlementAction.ApplyByDefault(outcome.Clan.Leader, Settlement);
        }
    }

    /// <summary>The alliances between kingdoms.</summary>
    public interface IAllianceCampaignBehavior
    {
    }
}
