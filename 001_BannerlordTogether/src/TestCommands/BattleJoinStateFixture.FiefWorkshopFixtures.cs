/*
 * Sets up and tears down campaign-state fixtures for test commands: a workshop moved from an NPC
 * to the main hero, a town or castle fief moved to the player or remote clan, and a
 * kingdom-service role for the player clan. Each Activate method copies the state it is about to
 * change into static fields of the partial class and sets an "active" flag, and the matching
 * Restore or Sell method puts that state back, records what was restored and clears the fields.
 * Activating while a fixture is already active returns its summary rather than taking a new one.
 * The fief fixture also writes a small key=value sidecar file, which LoadFiefFixtureFromSidecar
 * reads to undo a fief change from a later session. The workshop helpers further down change
 * capital, warehouse settings and production type on the active workshop, directly or through the
 * clan finance view model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.ObjectSystem;
using BannerlordTogether.Marriage;
using BannerlordTogether.Testing;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Moves the first NPC-owned workshop found to the main hero and returns its key in
        /// message; on failure message stays empty and detail says why. A second call while active
        /// returns the stored summary and touches nothing.
        /// </summary>
        private static bool ActivateWorkshopFixture(out string message, out string detail)
        {
            message = "";
            detail = "";
            if (Hero.MainHero == null)
            {
                detail = "main hero not available";
                return false;
            }
            if (BattleJoinStateFixture.workshopFixtureActive)
            {
                message = BattleJoinStateFixture.workshopFixtureSummary;
                return true;
            }
            // A null OwnedWorkshops counts as zero. Any workshop the hero already owns makes the
            // call fail, so the fixture only starts from a hero with no workshops.
            int num = Hero.MainHero.OwnedWorkshops?.Count<Workshop>() ?? 0;
            if (num != 0)
            {
                detail = "main hero already owns a workshop; refusing to reuse live fixture";
                return false;
            }
            Workshop workshop = null;
            int num2 = -1;
            // Search order is Settlement.All, then each town's workshop array; the first workshop
            // that has an owner, a visible type and an owner other than the main hero wins, and
            // both loops stop there. Its array index goes into the key.
            foreach (Settlement settlement in Settlement.All)
            {
                Workshop[] array = settlement?.Town?.Workshops;
                if (array != null)
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        Workshop workshop2 = array[i];
                        if (workshop2?.Owner != null && workshop2.WorkshopType != null && !workshop2.WorkshopType.IsHidden && workshop2.Owner != Hero.MainHero)
                        {
                            workshop = workshop2;
                            num2 = i;
                            break;
                        }
                    }
                }
                if (workshop != null)
                {
                    break;
                }
            }
            if (workshop == null)
            {
                detail = "no NPC-owned workshop found";
                return false;
            }
            // The owner, type and capital are copied before the ownership change, because
            // ChangeOwnerOfWorkshop overwrites them and RestoreWorkshopFixture needs the
            // originals.
            BattleJoinStateFixture.fixtureWorkshop = workshop;
            BattleJoinStateFixture.fixtureWorkshopOwner = workshop.Owner;
            BattleJoinStateFixture.fixtureWorkshopType = workshop.WorkshopType;
            BattleJoinStateFixture.fixtureWorkshopCapital = workshop.Capital;
            BattleJoinStateFixture.workshopFixtureSummary = BattleJoinStateFixture.BuildWorkshopKey(workshop, num2);
            // The capital is at least the model's initial capital: with 4000 stored and an initial
            // capital of 10000 the hero's workshop starts at 10000, while 15000 stays 15000.
            // Restore later puts back the stored value.
            workshop.ChangeOwnerOfWorkshop(Hero.MainHero, BattleJoinStateFixture.fixtureWorkshopType, Math.Max(BattleJoinStateFixture.fixtureWorkshopCapital, Campaign.Current.Models.WorkshopModel.InitialCapital));
            // The previous owner is passed to the event so listeners see the change from the NPC
            // to the hero.
            CampaignEventDispatcher.Instance.OnWorkshopOwnerChanged(workshop, BattleJoinStateFixture.fixtureWorkshopOwner);
            BattleJoinStateFixture.workshopFixtureActive = true;
            BattleJoinStateFixture.ResetTestState();
            message = BattleJoinStateFixture.workshopFixtureSummary;
            return true;
        }

        /// <summary>
        /// Gives an NPC-owned town or castle to the player clan, or to the remote clan when
        /// sameGovernorAlreadyActive is set. changeClanOwner picks the native
        /// ChangeOwnerOfSettlementAction to the main hero instead of a direct Town.OwnerClan write.
        /// The requireVacantGovernor and requireGovernor flags narrow which fief is chosen.
        /// setPlayerClanGovernor installs a player companion as governor.
        /// </summary>
        private static bool ActivateFiefFixture(bool changeClanOwner, out string message, out string detail, bool requireVacantGovernor = false, bool requireGovernor = false, bool sameGovernorAlreadyActive = false, bool setPlayerClanGovernor = false)
        {
            message = "";
            detail = "";
            if (Hero.MainHero == null || Clan.PlayerClan == null)
            {
                detail = "main hero or player clan not available";
                return false;
            }
            // With a fixture already active, the flags are checked against the live fief and no
            // new fief is taken. On a mismatch the summary is still returned but the result is
            // false.
            if (BattleJoinStateFixture.fiefFixtureActive)
            {
                if (!BattleJoinStateFixture.ValidateActiveFiefFixture(requireVacantGovernor, requireGovernor, sameGovernorAlreadyActive, setPlayerClanGovernor, out detail))
                {
                    message = BattleJoinStateFixture.fiefFixtureSummary;
                    return false;
                }
                message = BattleJoinStateFixture.fiefFixtureSummary;
                return true;
            }
            // A null Fiefs list reads as zero and passes. Any existing fief fails, so the chosen
            // fief is the only one the player clan holds.
            int? num = Clan.PlayerClan.Fiefs?.Count;
            if (num.GetValueOrDefault() != 0)
            {
                detail = "player clan already owns a fief; refusing to reuse live fixture";
                return false;
            }
            // The local clan is the new owner used by the direct-assignment branch. It is separate
            // from the static field clan, which below receives the previous owner.
            Clan clan = Clan.PlayerClan;
            if (sameGovernorAlreadyActive)
            {
                clan = RemoteClanSync.FindRemoteClan();
                if (clan == null)
                {
                    detail = "remote player clan not found";
                    return false;
                }
            }
            Settlement settlement = null;
            foreach (Settlement settlement2 in Settlement.All)
            {
                // A fief qualifies only if it is a town or castle with a Town, owned by a clan
                // other than the player's, and not under siege, raid or a map event. The two
                // governor flags then require an empty or a filled governor slot. The first match
                // in Settlement.All order is used.
                if (settlement2?.Town != null && (settlement2.IsTown || settlement2.IsCastle) && settlement2.OwnerClan != null && settlement2.OwnerClan != Clan.PlayerClan && settlement2.SiegeEvent == null && !settlement2.IsUnderSiege && !settlement2.IsUnderRaid && settlement2.Party?.MapEvent == null && (!requireVacantGovernor || settlement2.Town.Governor == null) && (!requireGovernor || settlement2.Town.Governor != null))
                {
                    settlement = settlement2;
                    break;
                }
            }
            if (settlement == null)
            {
                detail = (requireVacantGovernor ? "no clean governor-free NPC-owned town/castle fief found" : (requireGovernor ? "no clean governor-bearing NPC-owned town/castle fief found" : "no clean NPC-owned town/castle fief found"));
                return false;
            }
            // The previous owner clan and governor are stored before any change so
            // RestoreFiefFixture or RestoreFiefViaNativeAction can put them back. The last-restore
            // fields are cleared so they only ever describe a restore that comes after this
            // activation.
            BattleJoinStateFixture.fiefSettlement = settlement;
            BattleJoinStateFixture.clan = settlement.OwnerClan;
            BattleJoinStateFixture.fiefPreviousGovernor = settlement.Town.Governor;
            BattleJoinStateFixture.fiefFixtureSummary = BattleJoinStateFixture.BuildFiefKey(settlement);
            BattleJoinStateFixture.fiefNativeAction = changeClanOwner;
            BattleJoinStateFixture.lastSettlement = null;
            BattleJoinStateFixture.previousClan = null;
            BattleJoinStateFixture.previousOwner = null;
            Hero hero = null;
            if (setPlayerClanGovernor)
            {
                // Companions that are active and not wounded are ranked with those not yet
                // governing anywhere first (OrderByDescending puts true ahead of false), then by
                // ordinal StringId so the pick is repeatable. This runs before the ownership
                // change, so a failure here leaves the world unchanged.
                hero = Clan.PlayerClan.Companions.Where((Hero companion) => companion.IsActive && !companion.IsWounded).OrderByDescending((Hero companion) => companion.GovernorOf == null).ThenBy((Hero companion) => companion.StringId ?? "", StringComparer.Ordinal).FirstOrDefault<Hero>();
                if (hero == null)
                {
                    detail = "no free player clan companion available for governor fixture";
                    return false;
                }
            }
            // When changeClanOwner is true the native action goes to the main hero whatever clan
            // the local variable holds. Only the else branch assigns the local clan.
            if (changeClanOwner)
            {
                ChangeOwnerOfSettlementAction.ApplyByDefault(Hero.MainHero, settlement);
            }
            else
            {
                settlement.Town.OwnerClan = clan;
            }
            if (setPlayerClanGovernor)
            {
                settlement.Town.Governor = hero;
            }
            // Marks the settlement's map visual as dirty after the owner and governor changes.
            settlement.Party.SetVisualAsDirty();
            BattleJoinStateFixture.fiefFixtureActive = true;
            // The sidecar holds the previous owner and governor ids, so LoadFiefFixtureFromSidecar
            // can undo the change after these static fields are gone.
            BattleJoinStateFixture.WriteFiefSidecar(settlement, BattleJoinStateFixture.clan, BattleJoinStateFixture.fiefPreviousGovernor, changeClanOwner);
            message = BattleJoinStateFixture.fiefFixtureSummary;
            return true;
        }

        /// <summary>
        /// Maps role aliases to the three names ActivateKingdomServiceFixture accepts, ignoring
        /// case and surrounding spaces. For example " Vassal " becomes "kingdom-member" and "MERC"
        /// becomes "mercenary". Null becomes "", and any other text comes back lowercased so the
        /// caller can reject it.
        /// </summary>
        private static string NormalizeRole(string role)
        {
            role = (role ?? "").Trim().ToLowerInvariant();
            if (role == "vassal" || role == "member" || role == "kingdom-member")
            {
                return "kingdom-member";
            }
            if (role == "merc" || role == "mercenary")
            {
                return "mercenary";
            }
            if (role == "ruler" || role == "kingdom-ruler")
            {
                return "ruler";
            }
            return role;
        }

        /// <summary>
        /// Reports the player clan's current standing with the names NormalizeRole produces, plus
        /// "neutral" when the clan has no kingdom. Mercenary service is checked before rulership.
        /// </summary>
        private static string GetPlayerClanRole()
        {
            Clan playerClan = Clan.PlayerClan;
            if (playerClan?.Kingdom == null)
            {
                return "neutral";
            }
            if (playerClan.IsUnderMercenaryService)
            {
                return "mercenary";
            }
            if (playerClan.Kingdom.RulingClan == playerClan)
            {
                return "ruler";
            }
            return "kingdom-member";
        }

        /// <summary>
        /// Puts the player clan into another kingdom as a member, mercenary or ruler, after saving
        /// everything RestoreKingdomServiceFixture writes back. The role is normalised first, and
        /// anything other than the three roles fails before any state changes.
        /// </summary>
        private static bool ActivateKingdomServiceFixture(string role, out string message, out string detail)
        {
            message = "";
            detail = "";
            role = BattleJoinStateFixture.NormalizeRole(role);
            if (role != "kingdom-member" && role != "mercenary" && role != "ruler")
            {
                detail = "unsupported kingdom service fixture role '" + role + "'";
                return false;
            }
            // An earlier fixture is restored first, so the snapshot below is taken from the
            // player's own state and not from a previous fixture. If that restore fails the call
            // stops.
            if (BattleJoinStateFixture.kingdomFixtureActive)
            {
                string str;
                if (!BattleJoinStateFixture.RestoreKingdomServiceFixture(out str, out detail))
                {
                    return false;
                }
            }
            Clan playerClan = Clan.PlayerClan;
            if (playerClan == null)
            {
                detail = "player clan not loaded";
                return false;
            }
            // Candidates are kingdoms that are not eliminated, have a ruling clan other than the
            // player's and own at least one settlement with a non-empty StringId. Ordinal StringId
            // order makes the same kingdom come back each run.
            Kingdom kingdom = Kingdom.All.Where((Kingdom candidate) => candidate.RulingClan != null && candidate.RulingClan != playerClan && !candidate.IsEliminated && candidate.Settlements != null && candidate.Settlements.Any((Settlement settlement) => !string.IsNullOrEmpty(settlement.StringId))).OrderBy((Kingdom candidate) => candidate.StringId, StringComparer.Ordinal).FirstOrDefault<Kingdom>();
            if (kingdom == null)
            {
                detail = "no non-eliminated kingdom available for service fixture";
                return false;
            }
            // The snapshot covers kingdom, mercenary flag, multiplier, stay-until time, last
            // faction change time, influence and both colours, all of which the restore compares
            // afterwards. partnerClan holds the chosen kingdom's original ruling clan so rulership
            // can be handed back.
            BattleJoinStateFixture.kingdomFixtureActive = true;
            BattleJoinStateFixture.fixtureKingdom = kingdom;
            BattleJoinStateFixture.previousKingdom = playerClan.Kingdom;
            BattleJoinStateFixture.partnerClan = kingdom.RulingClan;
            BattleJoinStateFixture.isSuspended = playerClan.IsUnderMercenaryService;
            BattleJoinStateFixture.previousMercenaryMultiplier = playerClan.MercenaryAwardMultiplier;
            BattleJoinStateFixture.previousStayUntil = playerClan.ShouldStayInKingdomUntil;
            BattleJoinStateFixture.endTime = playerClan.LastFactionChangeTime;
            BattleJoinStateFixture.previousInfluence = playerClan.Influence;
            BattleJoinStateFixture.previousColor = playerClan.Color;
            BattleJoinStateFixture.previousColor2 = playerClan.Color2;
            BattleJoinStateFixture.fixtureRole = role;
            BattleJoinStateFixture.kingdomStateMatches = false;
            BattleJoinStateFixture.kingdomRulingMatches = false;
            BattleJoinStateFixture.fixtureStatus = "fixture-active";
            // Any current mercenary service ends before the kingdom changes, so the clan does not
            // carry a contract from its old kingdom into the new one.
            if (playerClan.IsUnderMercenaryService)
            {
                playerClan.EndMercenaryService(true);
            }
            playerClan.Kingdom = kingdom;
            if (role == "mercenary")
            {
                // The multiplier is set before StartMercenaryService is called.
                playerClan.MercenaryAwardMultiplier = 50;
                playerClan.StartMercenaryService();
            }
            else if (role == "ruler")
            {
                ChangeRulingClanAction.Apply(kingdom, playerClan);
            }
            // Pushes the clan's new state to the other side right away instead of waiting for the
            // next regular snapshot.
            BannerlordTogether.ClanModeSyncBehavior.Instance?.ForceSendLocalSnapshot("e2e-kingdom-service-fixture-set");
            // previousRuling is the kingdom's ruling clan before any ruler change, taken from
            // partnerClan.
            message = "role=" + role + ";kingdom=" + kingdom.StringId + ";previousKingdom=" + BattleJoinStateFixture.previousKingdom?.StringId + ";previousRuling=" + BattleJoinStateFixture.partnerClan?.StringId;
            return true;
        }

        /// <summary>
        /// Undoes ActivateKingdomServiceFixture and records whether the clan came back to the saved
        /// state. With no active fixture it returns true, marks both checks as matching and sets
        /// the status to "no-active-fixture". The return value only shows that the restore ran;
        /// whether it matched is kept in kingdomStateMatches and kingdomRulingMatches.
        /// </summary>
        private static bool RestoreKingdomServiceFixture(out string message, out string detail)
        {
            message = "";
            detail = "";
            Clan playerClan = Clan.PlayerClan;
            if (playerClan == null)
            {
                detail = "player clan not loaded";
                return false;
            }
            if (!BattleJoinStateFixture.kingdomFixtureActive)
            {
                BattleJoinStateFixture.kingdomStateMatches = true;
                BattleJoinStateFixture.kingdomRulingMatches = true;
                BattleJoinStateFixture.fixtureStatus = "no-active-fixture";
                message = "no-active-fixture";
                return true;
            }
            Kingdom kingdom = BattleJoinStateFixture.fixtureKingdom;
            // Mercenary service ends first and rulership goes back to partnerClan before the
            // kingdom is reset, so neither carries over into the previous kingdom. Rulership is
            // only handed back if the player clan still rules the fixture kingdom.
            if (playerClan.IsUnderMercenaryService)
            {
                playerClan.EndMercenaryService(true);
            }
            if (kingdom != null && kingdom.RulingClan == playerClan && BattleJoinStateFixture.partnerClan != null)
            {
                ChangeRulingClanAction.Apply(kingdom, BattleJoinStateFixture.partnerClan);
            }
            playerClan.Kingdom = BattleJoinStateFixture.previousKingdom;
            playerClan.MercenaryAwardMultiplier = BattleJoinStateFixture.previousMercenaryMultiplier;
            playerClan.ShouldStayInKingdomUntil = BattleJoinStateFixture.previousStayUntil;
            // Mercenary service is restarted only when it was active before and the restored
            // kingdom is not null.
            if (BattleJoinStateFixture.isSuspended && playerClan.Kingdom != null)
            {
                playerClan.StartMercenaryService();
            }
            // Influence, faction change time and colours are written after the kingdom and service
            // calls, so they end up as the saved values and not as anything those calls set.
            playerClan.Influence = BattleJoinStateFixture.previousInfluence;
            playerClan.LastFactionChangeTime = BattleJoinStateFixture.endTime;
            playerClan.Color = BattleJoinStateFixture.previousColor;
            playerClan.Color2 = BattleJoinStateFixture.previousColor2;
            // Every saved field must match, with influence allowed to differ by up to 0.001. For
            // example saved 120.0 and current 120.0004 still match. flag2 is true when there is no
            // fixture kingdom or its ruler is the saved partnerClan.
            bool flag = playerClan.Kingdom == BattleJoinStateFixture.previousKingdom && playerClan.IsUnderMercenaryService == BattleJoinStateFixture.isSuspended && playerClan.MercenaryAwardMultiplier == BattleJoinStateFixture.previousMercenaryMultiplier && playerClan.ShouldStayInKingdomUntil == BattleJoinStateFixture.previousStayUntil && Math.Abs(playerClan.Influence - BattleJoinStateFixture.previousInfluence) <= 0.001f && playerClan.LastFactionChangeTime == BattleJoinStateFixture.endTime && playerClan.Color == BattleJoinStateFixture.previousColor && playerClan.Color2 == BattleJoinStateFixture.previousColor2;
            bool flag2 = kingdom == null || kingdom.RulingClan == BattleJoinStateFixture.partnerClan;
            // Builds the status line: 1/0 flags, influence and stay-until hours to at most three
            // decimals, and empty strings for missing ids.
            string detail2 = string.Format("restoredKingdom={0};restoredMerc={1};fixtureKingdom={2};role={3};stateMatches={4};rulingMatches={5};influence={6:0.###};previousInfluence={7:0.###};stayHours={8:0.###};previousStayHours={9:0.###};ruling={10};previousRuling={11}", new object[]
            {
                playerClan.Kingdom?.StringId ?? "",
                (playerClan.IsUnderMercenaryService ? 1 : 0),
                kingdom?.StringId ?? "",
                BattleJoinStateFixture.fixtureRole,
                flag ? 1 : 0,
                (flag2 ? 1 : 0),
                playerClan.Influence,
                BattleJoinStateFixture.previousInfluence,
                playerClan.ShouldStayInKingdomUntil.ToHours,
                BattleJoinStateFixture.previousStayUntil.ToHours,
                kingdom?.RulingClan?.StringId ?? "",
                BattleJoinStateFixture.partnerClan?.StringId ?? ""
            });
            BattleJoinStateFixture.kingdomStateMatches = flag;
            BattleJoinStateFixture.kingdomRulingMatches = flag2;
            BattleJoinStateFixture.fixtureStatus = detail2;
            // All snapshot fields are reset to defaults so a later activation cannot reuse stale
            // values. The colours reset to 0 and the times to CampaignTime.Zero.
            BattleJoinStateFixture.kingdomFixtureActive = false;
            BattleJoinStateFixture.fixtureKingdom = null;
            BattleJoinStateFixture.previousKingdom = null;
            BattleJoinStateFixture.partnerClan = null;
            BattleJoinStateFixture.isSuspended = false;
            BattleJoinStateFixture.previousMercenaryMultiplier = 0;
            BattleJoinStateFixture.previousStayUntil = CampaignTime.Zero;
            BattleJoinStateFixture.endTime = CampaignTime.Zero;
            BattleJoinStateFixture.previousInfluence = 0f;
            BattleJoinStateFixture.previousColor = 0U;
            BattleJoinStateFixture.previousColor2 = 0U;
            BattleJoinStateFixture.fixtureRole = "";
            // The restored state is pushed to the other side as well, under its own reason tag.
            BannerlordTogether.ClanModeSyncBehavior.Instance?.ForceSendLocalSnapshot("e2e-kingdom-service-fixture-restore");
            message = detail2;
            return true;
        }

        /// <summary>
        /// Checks that the live fief still matches the activation flags. expectRemoteOwner requires
        /// the owner to be the remote clan, and otherwise the owner must be the player clan. The
        /// governor checks then apply. detail names the first check that fails.
        /// </summary>
        private static bool ValidateActiveFiefFixture(bool expectVacantGovernor, bool expectGovernor, bool expectRemoteOwner, bool expectPlayerClanGovernor, out string detail)
        {
            detail = "";
            if (BattleJoinStateFixture.fiefSettlement?.Town == null)
            {
                detail = "active fief fixture state incomplete";
                return false;
            }
            Clan ownerClan = BattleJoinStateFixture.fiefSettlement.OwnerClan;
            if (expectRemoteOwner)
            {
                Clan clan = RemoteClanSync.FindRemoteClan();
                if (clan == null || ownerClan != clan)
                {
                    detail = "active fief fixture owner is not the remote clan: owner=" + ownerClan?.StringId;
                    return false;
                }
            }
            else if (ownerClan != Clan.PlayerClan)
            {
                detail = "active fief fixture owner is not the player clan: owner=" + ownerClan?.StringId;
                return false;
            }
            Hero governor = BattleJoinStateFixture.fiefSettlement.Town.Governor;
            if (expectVacantGovernor && governor != null)
            {
                detail = "active fief fixture has governor " + (governor.StringId ?? "unknown");
                return false;
            }
            if (expectGovernor && governor == null)
            {
                detail = "active fief fixture has no governor";
                return false;
            }
            if (expectPlayerClanGovernor)
            {
                // A player governor counts if they belong to the player clan or are its companion.
                // The governor's GovernorOf must also point back at this fief's Town, so the slot
                // and the hero agree.
                bool flag = governor != null && (governor.Clan == Clan.PlayerClan || governor.CompanionOf == Clan.PlayerClan);
                bool flag2 = governor?.GovernorOf == BattleJoinStateFixture.fiefSettlement.Town;
                if (!flag || !flag2)
                {
                    detail = "active fief fixture lacks player governor assignment: governor=" + (governor?.StringId ?? "none") + " clan=" + (governor?.Clan?.StringId ?? "none") + " companionOf=" + (governor?.CompanionOf?.StringId ?? "none") + " " + string.Format("backlink={0}", (flag2 ? 1 : 0));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the fief fixture from the sidecar and restores it at once by direct assignment.
        /// The sidecar's nativeAction line is not read. Each id must resolve, and the fief must
        /// still belong to the player clan, or nothing is changed.
        /// </summary>
        private static bool LoadFiefFixtureFromSidecar(out string message)
        {
            message = "";
            if (!BattleJoinStateFixture.ReadFiefSidecar(out string text, out string text2, out string text3, out message))
            {
                return false;
            }
            Settlement settlement = Settlement.Find(text);
            if (settlement?.Town == null)
            {
                message = "sidecar settlement not found or not a fief: " + text;
                return false;
            }
            Clan clan = Clan.FindFirst((Clan candidate) => candidate.StringId == text2);
            if (clan == null)
            {
                message = "sidecar previous owner clan not found: " + text2;
                return false;
            }
            // A blank governor id means the fief had no governor and restores as null. A non-blank
            // id that no longer resolves fails, so a vacant slot is not put in place of a missing
            // hero.
            Hero hero = string.IsNullOrWhiteSpace(text3) ? null : Hero.Find(text3);
            if (!string.IsNullOrWhiteSpace(text3) && hero == null)
            {
                message = "sidecar previous governor not found: " + text3;
                return false;
            }
            if (settlement.OwnerClan != Clan.PlayerClan)
            {
                message = "sidecar fief is not currently owned by player clan: " + settlement.StringId + " owner=" + settlement.OwnerClan?.StringId;
                return false;
            }
            BattleJoinStateFixture.fiefSettlement = settlement;
            BattleJoinStateFixture.clan = clan;
            BattleJoinStateFixture.fiefPreviousGovernor = hero;
            BattleJoinStateFixture.fiefFixtureSummary = BattleJoinStateFixture.BuildFiefKey(settlement);
            BattleJoinStateFixture.fiefNativeAction = false;
            BattleJoinStateFixture.fiefFixtureActive = true;
            return BattleJoinStateFixture.RestoreFiefFixture(out message);
        }

        /// <summary>
        /// Hands the fief back to the previous owner clan's leader through
        /// ChangeOwnerOfSettlementAction and then puts back the previous governor. Returns true
        /// with no change when no fixture is active.
        /// </summary>
        private static bool RestoreFiefViaNativeAction(out string message)
        {
            message = "";
            if (!BattleJoinStateFixture.fiefFixtureActive)
            {
                return true;
            }
            if (BattleJoinStateFixture.fiefSettlement?.Town == null || BattleJoinStateFixture.clan == null)
            {
                message = "fief fixture state incomplete";
                return false;
            }
            Hero leader = BattleJoinStateFixture.clan.Leader;
            if (leader == null)
            {
                message = "previous fief owner clan has no leader: " + BattleJoinStateFixture.clan.StringId;
                return false;
            }
            // An exception from the native action or the governor write is returned as a message.
            // In that case the fixture fields stay set, so the fixture still counts as active.
            try
            {
                ChangeOwnerOfSettlementAction.ApplyByDefault(leader, BattleJoinStateFixture.fiefSettlement);
                BattleJoinStateFixture.fiefSettlement.Town.Governor = BattleJoinStateFixture.fiefPreviousGovernor;
                BattleJoinStateFixture.fiefSettlement.Party.SetVisualAsDirty();
            }
            catch (Exception ex)
            {
                message = "native fief restore failed: " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            // Records the restore before clearing. previousOwner holds the previous governor hero,
            // not the owner clan.
            BattleJoinStateFixture.lastSettlement = BattleJoinStateFixture.fiefSettlement;
            BattleJoinStateFixture.previousClan = BattleJoinStateFixture.clan;
            BattleJoinStateFixture.previousOwner = BattleJoinStateFixture.fiefPreviousGovernor;
            BattleJoinStateFixture.fiefFixtureActive = false;
            BattleJoinStateFixture.fiefSettlement = null;
            BattleJoinStateFixture.clan = null;
            BattleJoinStateFixture.fiefPreviousGovernor = null;
            BattleJoinStateFixture.fiefFixtureSummary = "";
            BattleJoinStateFixture.fiefNativeAction = false;
            return true;
        }

        /// <summary>
        /// Restores by writing the saved owner clan and governor straight onto the Town, without
        /// the native ownership action. It then records the restore in the last-restore fields and
        /// clears the fixture the same way RestoreFiefViaNativeAction does.
        /// </summary>
        private static bool RestoreFiefFixture(out string message)
        {
            message = "";
            if (!BattleJoinStateFixture.fiefFixtureActive)
            {
                return true;
            }
            if (BattleJoinStateFixture.fiefSettlement?.Town == null || BattleJoinStateFixture.clan == null)
            {
                message = "fief fixture state incomplete";
                return false;
            }
            BattleJoinStateFixture.fiefSettlement.Town.OwnerClan = BattleJoinStateFixture.clan;
            BattleJoinStateFixture.fiefSettlement.Town.Governor = BattleJoinStateFixture.fiefPreviousGovernor;
            BattleJoinStateFixture.fiefSettlement.Party.SetVisualAsDirty();
            BattleJoinStateFixture.lastSettlement = BattleJoinStateFixture.fiefSettlement;
            BattleJoinStateFixture.previousClan = BattleJoinStateFixture.clan;
            BattleJoinStateFixture.previousOwner = BattleJoinStateFixture.fiefPreviousGovernor;
            BattleJoinStateFixture.fiefFixtureActive = false;
            BattleJoinStateFixture.fiefSettlement = null;
            BattleJoinStateFixture.clan = null;
            BattleJoinStateFixture.fiefPreviousGovernor = null;
            BattleJoinStateFixture.fiefFixtureSummary = "";
            BattleJoinStateFixture.fiefNativeAction = false;
            return true;
        }

        /// <summary>
        /// Writes four key=value lines, with a missing owner or governor id written as an empty
        /// value. Any exception is discarded, so the fixture stays active even if no file was
        /// written, and LoadFiefFixtureFromSidecar would then report the file as not found.
        /// </summary>
        private static void WriteFiefSidecar(Settlement settlement, Clan previousOwner, Hero previousGovernor, bool usedNativeAction)
        {
            try
            {
                string path = BattleJoinStateFixture.GetSidecarPath();
                string directoryName = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }
                File.WriteAllLines(path, new string[]
                {
                    "settlement=" + settlement.StringId,
                    "previousOwnerClan=" + previousOwner?.StringId,
                    "previousGovernor=" + previousGovernor?.StringId,
                    "nativeAction=" + (usedNativeAction ? "1" : "0")
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses the sidecar into a case-insensitive map. The split is at the first '=', so
        /// "settlement=a=b" yields "a=b". Lines with no '=' or starting with '=' are skipped, and a
        /// repeated key keeps its last value. Settlement and previous owner are required; the
        /// governor may be missing, which leaves it null.
        /// </summary>
        private static bool ReadFiefSidecar(out string settlementId, out string previousOwnerClanId, out string previousGovernorHeroId, out string message)
        {
            settlementId = "";
            previousOwnerClanId = "";
            previousGovernorHeroId = "";
            message = "";
            string path = BattleJoinStateFixture.GetSidecarPath();
            if (!File.Exists(path))
            {
                message = "fief fixture sidecar not found: " + path;
                return false;
            }
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string text in File.ReadAllLines(path))
            {
                int num = text.IndexOf('=');
                if (num > 0)
                {
                    dictionary[text.Substring(0, num).Trim()] = text.Substring(num + 1).Trim();
                }
            }
            dictionary.TryGetValue("settlement", out settlementId);
            dictionary.TryGetValue("previousOwnerClan", out previousOwnerClanId);
            dictionary.TryGetValue("previousGovernor", out previousGovernorHeroId);
            if (string.IsNullOrWhiteSpace(settlementId) || string.IsNullOrWhiteSpace(previousOwnerClanId))
            {
                message = "fief fixture sidecar is incomplete: " + path;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the sidecar beside the test result log, e.g. a log at results/log.txt gives
        /// results/shared-clan-fief-fixture.txt. With no directory part it falls back to a
        /// test-results folder under the current directory.
        /// </summary>
        private static string GetSidecarPath()
        {
            string directoryName = Path.GetDirectoryName(TestResultLogger.GetOutputPath());
            if (string.IsNullOrWhiteSpace(directoryName))
            {
                directoryName = Path.Combine(Environment.CurrentDirectory, "test-results");
            }
            return Path.Combine(directoryName, "shared-clan-fief-fixture.txt");
        }

        /// <summary>
        /// Gives the workshop back to its original owner with the original type and capital,
        /// undoing the raised capital from activation. Returns true with no change when no fixture
        /// is active.
        /// </summary>
        private static bool RestoreWorkshopFixture(out string message)
        {
            message = "";
            if (!BattleJoinStateFixture.workshopFixtureActive)
            {
                return true;
            }
            if (BattleJoinStateFixture.fixtureWorkshop == null || BattleJoinStateFixture.fixtureWorkshopOwner == null || BattleJoinStateFixture.fixtureWorkshopType == null)
            {
                message = "workshop fixture state incomplete";
                return false;
            }
            // The current owner is read before the change so the event reports who is being
            // replaced.
            Hero owner = BattleJoinStateFixture.fixtureWorkshop.Owner;
            BattleJoinStateFixture.fixtureWorkshop.ChangeOwnerOfWorkshop(BattleJoinStateFixture.fixtureWorkshopOwner, BattleJoinStateFixture.fixtureWorkshopType, BattleJoinStateFixture.fixtureWorkshopCapital);
            CampaignEventDispatcher.Instance.OnWorkshopOwnerChanged(BattleJoinStateFixture.fixtureWorkshop, owner);
            BattleJoinStateFixture.workshopFixtureActive = false;
            BattleJoinStateFixture.fixtureWorkshop = null;
            BattleJoinStateFixture.fixtureWorkshopOwner = null;
            BattleJoinStateFixture.fixtureWorkshopType = null;
            BattleJoinStateFixture.fixtureWorkshopCapital = 0;
            BattleJoinStateFixture.ResetTestState();
            return true;
        }

        /// <summary>
        /// Sells the fixture workshop back to its original owner through the player-selling action
        /// and records the hero's gold before and after. queueLength gets the workshop model's cost
        /// for a notable, taken before the sale.
        /// </summary>
        private static bool SellWorkshopFixture(out string message)
        {
            message = "";
            if (!BattleJoinStateFixture.workshopFixtureActive || BattleJoinStateFixture.fixtureWorkshop == null || BattleJoinStateFixture.fixtureWorkshopOwner == null || BattleJoinStateFixture.fixtureWorkshopType == null)
            {
                message = "workshop fixture state incomplete";
                return false;
            }
            if (BattleJoinStateFixture.fixtureWorkshop.Owner != Hero.MainHero)
            {
                message = "workshop fixture owner is '" + BattleJoinStateFixture.fixtureWorkshop.Owner?.StringId + "', expected main hero";
                return false;
            }
            BattleJoinStateFixture.goldBeforeSale = Hero.MainHero.Gold;
            BattleJoinStateFixture.queueLength = Campaign.Current.Models.WorkshopModel.GetCostForNotable(BattleJoinStateFixture.fixtureWorkshop);
            ChangeOwnerOfWorkshopAction.ApplyByPlayerSelling(BattleJoinStateFixture.fixtureWorkshop, BattleJoinStateFixture.fixtureWorkshopOwner, BattleJoinStateFixture.fixtureWorkshopType);
            BattleJoinStateFixture.goldAfterSale = Hero.MainHero.Gold;
            // The sale counts as the teardown, so the fixture fields are cleared here and
            // RestoreWorkshopFixture has nothing left to undo.
            BattleJoinStateFixture.workshopFixtureActive = false;
            BattleJoinStateFixture.fixtureWorkshop = null;
            BattleJoinStateFixture.fixtureWorkshopOwner = null;
            BattleJoinStateFixture.fixtureWorkshopType = null;
            BattleJoinStateFixture.fixtureWorkshopCapital = 0;
            return true;
        }

        /// <summary>
        /// Sets the workshop's capital by calling ChangeOwnerOfWorkshop with the main hero, who
        /// already owns it, so only the capital changes. The current type is kept, or the stored
        /// type if it is null. With notify the owner-changed event fires with the main hero as the
        /// previous owner.
        /// </summary>
        private static bool ApplyWorkshopCapital(int capital, bool notify, out string message)
        {
            message = "";
            if (!BattleJoinStateFixture.workshopFixtureActive || BattleJoinStateFixture.fixtureWorkshop == null || BattleJoinStateFixture.fixtureWorkshopType == null)
            {
                message = "workshop fixture state incomplete";
                return false;
            }
            if (BattleJoinStateFixture.fixtureWorkshop.Owner != Hero.MainHero)
            {
                message = "workshop fixture owner is '" + BattleJoinStateFixture.fixtureWorkshop.Owner?.StringId + "', expected main hero";
                return false;
            }
            Hero owner = BattleJoinStateFixture.fixtureWorkshop.Owner;
            BattleJoinStateFixture.fixtureWorkshop.ChangeOwnerOfWorkshop(Hero.MainHero, BattleJoinStateFixture.fixtureWorkshop.WorkshopType ?? BattleJoinStateFixture.fixtureWorkshopType, capital);
            if (notify)
            {
                CampaignEventDispatcher.Instance.OnWorkshopOwnerChanged(BattleJoinStateFixture.fixtureWorkshop, owner);
            }
            return true;
        }

        /// <summary>
        /// Writes the warehouse input flag and stock ratio straight through the campaign behavior.
        /// GetWorkshopFixture supplies the workshop or the failure status.
        /// </summary>
        private static bool SetWorkshopWarehouseInputs(bool enabled, float ratio, out string message, out OperationStatus cp)
        {
            message = "";
            Workshop workshop;
            if (!BattleJoinStateFixture.GetWorkshopFixture(out workshop, out cp))
            {
                message = cp.FailureReason;
                return false;
            }
            IWorkshopWarehouseCampaignBehavior campaignBehavior = Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
            if (campaignBehavior == null)
            {
                cp = BattleJoinStateFixture.Failure("workshop warehouse behavior not active");
                message = cp.FailureReason;
                return false;
            }
            campaignBehavior.SetIsGettingInputsFromWarehouse(workshop, enabled);
            campaignBehavior.SetStockProductionInWarehouseRatio(workshop, ratio);
            return true;
        }

        /// <summary>
        /// Applies the same two settings through the clan finance workshop view model, the way the
        /// UI does. The callbacks passed to it do nothing.
        /// </summary>
        private static bool SetWarehouseFromClanFinance(bool enabled, float ratio, out string message, out OperationStatus cp)
        {
            message = "";
            Workshop workshop;
            if (!BattleJoinStateFixture.GetWorkshopFixture(out workshop, out cp))
            {
                message = cp.FailureReason;
                return false;
            }
            IWorkshopWarehouseCampaignBehavior campaignBehavior = Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
            if (campaignBehavior == null)
            {
                cp = BattleJoinStateFixture.Failure("workshop warehouse behavior not active");
                message = cp.FailureReason;
                return false;
            }
            TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance.ClanFinanceWorkshopItemVM clanFinanceWorkshopItemVM = new TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance.ClanFinanceWorkshopItemVM(workshop, delegate (TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance.ClanFinanceWorkshopItemVM _)
            {
            }, delegate ()
            {
            }, delegate (TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanCardSelectionInfo _)
            {
            });
            // ExecuteToggleWarehouseUsage flips the setting, so it is only called when the current
            // value differs from the one requested.
            if (campaignBehavior.IsGettingInputsFromWarehouse(workshop) != enabled)
            {
                clanFinanceWorkshopItemVM.ExecuteToggleWarehouseUsage();
            }
            // The ratio must equal one of the selector's entries within 0.001. A ratio between
            // entries fails with no change to the ratio, though the usage toggle above has already
            // been applied.
            int num = -1;
            for (int i = 0; i < clanFinanceWorkshopItemVM.WarehousePercentageSelector.ItemList.Count; i++)
            {
                if (Math.Abs(clanFinanceWorkshopItemVM.WarehousePercentageSelector.ItemList[i].Percentage - ratio) <= 0.001f)
                {
                    num = i;
                    break;
                }
            }
            if (num < 0)
            {
                cp = BattleJoinStateFixture.Failure(string.Format("warehouse ratio '{0:0.###}' is not exposed by ClanFinanceWorkshopItemVM", ratio));
                message = cp.FailureReason;
                return false;
            }
            // The ratio is applied by setting SelectedIndex on the view model's selector, not by a
            // call to the behavior. The success status describes the workshop as the behavior now
            // reports it.
            clanFinanceWorkshopItemVM.WarehousePercentageSelector.SelectedIndex = num;
            cp = BattleJoinStateFixture.Success(1, BattleJoinStateFixture.DescribeWorkshop(workshop, campaignBehavior));
            return true;
        }

        /// <summary>
        /// Changes the fixture workshop's production type, either through the finance view model's
        /// private OnManageWorkshopDone callback (uiPath) or through
        /// ChangeProductionTypeOfWorkshopAction. Unknown and hidden types are rejected before
        /// anything changes.
        /// </summary>
        private static bool ChangeWorkshopType(string toType, bool uiPath, out string message, out OperationStatus cp)
        {
            message = "";
            Workshop workshop;
            if (!BattleJoinStateFixture.GetWorkshopFixture(out workshop, out cp))
            {
                message = cp.FailureReason;
                return false;
            }
            WorkshopType @object = MBObjectManager.Instance.GetObject<WorkshopType>(toType);
            if (@object == null || @object.IsHidden)
            {
                cp = BattleJoinStateFixture.Failure("workshop type '" + toType + "' not available");
                message = cp.FailureReason;
                return false;
            }
            if (uiPath)
            {
                TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance.ClanFinanceWorkshopItemVM clanFinanceWorkshopItemVM = new TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance.ClanFinanceWorkshopItemVM(workshop, delegate (TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance.ClanFinanceWorkshopItemVM _)
                {
                }, delegate ()
                {
                }, delegate (TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanCardSelectionInfo _)
                {
                });
                // OnManageWorkshopDone is non-public, so it is found by reflection and the call
                // fails with a message if it cannot be found. It gets a list holding the new type
                // and a no-op callback.
                MethodInfo method = typeof(TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance.ClanFinanceWorkshopItemVM).GetMethod("OnManageWorkshopDone", BindingFlags.Instance | BindingFlags.NonPublic);
                if (method == null)
                {
                    cp = BattleJoinStateFixture.Failure("ClanFinanceWorkshopItemVM.OnManageWorkshopDone not found");
                    message = cp.FailureReason;
                    return false;
                }
                method.Invoke(clanFinanceWorkshopItemVM, new object[]
                {
                    new List<object>
                    {
                        @object
                    },
                    (Action)delegate ()
                    {
                    }
                });
            }
            else
            {
                ChangeProductionTypeOfWorkshopAction.Apply(workshop, @object, true);
            }
            // The status reports the type the workshop now has, not the one requested, so a caller
            // can compare the two.
            cp = BattleJoinStateFixture.SuccessString(workshop.WorkshopType?.StringId ?? "");
            return true;
        }

        /// <summary>
        /// Returns TargetId when it has visible text, then ExpectedString, then "".
        /// </summary>
        private static string GetCommandTarget(TestCommandPacket command)
        {
            return !string.IsNullOrWhiteSpace(command.TargetId) ? command.TargetId : (command.ExpectedString ?? "");
        }
    }
}
