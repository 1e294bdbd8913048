/*
 * Decides whether a co-op session should refuse to open a siege or encounter menu, or an encounter
 * menu right after a settlement battle, by checking that the campaign's native state still backs
 * that menu. CaptureMenuState gathers main party, player encounter, player siege and current
 * settlement facts into an immutable MenuGuardState. It reads the riskier static properties
 * through helpers that turn exceptions into null. The ShouldBlock methods then read only that
 * snapshot plus their arguments and return true with a short reason code when the menu lacks
 * anchors. They always hand back the snapshot so callers can log it through ToString.
 */
using System;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Siege;

namespace Authority
{
    /// <summary>
    /// Immutable snapshot of menu and party state at one moment. String ids use "" for absent
    /// values, and each bool records whether a native object existed at capture time.
    /// </summary>
    internal readonly struct MenuGuardState
    {
        public readonly string TargetMenuId;
        public readonly string SourceMenuId;
        public readonly string CurrentMenuId;
        public readonly string MainPartyId;
        public readonly string MainPartyMapEvent;
        public readonly string MainPartySettlementId;
        public readonly string MainPartyBesiegedId;
        public readonly string BesiegerCampId;
        public readonly string CurrentSettlementId;
        public readonly string EncounterSettlementId;
        public readonly string EncounteredPartyId;
        public readonly string EncounteredMapEventType;
        public readonly string EncounteredSiegeSettlementId;
        public readonly string PlayerSiegeSettlementId;
        public readonly bool HasEncounter;
        public readonly bool HasEncounterBattle;
        public readonly bool HasMainMapEvent;
        public readonly bool IsCoherentPlayerSiege;
        public readonly bool IsCurrentSettlementSiegeMatch;
        public readonly bool HasMission;
        public readonly bool HasSimulation;
        /// <summary>
        /// Arguments map one to one, in order, onto the fields below. mainMapEvent_nonNull feeds
        /// HasMainMapEvent.
        /// </summary>
        public MenuGuardState(string target,
            string source,
            string currentMenu,
            string main,
            string mainMapEvent,
            string mainMapSettlement,
            string mainBesieged,
            string camp,
            string currentSettlement,
            string encounterSettlement,
            string encountered,
            string encounteredMapEvent,
            string encounteredSiege,
            string playerSiege,
            bool encounter,
            bool encounterBattle,
            bool mainMapEvent_nonNull,
            bool coherentPlayerSiege,
            bool currentSettlementSiegeMatch,
            bool mission,
            bool simulation)
        {
            TargetMenuId = target;
            SourceMenuId = source;
            CurrentMenuId = currentMenu;
            MainPartyId = main;
            MainPartyMapEvent = mainMapEvent;
            MainPartySettlementId = mainMapSettlement;
            MainPartyBesiegedId = mainBesieged;
            BesiegerCampId = camp;
            CurrentSettlementId = currentSettlement;
            EncounterSettlementId = encounterSettlement;
            EncounteredPartyId = encountered;
            EncounteredMapEventType = encounteredMapEvent;
            EncounteredSiegeSettlementId = encounteredSiege;
            PlayerSiegeSettlementId = playerSiege;
            HasEncounter = encounter;
            HasEncounterBattle = encounterBattle;
            HasMainMapEvent = mainMapEvent_nonNull;
            IsCoherentPlayerSiege = coherentPlayerSiege;
            IsCurrentSettlementSiegeMatch = currentSettlementSiegeMatch;
            HasMission = mission;
            HasSimulation = simulation;
        }

        /// <summary>
        /// Single-line log form. Empty ids print as "none" and bools print as True or False.
        /// </summary>
        public override string ToString()
        {
            return "target=" + MenuGuard.ValueOrNone(TargetMenuId)
                + " source=" + MenuGuard.ValueOrNone(SourceMenuId)
                + " currentMenu=" + MenuGuard.ValueOrNone(CurrentMenuId)
                + " main=" + MenuGuard.ValueOrNone(MainPartyId)
                + " mainMapEvent=" + MenuGuard.ValueOrNone(MainPartyMapEvent)
                + " mainMapSettlement=" + MenuGuard.ValueOrNone(MainPartySettlementId)
                + " mainBesieged=" + MenuGuard.ValueOrNone(MainPartyBesiegedId)
                + " camp=" + MenuGuard.ValueOrNone(BesiegerCampId)
                + " currentSettlement=" + MenuGuard.ValueOrNone(CurrentSettlementId)
                + " encounterSettlement=" + MenuGuard.ValueOrNone(EncounterSettlementId)
                + " encountered=" + MenuGuard.ValueOrNone(EncounteredPartyId)
                + " encounteredMapEvent=" + MenuGuard.ValueOrNone(EncounteredMapEventType)
                + " encounteredSiege=" + MenuGuard.ValueOrNone(EncounteredSiegeSettlementId)
                + " playerSiege=" + MenuGuard.ValueOrNone(PlayerSiegeSettlementId)
                + " " + string.Format("encounter={0} encounterBattle={1} mainMapEvent={2} ", HasEncounter, HasEncounterBattle, HasMainMapEvent)
                + string.Format("coherentPlayerSiege={0} currentSettlementSiegeMatch={1} ", IsCoherentPlayerSiege, IsCurrentSettlementSiegeMatch)
                + string.Format("mission={0} simulation={1}", HasMission, HasSimulation);
        }
    }

