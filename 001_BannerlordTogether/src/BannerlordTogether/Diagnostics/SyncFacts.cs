/*
 * Carries the boolean inputs for SyncPolicy.Evaluate, so the policy reads no game state itself.
 * Every flag defaults to false, so a default instance is denied as not-client. IsClient,
 * HasHostSnapshot, IsTrackedLord, HasHero and one of the activity flags must be true.
 * IsBattleGuardExempt only lifts the battle check, and every other flag denies when true.
 */
namespace BannerlordTogether.Diagnostics
{
    internal struct SyncFacts
    {
        public bool IsClient { get; set; }
        public bool HasHostSnapshot { get; set; }
        public bool IsTrackedLord { get; set; }
        public bool IsWorldPartyBound { get; set; }
        public bool IsMainParty { get; set; }
        public bool IsGhostOrCoop { get; set; }
        public bool HasHero { get; set; }
        public bool IsHeroOnHost { get; set; }
        public bool IsPartyOnHost { get; set; }
        public bool HasPendingUpsert { get; set; }
        public bool HasPendingRemove { get; set; }
        public bool IsLocallyActive { get; set; }
        public bool IsRemotelyActive { get; set; }
        public bool IsSettlement { get; set; }
        public bool IsMapEvent { get; set; }
        public bool IsMapEventSide { get; set; }
        public bool IsInBattle { get; set; }
        public bool IsInBattleSide { get; set; }
        public bool IsBattleGuardExempt { get; set; }
        public bool IsArmy { get; set; }
        public bool IsAttached { get; set; }
        public bool IsAttachedSide { get; set; }
        public bool IsBesiegerCamp { get; set; }
    }
}
