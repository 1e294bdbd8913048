/*
 * Declares the shared static state of the partial BattleJoinStateFixture class: flags, counters
 * and timers, references to campaign objects such as a workshop, settlement, clan and kingdom,
 * fields that hold earlier values of those objects, string identifiers for a battle and its
 * parties, and string-keyed dictionaries and sets. Because every field is static, one copy is
 * shared by all parts of the partial class for the life of the process. Apart from creating the
 * empty collections, the only initializer that does real work is the reflection lookup for the
 * crafting field, which runs once when the type is initialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BannerlordTogether.Marriage;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        private static bool hasPendingUpdate;
        private static int snapshotSequence;
        private static int lastIndex;
        /// <summary>
        /// BasePriceScale and BaseCostScale are both 20 and MinimumMultiplier is 2; as const fields
        /// their values are copied into each place that uses them.
        /// </summary>
        private const float BasePriceScale = 20f;
        private const float BaseCostScale = 20f;
        private const float MinimumMultiplier = 2f;
        private static bool driverArmed;
        private static float driverSecondsLeft;
        private static float accumulatedTime;
        private static int itemCount;
        /// <summary>
        /// Has no initializer, so it is null until a Random instance is assigned.
        /// </summary>
        private static Random driverRandom;
        private static SpouseMigrationResult stockData;
        private static bool isInitialized;
        private static PreflightPlan context;
        private static PreflightNotice handler;
        private static bool isPaused;
        private static LeaveDecision productionData;
        private static LeavePreview orderData;
        private static bool workshopFixtureActive;
        private static Workshop fixtureWorkshop;
        private static Hero fixtureWorkshopOwner;
        private static WorkshopType fixtureWorkshopType;
        private static int fixtureWorkshopCapital;
        private static int goldBeforeSale;
        private static int goldAfterSale;
        private static int queueLength;
        private static bool hasBuyer;
        private static int capacity;
        private static int capitalAfter;
        private static int dayCounter;
        private static int incomeAfter;
        private static bool fiefFixtureActive;
        private static Settlement fiefSettlement;
        private static Clan clan;
        private static Hero fiefPreviousGovernor;
        private static bool fiefNativeAction;
        private static Settlement lastSettlement;
        private static Clan previousClan;
        private static Hero previousOwner;
        private static bool kingdomFixtureActive;
        private static Kingdom fixtureKingdom;
        private static Kingdom previousKingdom;
        private static Clan partnerClan;
        private static bool isSuspended;
        private static int previousMercenaryMultiplier;
        /// <summary>
        /// CampaignTime is a struct, so these two fields start at its default value rather than
        /// null.
        /// </summary>
        private static CampaignTime previousStayUntil;
        private static CampaignTime endTime;
        private static float previousInfluence;
        private static uint previousColor;
        private static uint previousColor2;
        private static bool canBuild;
        private static bool canSell;
        private static int maxLevel;
        /// <summary>
        /// The three constants are consecutive: HashMaskB is HashMaskA plus 1 and BadStateBattleId
        /// is HashMaskA plus 2, so all three are distinct uint values.
        /// </summary>
        private const uint HashMaskA = 3806658561u;
        private const uint HashMaskB = 3806658562u;
        private const uint BadStateBattleId = 3806658563u;
        /// <summary>
        /// Starts at 0, which equals none of the three constants above.
        /// </summary>
        private static uint activeBattleId;
        private static bool fixtureLoaded;
        private static int fixtureMemberBefore;
        private static int fixturePrisonerBefore;
        private static int fixtureMemberCount;
        private static int fixturePrisonerCount;
        private static int maxStock;
        private static int minStock;
        /// <summary>
        /// These string fields start as empty strings rather than null, so reading their Length or
        /// concatenating them does not throw before they are first set.
        /// </summary>
        private static string battleId = "";
        private static string fixtureMemberStringId = "";
        private static string fixturePrisonerStringId = "";
        private static string attackerPartyId = "";
        private static string defenderPartyId = "";
        private static string extraAttackerPartyId = "";
        private static string fixtureMemberId = "";
        private static string fixtureRole = "";
        private static string fixtureStatus = "";
        private static bool kingdomStateMatches;
        private static bool kingdomRulingMatches;
        private static string fiefFixtureSummary = "";
        private static string workshopFixtureSummary = "";
        private static string tickSummary = "";
        /// <summary>
        /// Has no initializer, so it holds DateTime.MinValue until assigned.
        /// </summary>
        private static DateTime _localArmySiegeMenuInvariantDataLoggedUtc;
        private static string _localCompanionRosterBaselineSignature = "";
        private static string _localCompanionRosterStatusBaselineSignature = "";
        /// <summary>
        /// Every keyed collection here uses StringComparer.Ordinal, so keys match by exact
        /// characters, case-sensitively and independent of the current culture; for example, "Hero"
        /// and "hero" are two different keys.
        /// </summary>
        private static readonly Dictionary<string, int> _localMainHeroGoldBaselineOverrides = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _localCompanionRosterBaselineOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _localCompanionRosterStatusBaselineOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Being readonly fixes only the dictionary reference; entries can still be added, replaced
        /// and removed.
        /// </summary>
        private static readonly Dictionary<string, CachedEntry> baselineEntries = new Dictionary<string, CachedEntry>(StringComparer.Ordinal);
        private static readonly Dictionary<string, CachedEntry> lastEntries = new Dictionary<string, CachedEntry>(StringComparer.Ordinal);
        private static readonly Dictionary<string, PartySampleState> lastSnapshots = new Dictionary<string, PartySampleState>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> mapEventSideOpponents = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Adding a string that a set already contains returns false and leaves the set unchanged,
        /// so each distinct string is stored once.
        /// </summary>
        private static readonly HashSet<string> initializedLogKeys = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> emittedBatchKeys = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> clearedLogKinds = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> emittedLogLines = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The crafting behavior's map of opened pieces per template, found by its type.
        /// </summary>
        private static readonly FieldInfo craftingPiecesField = typeof(CraftingCampaignBehavior)
            .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .FirstOrDefault(field => field.FieldType == typeof(Dictionary<CraftingTemplate, List<CraftingPiece>>));
    }
}