    internal static class MenuGuard
    {
        internal const string PostSiegeMenuGuardTag = "[POST-SIEGE MENU GUARD]";

        /// <summary>
        /// Ordinal, case-sensitive match on exactly four menu ids. Null matches none of them.
        /// </summary>
        internal static bool IsSiegeOrEncounterMenu(string menuId)
        {
            return string.Equals(menuId, "menu_siege_strategies", StringComparison.Ordinal)
                || string.Equals(menuId, "encounter_meeting", StringComparison.Ordinal)
                || string.Equals(menuId, "encounter", StringComparison.Ordinal)
                || string.Equals(menuId, "join_encounter", StringComparison.Ordinal);
        }

        /// <summary>
        /// No string field is left null, because each id falls back to "" when its object is
        /// missing. targetMenuId and source are only recorded here; the checks themselves do not
        /// use them.
        /// </summary>
        internal static MenuGuardState CaptureMenuState(string targetMenuId, string source)
        {
            var main = TaleWorlds.CampaignSystem.Party.MobileParty.MainParty;
            var mainMapEvent = main?.MapEvent;
            var playerSiege = GetPlayerSiegeEvent();
            var currentSettlement = GetCurrentSettlement();
            var encounterSettlement = GetEncounterSettlement();
            var encountered = GetEncounteredParty();
            var encounteredMapEvent = encountered?.MapEvent;
            // Takes the encountered party's siege from its besieger camp first, then from the
            // settlement it besieges, then from the settlement it is in.
            var encounteredSiege = encountered?.BesiegerCamp?.SiegeEvent ?? encountered?.BesiegedSettlement?.SiegeEvent ?? encountered?.CurrentSettlement?.SiegeEvent;
            bool playerSiege_ = IsCoherentSiege(playerSiege);
            // True only when both sieges exist and are the same object. Two null sieges do not
            // count as a match.
            bool currentSettlementSiegeMatch = currentSettlement?.SiegeEvent != null && playerSiege != null && currentSettlement.SiegeEvent == playerSiege;
            return new MenuGuardState(
                targetMenuId ?? "",
                source ?? "",
                TaleWorlds.CampaignSystem.Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "",
                main?.StringId ?? "",
                mainMapEvent != null ? mainMapEvent.EventType.ToString() : "",
                mainMapEvent?.MapEventSettlement?.StringId ?? "",
                main?.BesiegedSettlement?.StringId ?? "",
                main?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
                currentSettlement?.StringId ?? "",
                encounterSettlement?.StringId ?? "",
                encountered?.StringId ?? "",
                encounteredMapEvent != null ? encounteredMapEvent.EventType.ToString() : "",
                encounteredSiege != null ? encounteredSiege.BesiegedSettlement?.StringId ?? "" : "",
                playerSiege != null ? playerSiege.BesiegedSettlement?.StringId ?? "" : "",
                TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.Current != null,
                GetEncounteredBattle() != null,
                mainMapEvent != null,
                playerSiege_,
                currentSettlementSiegeMatch,
                TaleWorlds.MountAndBlade.Mission.Current != null,
                TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.CurrentBattleSimulation != null);
        }

