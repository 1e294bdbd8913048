/*
 * Decides whether the player's siege attack option in the campaign menu stays enabled, is greyed
 * out with a tooltip, or is hidden, and prepares the siege assault map event before the attack
 * goes ahead. The context checks read the current game menu id together with PlayerSiege,
 * PlayerEncounter and main-party state, and they find the settlement and battle through ordered
 * fallback chains. TryGetLiveSiegeStrategyAssaultBlock runs the blocking checks in a fixed order.
 * ApplyLiveSiegeStrategyAssaultGate turns its result into menu arguments.
 * TryPrepareLiveSiegeStrategyAssault runs the same block check, then either joins an AI-led
 * assault that is already running or starts a wall assault, and binds the main party to that
 * event. None of these methods keep state of their own; each call reads campaign globals afresh.
 */
using System;
using System.Linq;
using Diagnostics;
using TestCommands;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.Settlements;

namespace BannerlordTogether.SpNativeBattle
{
    public partial class SpNativeBattleBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// True only when the siege strategies menu is open and the player is the attacker of a
        /// settlement that is under siege. TryPrepareLiveSiegeStrategyAssault uses it to decide
        /// whether it must create and bind the assault itself.
        /// </summary>
        private static bool IsLiveSiegeStrategyMenuContext()
        {
            // If the campaign, menu context or menu is null, the comparison fails and the method
            // returns false.
            if (!string.Equals(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId, "menu_siege_strategies", StringComparison.Ordinal))
            {
                return false;
            }

            return PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement != null &&
                   PlayerSiege.PlayerSide == BattleSideEnum.Attacker;
        }

        private static bool IsLiveSiegeAssaultMenuContext()
        {
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            // Three menus count as assault context: the strategy menu, the encounter menu and the
            // after-attack continuation menu. Any other menu ends the check.
            if (!string.Equals(menuId, "menu_siege_strategies", StringComparison.Ordinal) &&
                !string.Equals(menuId, "encounter", StringComparison.Ordinal) &&
                !string.Equals(menuId, "continue_siege_after_attack", StringComparison.Ordinal))
            {
                return false;
            }

            Settlement settlement = ResolveLiveSiegeAssaultSettlement();
            // A null settlement also fails here, because `!= true` treats a null result the same
            // as false.
            if (settlement?.IsFortification != true)
            {
                return false;
            }

            MapEvent battle = ResolveLiveSiegeAssaultMapEvent(settlement);
            // Any one of three sources is enough to mark the player as attacker: the siege record,
            // the battle's player side or the main party's side. One unset source therefore does
            // not clear the flag.
            bool playerInvolved =
                PlayerSiege.PlayerSide == BattleSideEnum.Attacker ||
                battle?.PlayerSide == BattleSideEnum.Attacker ||
                MobileParty.MainParty?.Party?.Side == BattleSideEnum.Attacker;

            // The player must also be inside a siege: a siege event on the settlement, an active
            // siege assault battle, or the player's siege pointing at this settlement.
            return playerInvolved &&
                   (settlement.SiegeEvent != null ||
                    battle?.IsSiegeAssault == true ||
                    PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement == settlement);
        }

        /// <summary>
        /// Returns the first non-null value in this order, so earlier sources win. For example,
        /// during an encounter EncounterSettlement is returned even if PlayerSiege names a
        /// different settlement. The last fallback takes the current settlement only if it is a
        /// fortification; otherwise the result is null.
        /// </summary>
        private static Settlement ResolveLiveSiegeAssaultSettlement()
        {
            return PlayerEncounter.EncounterSettlement ??
                   PlayerEncounter.Battle?.MapEventSettlement ??
                   MapEvent.PlayerMapEvent?.MapEventSettlement ??
                   MobileParty.MainParty?.MapEvent?.MapEventSettlement ??
                   PlayerSiege.PlayerSiegeEvent?.BesiegedSettlement ??
                   PlayerSiege.BesiegedSettlement ??
                   MobileParty.MainParty?.BesiegedSettlement ??
                   (Settlement.CurrentSettlement?.IsFortification == true
                       ? Settlement.CurrentSettlement
                       : null);
        }