        /// <summary>
        /// Snapshot and reason are assigned before any early return, so every caller gets them.
        /// Returns true only when all of these hold: the session is active and has a main party;
        /// the caller flags an encounter menu; no main map event, encounter battle, mission or
        /// simulation is running; the native siege settlement has no unfinalized siege map event;
        /// no settlement or siege anchor exists; and something still points at an encounter.
        /// </summary>
        internal static bool ShouldBlockRecentSettlementBattle(bool encounterMenu, string menuId, TaleWorlds.CampaignSystem.Party.MobileParty encountered, TaleWorlds.CampaignSystem.Settlements.Settlement nativeSiegeSettlement, string source, out string reason, out MenuGuardState snapshot)
        {
            // The target is left empty here, and menuId is checked directly further down instead.
            snapshot = CaptureMenuState("", source);
            reason = "";

            if (!BannerlordTogether.CoopSession.IsActive || TaleWorlds.CampaignSystem.Party.MobileParty.MainParty == null) return false;
            if (!encounterMenu) return false;
            if (snapshot.HasMainMapEvent || snapshot.HasEncounterBattle || snapshot.HasMission || snapshot.HasSimulation) return false;

            // A live, unfinalized siege battle at the given settlement is a real anchor, so the
            // menu is allowed.
            if (nativeSiegeSettlement?.Party?.MapEvent != null
                && !nativeSiegeSettlement.Party.MapEvent.IsFinalized
                && nativeSiegeSettlement.Party.MapEvent.EventType == TaleWorlds.CampaignSystem.MapEvents.MapEvent.BattleTypes.Siege)
            {
                return false;
            }

            // Any settlement anchor or coherent player siege means native state backs the menu.
            if (!string.IsNullOrEmpty(snapshot.CurrentSettlementId)
                || !string.IsNullOrEmpty(snapshot.EncounterSettlementId)
                || snapshot.IsCoherentPlayerSiege
                || snapshot.IsCurrentSettlementSiegeMatch)
            {
                return false;
            }

            // With no encountered party, no recorded encountered id and no menu id, there is
            // nothing to block.
            if (encountered == null && string.IsNullOrEmpty(snapshot.EncounteredPartyId) && string.IsNullOrEmpty(menuId))
            {
                return false;
            }

            reason = "recent-settlement-battle-no-native-anchors";
            return true;
        }