        private static MapEvent ResolveLiveSiegeAssaultMapEvent(Settlement settlement)
        {
            // Takes the first non-null battle from the encounter, the player map event, the main
            // party and then the settlement's party. Later sources are not tried if this one is
            // rejected below.
            MapEvent battle =
                PlayerEncounter.Battle ??
                MapEvent.PlayerMapEvent ??
                MobileParty.MainParty?.MapEvent ??
                settlement?.Party?.MapEvent;

            if (battle == null)
            {
                return null;
            }

            // A battle tied to a different settlement, compared by StringId, yields null. A battle
            // with no settlement, or a call with a null settlement, passes unchanged.
            if (settlement != null &&
                battle.MapEventSettlement != null &&
                !string.Equals(battle.MapEventSettlement.StringId, settlement.StringId, StringComparison.Ordinal))
            {
                return null;
            }

            return battle;
        }

        /// <summary>
        /// The return value tells the caller whether to keep the option visible; disabled reports
        /// whether it was greyed out. There are three outcomes. With no block it stays visible and
        /// enabled. A block without a tooltip hides it (returns false) and logs the reason. A block
        /// with a tooltip keeps it visible but disabled, with that tooltip.
        /// </summary>
        private static bool ApplyLiveSiegeStrategyAssaultGate(MenuCallbackArgs args, out bool disabled)
        {
            disabled = false;
            if (!TryGetLiveSiegeStrategyAssaultBlock(out TextObject tooltip, out string reason))
            {
                return true;
            }

            // In the checks below, only the "missing player siege" block leaves the tooltip null,
            // so that case is the only one that hides the option.
            if (tooltip == null)
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE SIEGE] AttackLiveCondition hidden: {reason}");
                return false;
            }

            args.IsEnabled = false;
            args.Tooltip = tooltip;
            disabled = true;
            return true;
        }

        /// <summary>
        /// Returns true when the assault must be blocked; tooltip and reason explain why. The order
        /// of checks matters. Scope is checked first. Then the AI-led wait without an event blocks,
        /// even where native rules would allow the attack. Then native parity allows. Only after
        /// that do the siege, AI-led join, command, camp and keep checks run.
        /// </summary>
        private static bool TryGetLiveSiegeStrategyAssaultBlock(out TextObject tooltip, out string reason)
        {
            tooltip = null;
            reason = "ok";

            // Outside assault context nothing is blocked, so the native menu condition decides on
            // its own.
            if (!IsLiveSiegeAssaultMenuContext())
            {
                return false;
            }

            MobileParty main = MobileParty.MainParty;
            SiegeEvent siegeEvent = PlayerSiege.PlayerSiegeEvent;
            Settlement settlement = ResolveLiveSiegeAssaultSettlement();
            MapEvent battle = ResolveLiveSiegeAssaultMapEvent(settlement);
            // The gate covers only the strategy menu or an active wall assault. Field battles and
            // other encounters are allowed and logged.
            if (!ShouldApplyLiveSiegeWallAssaultGate(settlement, battle, out string scopeReason))
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE SIEGE] AttackLiveCondition allowed by encounter gate reason={scopeReason} {DescribeLiveSiegeGateContext(settlement, battle)}");
                return false;
            }

            if (IsHostAiLedMergedAttackerWaitingWithoutActiveMapEvent(settlement))
            {
                tooltip = new(NoActiveMapEventTooltip, null);
                reason = "AI-led active assault has no active MapEvent";
                return true;
            }

            // When the native attack option is already selectable, the attack is allowed, so the
            // command and camp checks below apply only where native rules would reject it.
            if (IsCurrentNativeAttackOptionSelectable(out string nativeReason))
            {
                DiagnosticLog2.WriteLine($"[HOST SPNATIVE SIEGE] AttackLiveCondition allowed by native attack parity {nativeReason} {DescribeLiveSiegeGateContext(settlement, battle)}");
                return false;
            }

            // The besieged settlement falls back from the main party to the player siege to the
            // resolved settlement; its own siege event is preferred over the player's.
            Settlement besiegedSettlement = main?.BesiegedSettlement ?? siegeEvent?.BesiegedSettlement ?? settlement;
            SiegeEvent activeSiegeEvent = besiegedSettlement?.SiegeEvent ?? siegeEvent;
            if (main == null || besiegedSettlement == null || activeSiegeEvent == null)
            {
                reason = "missing player siege";
                return true;
            }

            // A valid AI-led join skips the command and camp readiness checks. Only the
            // keep-defender rule still applies, and only when fighting has reached the lord's
            // hall.
            if (TryResolveAiLedActiveAssaultJoin(settlement, out AiLedActiveAssaultJoin aiLedJoin, out string aiLedReason))
            {
                if (!TryValidateLiveSiegeKeepAssault(aiLedJoin.Settlement, aiLedJoin.MapEvent, out tooltip, out reason))
                {
                    return true;
                }

                DiagnosticLog2.WriteLine($"[HOST SPNATIVE SIEGE] AttackLiveCondition allowed AI-led active assault join reason={aiLedReason} {DescribeAiLedActiveAssaultJoin(aiLedJoin)}");
                return false;
            }

            // The encounter model must name the main hero as leader of the siege for the player's
            // side; otherwise a no-command tooltip blocks the attack.
            if (Campaign.Current?.Models?.EncounterModel.GetLeaderOfSiegeEvent(activeSiegeEvent, PlayerSiege.PlayerSide) != Hero.MainHero)
            {
                tooltip = new(SiegeNoCommandTooltip, null);
                reason = "not in command of siege";
                return true;
            }

            // The settlement is resolved again here, with the encountered party's settlement
            // first. The camp and keep checks below use this value, while battle stays the one
            // resolved earlier.
            Settlement result = PlayerEncounter.EncounteredParty?.Settlement ?? settlement ?? siegeEvent?.BesiegedSettlement ?? besiegedSettlement;

            settlement = result;
            BesiegerCamp besiegerCamp = settlement?.SiegeEvent?.BesiegerCamp;
            bool isKeepAssault = IsLiveSiegeLordsHallAttack(settlement);
            // A wall assault needs the besieger camp to have finished preparation. The keep
            // assault skips this check and is validated separately below.
            if (PlayerSiege.PlayerSide == BattleSideEnum.Attacker && !isKeepAssault && besiegerCamp?.IsPreparationComplete != true)
            {
                tooltip = new(SiegeEquipmentNotReadyTooltip, null);
                reason = besiegerCamp == null ? "missing besieger camp" : "siege camp is not ready";
                return true;
            }

            if (PlayerSiege.PlayerSide == BattleSideEnum.Attacker &&
                isKeepAssault &&
                !TryValidateLiveSiegeKeepAssault(settlement, battle, out tooltip, out reason))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when the host is waiting in an AI-led merged attacker siege for this settlement and
        /// there is no map event that is an unfinalized siege assault.
        /// </summary>
        private static bool IsHostAiLedMergedAttackerWaitingWithoutActiveMapEvent(Settlement settlement)
        {
            if (settlement?.IsFortification != true)
            {
                return false;
            }

            if (SiegeSyncBehavior.Instance?.IsHostWaitingInAiLedMergedAttackerSiege(settlement.StringId) != true)
            {
                return false;
            }

            MapEvent battle = ResolveLiveSiegeAssaultMapEvent(settlement);
            return battle == null ||
                   battle.IsFinalized ||
                   battle.EventType != MapEvent.BattleTypes.Siege ||
                   !battle.IsSiegeAssault;
        }

        /// <summary>
        /// Returns true when the attack may go ahead; a settlement not in the lord's hall always
        /// passes. For a keep assault the counted priority must be above zero, so a count of 0 or a
        /// failed count sets the no-defenders tooltip and returns false.
        /// </summary>
        private static bool TryValidateLiveSiegeKeepAssault(
            Settlement settlement,
            MapEvent battle,
            out TextObject tooltip,
            out string reason)
        {
            tooltip = null;
            reason = "ok";
            if (!IsLiveSiegeLordsHallAttack(settlement))
            {
                return true;
            }

            if (!SceneIdentityBuilder.TryCountLordsHallDefenders(
                    battle,
                    out int priority,
                    out string priorityReason) ||
                priority <= 0)
            {
                tooltip = new(SiegeNoKeepDefendersTooltip, null);
                reason = $"no keep defenders priority={priority} detail={priorityReason}";
                return false;
            }

            return true;
        }

        private static bool IsLiveSiegeLordsHallAttack(Settlement settlement)
        {
            // Only the InTheLordsHall siege state counts as a keep assault; a null settlement
            // returns false.
            return settlement != null &&
                   settlement.CurrentSiegeState == Settlement.SiegeState.InTheLordsHall;
        }

        private static bool ShouldApplyLiveSiegeWallAssaultGate(
            Settlement settlement,
            MapEvent battle,
            out string reason)
        {
            // The strategy menu is always gated. Elsewhere the gate applies only to an active
            // siege-type assault at a fortification. For example, the encounter menu with a field
            // battle returns false with a reason naming the menu and settlement.
            string menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            bool strategyMenu = string.Equals(menuId, "menu_siege_strategies", StringComparison.Ordinal);
            if (strategyMenu)
            {
                reason = "strategy-menu-wall-assault";
                return true;
            }

            bool activeWallAssault =
                battle?.EventType == MapEvent.BattleTypes.Siege &&
                battle.IsSiegeAssault &&
                battle.MapEventSettlement?.IsFortification == true;
            if (activeWallAssault)
            {
                reason = "encounter-siege-assault";
                return true;
            }

            reason = $"encounter-field-or-outside menu={menuId} settlement={settlement?.StringId ?? "none"}";
            return false;
        }

        private static string DescribeLiveSiegeGateContext(Settlement settlement, MapEvent battle)
        {
            // Builds a single log line; booleans are written as 1 or 0, and missing values as
            // "none" or an empty menu id.
            BesiegerCamp camp = settlement?.SiegeEvent?.BesiegerCamp;
            return "menu=" + Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId +
                   " settlement=" + (settlement?.StringId ?? "none") +
                   " eventType=" + (battle?.EventType.ToString() ?? "none") +
                   $" isSiegeAssault={(battle?.IsSiegeAssault == true ? 1 : 0)} " +
                   $"isSallyOut={(battle?.IsSallyOut == true ? 1 : 0)} " +
                   $"isSiegeOutside={(battle?.IsSiegeOutside == true ? 1 : 0)} " +
                   $"playerSiegeSide={PlayerSiege.PlayerSide} " +
                   $"campPrepared={(camp?.IsPreparationComplete == true ? 1 : 0)}";
        }

        /// <summary>
        /// Returns true to let the attack go ahead, or false with a reason to stop it. Outside
        /// assault context it returns true without acting. In the encounter and continuation menus
        /// it only validates, and never creates or binds an event.
        /// </summary>
        private static bool TryPrepareLiveSiegeStrategyAssault(out string reason)
        {
            reason = "ok";

            if (!IsLiveSiegeAssaultMenuContext())
            {
                return true;
            }

            Settlement settlement = ResolveLiveSiegeAssaultSettlement();
            if (settlement == null || !settlement.IsFortification)
            {
                reason = "missing besieged settlement";
                return false;
            }

            if (MobileParty.MainParty?.Party == null)
            {
                reason = "missing main party";
                return false;
            }

            // Running the block check again means preparation fails wherever the menu gate would
            // have disabled or hidden the option; the tooltip is dropped and the reason is passed
            // out.
            if (TryGetLiveSiegeStrategyAssaultBlock(out _, out reason))
            {
                return false;
            }

            if (!IsLiveSiegeStrategyMenuContext())
            {
                return true;
            }

            // When the host waits in an AI-led merged siege, the player joins the assault that is
            // already running instead of starting a new one.
            if (SiegeSyncBehavior.Instance?.IsHostWaitingInAiLedMergedAttackerSiege(settlement.StringId) == true)
            {
                if (!TryResolveAiLedActiveAssaultJoin(settlement, out AiLedActiveAssaultJoin aiLedJoin, out string aiLedJoinReason))
                {
                    reason = $"AI-led active assault join unavailable: {aiLedJoinReason}";
                    return false;
                }

                return TryPrepareAiLedActiveAssaultJoin(aiLedJoin, out reason);
            }

            try
            {
                // An existing active siege assault is reused. Otherwise the native action starts
                // one against the walls, and the event is read again because the action created
                // it.
                MapEvent battle = MobileParty.MainParty.MapEvent ?? MapEvent.PlayerMapEvent ?? settlement.Party?.MapEvent;
                if (battle == null || battle.IsFinalized || battle.EventType != MapEvent.BattleTypes.Siege || !battle.IsSiegeAssault)
                {
                    StartBattleAction.ApplyStartAssaultAgainstWalls(MobileParty.MainParty, settlement);
                    battle = MobileParty.MainParty.MapEvent ?? MapEvent.PlayerMapEvent ?? settlement.Party?.MapEvent;
                }

                // The same conditions are checked again, so a failed or odd start is reported with
                // its event type and flags instead of being bound.
                if (battle == null || battle.IsFinalized || battle.EventType != MapEvent.BattleTypes.Siege || !battle.IsSiegeAssault)
                {
                    reason = "siege assault not created eventType=" +
                             (battle?.EventType.ToString() ?? "none") + " " +
                             $"finalized={(battle?.IsFinalized == true ? 1 : 0)} assault={(battle?.IsSiegeAssault == true ? 1 : 0)}";
                    return false;
                }

                BattleSideEnum playerSide = PlayerSiege.PlayerSide;
                // The main party and the player encounter must both reference this exact battle.
                // If either does not, the binding helper tries to attach the party on the player's
                // siege side without opening a menu.
                if (!ReferenceEquals(MobileParty.MainParty.MapEvent, battle) ||
                    !ReferenceEquals(PlayerEncounter.Battle, battle))
                {
                    if (!TryBindMainPartyToMapEventWithoutMenu(battle, playerSide, out reason))
                    {
                        return false;
                    }
                }

                // This confirms the binding actually took effect before reporting success.
                if (PlayerEncounter.Current == null ||
                    !ReferenceEquals(PlayerEncounter.Battle, battle))
                {
                    reason = "siege encounter not bound battle=" +
                             (battle.StringId ?? "none") +
                             " playerBattle=" +
                             (PlayerEncounter.Battle?.StringId ?? "none");
                    return false;
                }

                DiagnosticLog2.WriteLine("[HOST SPNATIVE SIEGE] Prepared strategy-menu assault " +
                      $"settlement={settlement.StringId} mapEvent={battle.StringId} side={PlayerEncounter.Current.PlayerSide}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the native calls becomes a reason built from its type and the
                // innermost message, so the caller gets false instead of an exception.
                reason = ex.GetType().Name + ": " + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Follows the same bind-and-verify steps as the wall assault path, but always on the
        /// attacker side and against the AI-led event it receives; it never starts a new event.
        /// </summary>
        private static bool TryPrepareAiLedActiveAssaultJoin(
            AiLedActiveAssaultJoin join,
            out string reason)
        {
            reason = "ok";
            try
            {
                MapEvent battle = join.MapEvent;
                if (battle == null || battle.IsFinalized)
                {
                    reason = "AI-led active assault missing/finalized";
                    return false;
                }

                if (!ReferenceEquals(MobileParty.MainParty?.MapEvent, battle) ||
                    !ReferenceEquals(PlayerEncounter.Battle, battle))
                {
                    if (!TryBindMainPartyToMapEventWithoutMenu(battle, BattleSideEnum.Attacker, out reason))
                    {
                        return false;
                    }
                }

                if (PlayerEncounter.Current == null ||
                    !ReferenceEquals(PlayerEncounter.Battle, battle))
                {
                    reason = "AI-led siege encounter not bound battle=" +
                             (battle.StringId ?? "none") +
                             " playerBattle=" +
                             (PlayerEncounter.Battle?.StringId ?? "none");
                    return false;
                }

                DiagnosticLog2.WriteLine("[HOST SPNATIVE SIEGE] Prepared AI-led active assault join " +
                      $"{DescribeAiLedActiveAssaultJoin(join)} side={PlayerEncounter.Current.PlayerSide}");
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Runs only on the host. It chains four steps (waiting state, event lookup, event
        /// validation, party access), and the first failure leaves context null with that step's
        /// reason. Non-host calls and the not-waiting case keep the default reason.
        /// </summary>
        private static bool TryResolveAiLedActiveAssaultJoin(
            Settlement settlement,
            out AiLedActiveAssaultJoin context,
            out string reason)
        {
            context = null;
            reason = "not-ai-led-merged-wait";
            if (!CoopSession.IsHost)
            {
                return false;
            }

            if (settlement?.IsFortification != true)
            {
                reason = "missing-fortification-settlement";
                return false;
            }

            SiegeSyncBehavior syncBehavior = SiegeSyncBehavior.Instance;
            if (syncBehavior?.IsHostWaitingInAiLedMergedAttackerSiege(settlement.StringId) != true)
            {
                return false;
            }

            if (!TryResolveAiLedActiveAssaultMapEvent(settlement, out MapEvent battle, out string mapEventSource, out reason))
            {
                return false;
            }

            if (!TryValidateAiLedActiveAssaultMapEvent(
                    settlement,
                    battle,
                    mapEventSource,
                    out reason))
            {
                return false;
            }

            if (!TryValidateAiLedActiveAssaultPartyAccess(
                    battle,
                    out bool mainPartyAlreadyOnAttackerSide,
                    out bool ghostAlreadyOnAttackerSide,
                    out bool ghostJoinable,
                    out reason))
            {
                return false;
            }

            // The context stores the candidate's source label in SceneName, main-party-on-attacker
            // in IsHostSide, ghost-on-attacker in IsSiegeAttacker and ghost-joinable in
            // IsDefenderAlive. DescribeAiLedActiveAssaultJoin reads them back under those
            // meanings.
            context = new AiLedActiveAssaultJoin
            {
                Settlement = settlement,
                MapEvent = battle,
                SceneName = mapEventSource,
                IsHostSide = mainPartyAlreadyOnAttackerSide,
                IsSiegeAttacker = ghostAlreadyOnAttackerSide,
                IsDefenderAlive = ghostJoinable
            };
            reason = "ok";
            return true;
        }

        private static bool TryResolveAiLedActiveAssaultMapEvent(
            Settlement settlement,
            out MapEvent battle,
            out string source,
            out string reason)
        {
            (string Source, MapEvent MapEvent)[] candidates =
            {
                ("player-encounter", PlayerEncounter.Battle),
                ("player-map-event", MapEvent.PlayerMapEvent),
                ("main-party", MobileParty.MainParty?.MapEvent),
                ("settlement-party", settlement.Party?.MapEvent),
                ("besieger-leader", settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.MapEvent)
            };

            foreach ((string candidateSource, MapEvent candidate) in candidates)
            {
                // Finalized events are skipped, so a battle that just ended never qualifies even
                // if it is still referenced.
                if (candidate == null || candidate.IsFinalized)
                {
                    continue;
                }

                // Unlike ResolveLiveSiegeAssaultMapEvent, a mismatch moves on to the next
                // candidate instead of failing. An event with no settlement is accepted.
                if (candidate.MapEventSettlement != null &&
                    !string.Equals(
                        candidate.MapEventSettlement.StringId,
                        settlement.StringId,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                battle = candidate;
                source = candidateSource;
                reason = "ok";
                return true;
            }

            battle = null;
            source = "none";
            reason = "missing-same-settlement-map-event";
            return false;
        }

        private static bool TryValidateAiLedActiveAssaultMapEvent(
            Settlement settlement,
            MapEvent battle,
            string source,
            out string reason)
        {
            // Repeats the finalized and settlement checks from the lookup, and adds the rule that
            // the event must be a siege-type assault.
            if (battle == null || battle.IsFinalized)
            {
                reason = "map-event-missing-or-finalized source=" + source;
                return false;
            }

            if (battle.EventType != MapEvent.BattleTypes.Siege ||
                !battle.IsSiegeAssault)
            {
                reason = "not-active-siege-assault source=" + source + " " +
                         $"eventType={battle.EventType} assault={(battle.IsSiegeAssault ? 1 : 0)}";
                return false;
            }

            if (battle.MapEventSettlement != null &&
                !string.Equals(
                    battle.MapEventSettlement.StringId,
                    settlement.StringId,
                    StringComparison.Ordinal))
            {
                reason = "settlement-mismatch source=" + source +
                         " battleSettlement=" + battle.MapEventSettlement.StringId +
                         " expected=" + settlement.StringId;
                return false;
            }

            reason = "ok";
            return true;
        }

        private static bool TryValidateAiLedActiveAssaultPartyAccess(
            MapEvent battle,
            out bool mainPartyAlreadyOnAttackerSide,
            out bool ghostAlreadyOnAttackerSide,
            out bool ghostJoinable,
            out string reason)
        {
            mainPartyAlreadyOnAttackerSide = false;
            ghostAlreadyOnAttackerSide = false;
            ghostJoinable = false;
            reason = "ok";

            // The host's party must already be on the attacker side or be joinable there. When no
            // gameplay client is taking part, that is enough.
            PartyBase hostParty = PartyBase.MainParty;
            if (hostParty == null)
            {
                reason = "main-party-missing";
                return false;
            }

            mainPartyAlreadyOnAttackerSide = MapEventSideContainsParty(
                battle.GetMapEventSide(BattleSideEnum.Attacker),
                hostParty);
            if (!mainPartyAlreadyOnAttackerSide &&
                !CanPartyJoinBattleSafe(battle, hostParty, BattleSideEnum.Attacker, out reason))
            {
                reason = "main-party-not-attacker-or-joinable:" + reason;
                return false;
            }

            if (!IsGameplayClientParticipatingInCurrentBattle())
            {
                return true;
            }

            // The ghost party is the first party in MobileParty.All that matches IsGhostParty; if
            // none matches, or it has no Party, access fails.
            MobileParty ghostMobileParty =
                MobileParty.All.FirstOrDefault(DelegateCache.Instance10.IsGhostParty);
            if (ghostMobileParty?.Party == null)
            {
                reason = "ghost-party-missing";
                return false;
            }

            ghostAlreadyOnAttackerSide = MapEventSideContainsParty(
                battle.GetMapEventSide(BattleSideEnum.Attacker),
                ghostMobileParty.Party);
            // A ghost already among the attackers is accepted without a join check, leaving
            // ghostJoinable false.
            if (ghostAlreadyOnAttackerSide)
            {
                return true;
            }

            // Any map event side other than this battle's attacker side counts as occupied,
            // including this battle's defender side, because the attacker case returned above.
            if (ghostMobileParty.Party.MapEventSide != null)
            {
                reason = "ghost-on-other-map-event mapEvent=" +
                         (ghostMobileParty.Party.MapEventSide.MapEvent?.StringId ?? "none");
                return false;
            }

            ghostJoinable = CanPartyJoinBattleSafe(
                battle,
                ghostMobileParty.Party,
                BattleSideEnum.Attacker,
                out reason);
            if (!ghostJoinable)
            {
                reason = "ghost-not-attacker-or-joinable:" + reason;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps the native join check. A rejection or any exception returns false, with the reason
        /// holding "native-join-rejected" or the exception type and message.
        /// </summary>
        private static bool CanPartyJoinBattleSafe(
            MapEvent battle,
            PartyBase party,
            BattleSideEnum side,
            out string reason)
        {
            try
            {
                bool joinable = battle.CanPartyJoinBattle(party, side);
                reason = joinable ? "joinable" : "native-join-rejected";
                return joinable;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ":" + ex.Message;
                return false;
            }
        }

        private static bool MapEventSideContainsParty(
            MapEventSide side,
            PartyBase party)
        {
            // A null side or party counts as not contained. Parties are matched by reference, and
            // null entries are skipped.
            if (side == null || party == null)
            {
                return false;
            }

            foreach (MapEventParty mapEventParty in side.Parties)
            {
                if (ReferenceEquals(mapEventParty?.Party, party))
                {
                    return true;
                }
            }

            return false;
        }

        private static string DescribeAiLedActiveAssaultJoin(AiLedActiveAssaultJoin join)
        {
            // join.Settlement and join.MapEvent are dereferenced directly; contexts built by
            // TryResolveAiLedActiveAssaultJoin always set both.
            return "settlement=" + join.Settlement.StringId +
                   " mapEvent=" + (join.MapEvent.StringId ?? "none") +
                   $" source={join.SceneName} eventType={join.MapEvent.EventType} " +
                   $"isSiegeAssault={(join.MapEvent.IsSiegeAssault ? 1 : 0)} " +
                   $"leader={(join.Settlement.SiegeEvent?.BesiegerCamp?.LeaderParty?.StringId ?? "none")} " +
                   $"mainOnSide={(join.IsHostSide ? 1 : 0)} " +
                   $"ghostOnSide={(join.IsSiegeAttacker ? 1 : 0)} " +
                   $"ghostJoinable={(join.IsDefenderAlive ? 1 : 0)} " +
                   $"playerEncounter={(PlayerEncounter.Current != null ? 1 : 0)} " +
                   $"playerBattle={(PlayerEncounter.Battle?.StringId ?? "none")} " +
                   $"menu={(Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "none")}";
        }
    }
}