        /// <summary>
        /// Runs only in an active session for one of the four siege or encounter menus. It never
        /// blocks while a main map event, mission or simulation exists. Unlike the
        /// settlement-battle check, an encounter battle alone does not stop it.
        /// </summary>
        internal static bool ShouldBlockStaleMenu(string targetMenuId, string source, out string reason, out MenuGuardState snapshot)
        {
            snapshot = CaptureMenuState(targetMenuId, source);
            reason = "";
            if (!BannerlordTogether.CoopSession.IsActive || !IsSiegeOrEncounterMenu(targetMenuId)) return false;
            if (snapshot.HasMainMapEvent || snapshot.HasMission || snapshot.HasSimulation) return false;

            if (string.Equals(targetMenuId, "menu_siege_strategies", StringComparison.Ordinal))
            {
                // Example: BesiegerCampId "x" with no coherent player siege blocks. The same camp
                // with a coherent player siege and a current settlement does not. An empty camp id
                // never blocks on this path.
                bool coherentCampPath = !string.IsNullOrEmpty(snapshot.BesiegerCampId);
                bool hasSafeSiegeAnchor = snapshot.IsCoherentPlayerSiege
                    && (!string.IsNullOrEmpty(snapshot.CurrentSettlementId)
                        || !string.IsNullOrEmpty(snapshot.EncounterSettlementId)
                        || !string.IsNullOrEmpty(snapshot.MainPartyBesiegedId));
                if (coherentCampPath && !hasSafeSiegeAnchor)
                {
                    reason = "stale-besieger-camp-without-safe-siege-anchor";
                    return true;
                }
            }

            if (string.Equals(targetMenuId, "encounter_meeting", StringComparison.Ordinal)
                || string.Equals(targetMenuId, "encounter", StringComparison.Ordinal)
                || string.Equals(targetMenuId, "join_encounter", StringComparison.Ordinal))
            {
                // The helper sets reason only when it returns true; otherwise reason stays "".
                if (ShouldBlockIncoherentEncounter(snapshot, out reason))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Re-checks the target itself, so it can be called on any snapshot. Blocks when there is
        /// no current player encounter, or when there is one but neither an encountered party nor
        /// an encounter settlement is recorded.
        /// </summary>
        internal static bool ShouldBlockIncoherentEncounter(MenuGuardState snapshot, out string reason)
        {
            reason = "";

            if (!string.Equals(snapshot.TargetMenuId, "encounter_meeting", StringComparison.Ordinal)
                && !string.Equals(snapshot.TargetMenuId, "encounter", StringComparison.Ordinal)
                && !string.Equals(snapshot.TargetMenuId, "join_encounter", StringComparison.Ordinal))
            {
                return false;
            }

            if (!snapshot.HasEncounter)
            {
                reason = "incoherent-player-encounter-menu";
                return true;
            }

            bool hasCacheEncounter = !string.IsNullOrEmpty(snapshot.EncounterSettlementId);
            if (string.IsNullOrEmpty(snapshot.EncounteredPartyId)
                && !hasCacheEncounter)
            {
                reason = "incoherent-player-encounter-menu";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Null and "" both become "none", while a whitespace-only value is kept as is.
        /// </summary>
        internal static string ValueOrNone(string value)
        {
            return string.IsNullOrEmpty(value) ? "none" : value;
        }

        /// <summary>
        /// Each getter from here down wraps one static campaign property and returns null on any
        /// exception, so a partly torn-down campaign cannot stop a snapshot.
        /// </summary>
        private static TaleWorlds.CampaignSystem.Settlements.Settlement GetCurrentSettlement()
        {
            try
            {
                return TaleWorlds.CampaignSystem.Settlements.Settlement.CurrentSettlement;
            }
            catch
            {
                return null;
            }
        }

        private static TaleWorlds.CampaignSystem.Settlements.Settlement GetEncounterSettlement()
        {
            try
            {
                return PlayerEncounter.EncounterSettlement;
            }
            catch
            {
                return null;
            }
        }

        private static TaleWorlds.CampaignSystem.Party.MobileParty GetEncounteredParty()
        {
            try
            {
                return PlayerEncounter.EncounteredMobileParty;
            }
            catch
            {
                return null;
            }
        }

        private static TaleWorlds.CampaignSystem.MapEvents.MapEvent GetEncounteredBattle()
        {
            try
            {
                return TaleWorlds.CampaignSystem.Encounters.PlayerEncounter.EncounteredBattle;
            }
            catch
            {
                return null;
            }
        }

        private static TaleWorlds.CampaignSystem.Siege.SiegeEvent GetPlayerSiegeEvent()
        {
            try
            {
                return TaleWorlds.CampaignSystem.Siege.PlayerSiege.PlayerSiegeEvent;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A siege is coherent when its besieged settlement still points back to the same siege
        /// object. Null input or any exception gives false.
        /// </summary>
        private static bool IsCoherentSiege(TaleWorlds.CampaignSystem.Siege.SiegeEvent siege)
        {
            try
            {
                TaleWorlds.CampaignSystem.Settlements.Settlement settlement = siege?.BesiegedSettlement;
                return siege != null && settlement != null && settlement.SiegeEvent == siege;
            }
            catch
            {
                return false;
            }
        }
    }
}
