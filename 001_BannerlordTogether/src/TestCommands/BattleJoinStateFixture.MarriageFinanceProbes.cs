/*
 * Helpers for a test-command fixture that pick heroes for marriage tests, read the stored result
 * of the last marriage action, and probe clan gold and caravan finance handling. Hero searches
 * sort by StringId, so the same world state gives the same pick each run. The Verify helpers and
 * ResolveCompletionSpouse read MarriageSyncBehavior.Instance.LastResult, so they only succeed
 * after a marriage action has stored a result. The caravan probes feed hand-built
 * CaravanIncomePacket values into WorkshopCaravanSyncBehavior.HandleCaravanIncome, then compare
 * the main hero's gold and the CaravanFinanceCache contents with fixed expected numbers. Results
 * go into an OperationStatus whose ObservedValue is a ';'-separated list of key=value pairs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Authority;
using BannerlordTogether;
using BannerlordTogether.Marriage;
using BannerlordTogether.Testing;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Library;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        /// <summary>
        /// Builds a SpouseProfile from the main hero's current spouse and returns
        /// SpouseMigrationEvaluator's verdict on it, so a test can see how the live spouse would be
        /// classified.
        /// </summary>
        private static SpouseMigrationResult BuildSpouseSyncRequest()
        {
            Hero? player=Hero.MainHero;
            Hero? spouse=player?.Spouse;
            // Host maps to Value1, client to Value2, anything else to Value0; the host test runs
            // first, so it wins if both flags were set. The same mapping is repeated in
            // ApplyClanGoldChange.
            LayerKind localSlot=BannerlordTogether.CoopSession.IsHost?LayerKind.Value1:BannerlordTogether.CoopSession.IsClient?LayerKind.Value2:LayerKind.Value0;

            // A missing main hero also ends here, because player?.Spouse is then null. The profile
            // has present=false and every other flag false.
            if(spouse is null)
            {
                return SpouseMigrationEvaluator.Evaluate(new SpouseProfile(localSlot,false,"",false,false,false,false,false,false,false,false,false));
            }

            MobileParty? spouseParty=spouse.PartyBelongedTo;
            // The spouse counts as remote if its id equals the session's ghost hero id, or its
            // clan id passes RemoteClanSync.IsRemoteKey. Null ids are compared as empty strings.
            bool isRemoteSpouse=string.Equals(spouse.StringId??"",BannerlordTogether.CoopSession.GhostHeroStringId??"",StringComparison.Ordinal)
                    ||spouse.Clan is not null&&RemoteClanSync.IsRemoteKey(spouse.Clan.StringId);
            // True if the spouse is pregnant, has any children, or is listed among the player's
            // own children; a null Children list counts as no ties.
            bool hasFamilyTies=spouse.IsPregnant||spouse.Children?.Count>0||player?.Children?.Contains(spouse)==true;
            LayerKind slot=localSlot;
            bool present=true;
            string spouseId=spouse.StringId??"";
            bool isHumanPlayer=spouse.IsHumanPlayerCharacter;
            bool isRemote=isRemoteSpouse;
            // Requires the spouse to lead the party it belongs to; simply riding in someone else's
            // party gives false.
            bool leadsParty=spouseParty is not null&&spouseParty.LeaderHero==spouse;
            bool inArmy=spouseParty?.Army is not null;
            bool isGovernor=spouse.GovernorOf is not null;
            // Either the prisoner flag or being held by a party marks the spouse as a prisoner.
            bool isPrisoner=spouse.IsPrisoner||spouse.PartyBelongedToAsPrisoner is not null;
            // True only when the spouse has an issue whose quest exists and is ongoing; a null
            // anywhere in the chain gives false.
            bool hasActiveQuest=spouse.Issue?.IssueQuest?.IsOngoing==true;

            // Arguments are positional and must follow the SpouseProfile constructor's order; the
            // second-to-last is whether the spouse's party is in a map event.
            return SpouseMigrationEvaluator.Evaluate(new SpouseProfile(slot,present,spouseId,isHumanPlayer,isRemote,leadsParty,inArmy,isGovernor,isPrisoner,hasActiveQuest,
                spouseParty?.MapEvent is not null,hasFamilyTies));
        }

        /// <summary>
        /// Tries every ordered pair of heroes passing IsEligibleLordNoSpouse and returns the first
        /// whose marriage preflight IsApplied. Because both loops run over the same list, each
        /// opposite-gender pair is checked in both orders. Example: with A (male), B (female), C
        /// (male) sorted as shown, the checks are A-B, B-A, B-C, C-B, and A-C is skipped. In the
        /// worst case this is n squared preflight calls.
        /// </summary>
        private static bool FindNativeMarriageCouple(out string firstHeroId,out string secondHeroId,out string error)
        {
            firstHeroId="";
            secondHeroId="";
            error="";

            if(Campaign.Current is null)
            {
                error="campaign not loaded";
                return false;
            }

            // Sorting by StringId makes the chosen couple repeatable for the same set of heroes.
            List<Hero> candidates=Hero.AllAliveHeroes.Where(DelegateCache.Instance.IsEligibleLordNoSpouse).OrderBy(hero=>hero.StringId).ToList();
            foreach(Hero first in candidates)
            {
                foreach(Hero second in candidates)
                {
                    if(ReferenceEquals(first,second)||first.IsFemale==second.IsFemale)
                    {
                        continue;
                    }

                    if(MarriagePreflight.EvaluatePreflight(first.StringId,second.StringId).IsApplied())
                    {
                        firstHeroId=first.StringId;
                        secondHeroId=second.StringId;
                        return true;
                    }
                }
            }

            // Reached only when no opposite-gender pair passes preflight, including when there are
            // fewer than two candidates.
            error="no native marriage preflight-safe NPC couple found";
            return false;
        }

        /// <summary>
        /// Pairs the first tracked clan lord, in StringId order, with the first suitor that passes
        /// the opposite-gender filter. Unlike FindNativeMarriageCouple, no marriage preflight is
        /// run, so the pair is only filtered, not checked as marriageable.
        /// </summary>
        private static bool FindSyntheticRemoteMarriagePair(out string firstHeroId,out string secondHeroId,out string error)
        {
            firstHeroId="";
            secondHeroId="";
            error="";

            if(Campaign.Current is null)
            {
                error="campaign not loaded";
                return false;
            }

            List<Hero> clanLords=Hero.AllAliveHeroes
                .Where(DelegateCache.Instance.IsTrackedClanLord)
                .OrderBy(hero=>hero.StringId)
                .ToList();
            List<Hero> suitors=Hero.AllAliveHeroes
                .Where(DelegateCache.Instance.IsEligibleLordNoSpouseB)
                .OrderBy(hero=>hero.StringId)
                .ToList();

            foreach(Hero lord in clanLords)
            {
                // A fresh filter object holds the current lord, and its HasOppositeGender method
                // is the predicate, so every lord is matched against the full sorted suitor list.
                Hero? partner=suitors.FirstOrDefault(new OppositeGenderHeroFilter{referenceHero=lord}.HasOppositeGender);
                if(partner is null)
                {
                    // Lords with no matching suitor are skipped, and the next lord in order is
                    // tried.
                    continue;
                }

                firstHeroId=lord.StringId;
                secondHeroId=partner.StringId;
                return true;
            }

            error="no synthetic remote marriage pair found";
            return false;
        }

        /// <summary>
        /// Finds a spouse candidate for the main hero among the heroes passing the eligible-suitor
        /// filter, taking the lowest StringId.
        /// </summary>
        private static bool FindPlayerMarriagePair(out string playerHeroId,out string spouseHeroId,out string error)
        {
            playerHeroId="";
            spouseHeroId="";
            error="";
            if(Campaign.Current is null||Hero.MainHero is null)
            {
                error="campaign/player hero not loaded";
                return false;
            }

            Hero player=Hero.MainHero;
            if(player.Spouse is not null)
            {
                // An existing marriage is dissolved before the search and is not restored, even if
                // no candidate is found afterwards, so this call changes game state whether or not
                // it succeeds.
                ClearMarriage(player,"player-marriage-pair");
            }

            Hero? spouse=Hero.AllAliveHeroes
                .Where(new EligibleSuitorFilter{referenceHero=player}.IsEligibleOppositeGenderLord)
                .OrderBy(hero=>hero.StringId)
                .FirstOrDefault();
            if(spouse is null)
            {
                error="no player marriage probe spouse found";
                return false;
            }

            playerHeroId=player.StringId;
            spouseHeroId=spouse.StringId;
            return true;
        }

        /// <summary>
        /// Like FindPlayerMarriagePair, but prefers candidates for which HasGovernor is true, then
        /// IsPrisonerOfParty, then the lowest StringId. Descending order on a bool puts true first.
        /// Example: X (no governor, prisoner) and Y (governor, not prisoner) gives Y, because the
        /// governor key is compared first.
        /// </summary>
        private static bool FindPartyBoundPlayerSpouse(out string playerHeroId,out string spouseHeroId,out string error)
        {
            playerHeroId="";
            spouseHeroId="";
            error="";
            if(Campaign.Current is null||Hero.MainHero is null)
            {
                error="campaign/player hero not loaded";
                return false;
            }

            Hero player=Hero.MainHero;
            if(player.Spouse is not null)
            {
                // The marriage is cleared before the search and stays cleared even on failure.
                ClearMarriage(player,"unsafe-clan-after-pair");
            }

            Hero? spouse=Hero.AllAliveHeroes
                .Where(new EligiblePartyLeaderFilter{referenceHero=player}.IsEligiblePartyLeaderOppositeGender)
                .OrderByDescending(DelegateCache.Instance.HasGovernor)
                .ThenByDescending(DelegateCache.Instance.IsPrisonerOfParty)
                .ThenBy(hero=>hero.StringId)
                .FirstOrDefault();
            if(spouse is null)
            {
                error="no party-bound unsafe player marriage probe spouse found";
                return false;
            }

            playerHeroId=player.StringId;
            spouseHeroId=spouse.StringId;
            return true;
        }

        /// <summary>
        /// Removes the marriage link from the player's side, and from the spouse's side only if it
        /// points back at the player, so a one-sided link on the spouse is left alone. Failures are
        /// logged and swallowed, so callers go on whatever happens.
        /// </summary>
        private static void ClearMarriage(Hero player,string source)
        {
            Hero? spouse=player.Spouse;
            if(spouse is null)
            {
                return;
            }

            // Id and clan are taken before the links are cleared, so the log names the former
            // spouse.
            string spouseId=spouse.StringId;
            string spouseClanId=spouse.Clan?.StringId??"";
            try
            {
                // The spouse's side is cleared first; if that throws, player.Spouse is not reached
                // and stays set.
                if(spouse.Spouse==player)
                {
                    spouse.Spouse=null;
                }

                player.Spouse=null;
                global::Diagnostics.DiagnosticLog2.Info("[MARRIAGE] E2EProbeClearMarriage source="+source+" player="+player.StringId+" spouse="+spouseId+" spouseClan="+spouseClanId);
            }
            catch(Exception ex)
            {
                global::Diagnostics.DiagnosticLog2.Info("[MARRIAGE] E2EProbeClearMarriageFailed source="+source+" player="+player.StringId+" spouse="+spouseId+" ex="+ex.GetType().Name+":"+ex.Message);
            }
        }

        /// <summary>
        /// Returns false only when no marriage result is stored. Otherwise it returns true and puts
        /// 1 or 0 in the status to show whether the step flag is set, so callers must read the
        /// status and not just the return value. HasFlag on a multi-bit step is 1 only when every
        /// bit is set.
        /// </summary>
        private static bool VerifyNativeRepairRequired(MarriageApplyFlags step,out OperationStatus status)
        {
            MarriageSyncBehavior? behavior=MarriageSyncBehavior.Instance;
            if(behavior?.HasLastResult!=true)
            {
                status=Fail("no marriage action result");
                return false;
            }

            // The stored step mask is cast to MarriageApplyFlags so it can be tested with HasFlag.
            MarriageApplyFlags required=(MarriageApplyFlags)behavior.LastResult!.NativeRepairRequiredSteps;
            status=FromValue(required.HasFlag(step)?1:0,null);
            return true;
        }

        /// <summary>
        /// Same pattern as VerifyNativeRepairRequired, but it tests the mask of repair steps that
        /// completed.
        /// </summary>
        private static bool VerifyNativeRepairCompleted(MarriageApplyFlags step,out OperationStatus status)
        {
            MarriageSyncBehavior? behavior=MarriageSyncBehavior.Instance;
            if(behavior?.HasLastResult!=true)
            {
                status=Fail("no marriage action result");
                return false;
            }

            MarriageApplyFlags completed=(MarriageApplyFlags)behavior.LastResult!.NativeRepairCompletedSteps;
            status=FromValue(completed.HasFlag(step)?1:0,null);
            return true;
        }

        /// <summary>
        /// Same 1/0 pattern, tested against the clan cleanup steps recorded after marriage
        /// completion.
        /// </summary>
        private static bool VerifyClanCleanupStep(ClanCleanupStep step,out OperationStatus status)
        {
            MarriageSyncBehavior? behavior=MarriageSyncBehavior.Instance;
            if(behavior?.HasLastResult!=true)
            {
                status=Fail("no marriage action result");
                return false;
            }

            ClanCleanupStep cleanupSteps=(ClanCleanupStep)behavior.LastResult!.MarriageCompletionClanAfterCleanupSteps;
            status=FromValue(cleanupSteps.HasFlag(step)?1:0,null);
            return true;
        }

        /// <summary>
        /// Picks the hero id from AuxValue, then TargetId, then a fixed default when both are
        /// blank. It looks the hero up with Hero.Find and, failing that, scans the living heroes
        /// for an exact ordinal id match.
        /// </summary>
        private static bool ResolveCleanupFixtureSpouse(TestCommandPacket packet,out Hero? spouse,out OperationStatus status)
        {
            string heroId=
                !string.IsNullOrWhiteSpace(packet.AuxValue)
                    ?packet.AuxValue
                    :packet.TargetId;
            if(string.IsNullOrWhiteSpace(heroId))
            {
                heroId="lord_1_1_12";
            }

            spouse=Hero.Find(heroId)
               ??Hero.AllAliveHeroes.FirstOrDefault(
                   hero=>string.Equals(hero.StringId??"",heroId,StringComparison.Ordinal));
            if(spouse is null)
            {
                status=Fail("marriage cleanup fixture spouse '"+heroId+"' not found");
                return false;
            }

            // On success the status is left at its default; callers judge the outcome by the
            // return value.
            status=default;
            return true;
        }

        /// <summary>
        /// Finds the spouse proposed by the last marriage action, preferring the completion-stage
        /// id and falling back to the general proposed id when that one is blank.
        /// </summary>
        private static bool ResolveCompletionSpouse(out Hero? spouse,out OperationStatus status)
        {
            spouse=null;
            MarriageSyncBehavior? behavior=MarriageSyncBehavior.Instance;
            if(behavior?.HasLastResult!=true)
            {
                status=Fail("no marriage action result");
                return false;
            }

            string? spouseHeroId=behavior.LastResult!.MarriageCompletionProposedSpouseHeroId;
            if(string.IsNullOrWhiteSpace(spouseHeroId))
            {
                spouseHeroId=behavior.LastResult!.ProposedSpouseHeroId;
            }

            // Hero.Find is tried first, with a scan of the living heroes by exact ordinal id as a
            // fallback.
            spouse=Hero.Find(spouseHeroId)
                ??Hero.AllAliveHeroes.FirstOrDefault(
                    hero=>string.Equals(hero.StringId??"",spouseHeroId??"",StringComparison.Ordinal));
            if(spouse is null)
            {
                status=Fail("completion spouse not found");
                return false;
            }

            status=default;
            return true;
        }

        /// <summary>
        /// Exact ordinal match on StringId over Kingdom.All; a blank id fails before any search,
        /// with its own error text.
        /// </summary>
        private static bool FindKingdomById(string kingdomId,out Kingdom? kingdom,out string error)
        {
            kingdom=null;
            error="";
            if(string.IsNullOrWhiteSpace(kingdomId))
            {
                error="kingdom id missing";
                return false;
            }

            kingdom=Kingdom.All.FirstOrDefault(candidate=>
                string.Equals(candidate.StringId??"",kingdomId,StringComparison.Ordinal));
            if(kingdom is null)
            {
                error="kingdom '"+kingdomId+"' not found";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Computes the player clan's gold change with descriptions but applies nothing. It
        /// requires the active model to be a DefaultClanFinanceModel (or a subclass), because of
        /// the as-cast. On failure the status message is empty and the reason is in error.
        /// </summary>
        private static bool ProbeClanGoldChange(out string error,out OperationStatus status)
        {
            error="";
            status=default;

            DefaultClanFinanceModel? financeModel=Campaign.Current?.Models?.ClanFinanceModel as DefaultClanFinanceModel;
            if(financeModel is null)
            {
                status=Fail("");
                error="default clan finance model not active";
                return false;
            }

            if(Clan.PlayerClan is null)
            {
                status=Fail("");
                error="player clan not loaded";
                return false;
            }

            ExplainedNumber goldChange=financeModel.CalculateClanGoldChange(Clan.PlayerClan,includeDescriptions:true);
            status=Status("probed");
            // The result uses invariant culture and at most three decimals, for example 1234.5
            // gives "probed;result=1234.5".
            status.ObservedValue=
                "probed;result="+goldChange.ResultNumber.ToString("0.###", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Computes the player clan's gold change, rounds it, and gives that amount to the clan
        /// leader, or to the main hero if the clan has no leader. It records gold before and after,
        /// plus the world parties that the caravan/war-party filter matches for the local slot, so
        /// the effect on tracked parties can be inspected. Unlike the probe above, any clan finance
        /// model is accepted.
        /// </summary>
        private static bool ApplyClanGoldChange(out string error,out OperationStatus status)
        {
            error="";
            status=default;
            if(Campaign.Current?.Models?.ClanFinanceModel is null)
            {
                status=Fail("");
                error="clan finance model not active";
                return false;
            }

            Clan? playerClan=Clan.PlayerClan;
            if(playerClan is null)
            {
                status=Fail("");
                error="player clan not loaded";
                return false;
            }

            Hero? leader=playerClan.Leader??Hero.MainHero;
            if(leader is null)
            {
                status=Fail("");
                error="player clan leader not loaded";
                return false;
            }

            int goldBefore=leader.Gold;
            ExplainedNumber goldChange=Campaign.Current.Models.ClanFinanceModel.CalculateClanGoldChange(playerClan,false,true,false);
            // Rounded to whole gold because the gold action takes an int; for example a result of
            // 150.2 gives a delta of 150.
            int delta=MathF.Round(goldChange.ResultNumber);
            GiveGoldAction.ApplyBetweenCharacters(null,leader,delta,true);
            int goldAfter=leader.Gold;
            LayerKind localSlot=BannerlordTogether.CoopSession.IsHost?LayerKind.Value1:BannerlordTogether.CoopSession.IsClient?LayerKind.Value2:LayerKind.Value0;
            // Each matching registry entry is turned into a text description; the count and the
            // '|'-joined list go into the observed value.
            List<string> trackedParties=WorldPartyRegistry.Entries()
                .Where(new CaravanClosure{targetOwner=localSlot}.IsCaravanOrWarPartyOf)
                .Select(DelegateCache.Instance.DescribeEntry)
                .ToList();

            status=Status("applied");
            status.ObservedValue=
                "result="+goldChange.ResultNumber.ToString("0.###", CultureInfo.InvariantCulture)+";delta="+delta+";gold="+goldBefore+"->"+goldAfter+";"
                +"localSlot="+localSlot+";tracked="+trackedParties.Count+";parties="+string.Join("|",trackedParties);
            return true;
        }

        /// <summary>
        /// Sends a caravan income packet with the given gold and sync id 0 and passes only if the
        /// main hero's gold is unchanged. A change returns false with status "changed" and both
        /// gold values.
        /// </summary>
        private static bool ProbeCaravanIncomeIgnored(int gold,out string error,out OperationStatus status)
        {
            error="";
            status=default;

            if(WorkshopCaravanSyncBehavior.Instance is null)
            {
                status=Fail("");
                error="workshop/caravan sync behavior not active";
                return false;
            }

            if(Hero.MainHero is null)
            {
                status=Fail("");
                error="main hero not loaded";
                return false;
            }

            int goldBefore=Hero.MainHero.Gold;
            WorkshopCaravanSyncBehavior.Instance.HandleCaravanIncome(
                new BannerlordTogether.Packets.CaravanIncomePacket
                {
                    Gold=gold,
                    WorldPartySyncId=0UL,
                });
            int goldAfter=Hero.MainHero.Gold;
            if(goldAfter!=goldBefore)
            {
                status=Status("changed");
                status.ObservedValue=
                    "changed;before="+goldBefore+";after="+goldAfter+";gold="+gold;
                error="bare caravan income packet changed main hero gold";
                return false;
            }

            status=Status("ignored");
            status.ObservedValue=
                "ignored;before="+goldBefore+";after="+goldAfter+";gold="+gold;
            return true;
        }

        /// <summary>
        /// Client-only check that a caravan income packet carrying a sync id leaves the main hero's
        /// gold unchanged and stores its finance fields in CaravanFinanceCache. It reports
        /// "changed", "missing" or "recorded".
        /// </summary>
        private static bool ProbeSyncIdCaravanFinance(out string error,out OperationStatus status)
        {
            error="";
            status=default;

            if(!BannerlordTogether.CoopSession.IsClient)
            {
                status=Fail("");
                error="sync-id caravan finance packet probe must run on client";
                return false;
            }

            if(WorkshopCaravanSyncBehavior.Instance is null)
            {
                status=Fail("");
                error="workshop/caravan sync behavior not active";
                return false;
            }

            if(Hero.MainHero is null)
            {
                status=Fail("");
                error="main hero not loaded";
                return false;
            }

            const ulong probeSyncId=987654321UL;
            // Clearing the cache entry first means a stored snapshot can only come from this
            // call's packet, not from an earlier run.
            CaravanFinanceCache.Remove(probeSyncId);
            int goldBefore=Hero.MainHero.Gold;
            WorkshopCaravanSyncBehavior.Instance.HandleCaravanIncome(
                new BannerlordTogether.Packets.CaravanIncomePacket
                {
                    Gold=222,
                    WorldPartySyncId=probeSyncId,
                    Income=123,
                    Expense=-45,
                    OwnerIncome=67,
                    Wage=89,
                    IsSnapshot=true,
                });
            int goldAfter=Hero.MainHero.Gold;
            if(goldAfter!=goldBefore)
            {
                status=Status("changed");
                status.ObservedValue=
                    "changed;before="+goldBefore+";after="+goldAfter+";syncId="+probeSyncId;
                error="sync-id caravan finance packet changed main hero gold";
                return false;
            }

            // Any single mismatch, or a failed read, is reported as "missing". The values are
            // logged even then, so the log shows what the cache actually held.
            if(!CaravanFinanceCache.TryGetSnapshot(probeSyncId,out var income,out var expense,out var ownerIncome,out var wage,out var isSnapshot)
                ||income!=123||expense!=-45||ownerIncome!=67||wage!=89||!isSnapshot)
            {
                status=Status("missing");
                status.ObservedValue=
                    "missing;syncId="+probeSyncId+";income="+income+";expense="+expense+";ownerIncome="+ownerIncome+";wage="+wage+";snapshot="+(isSnapshot?1:0);
                error="sync-id caravan finance packet did not reach client proxy";
                return false;
            }

            status=Status("recorded");
            status.ObservedValue=
                "recorded;syncId="+probeSyncId+";income="+income+";expense="+expense+";ownerIncome="+ownerIncome+";wage="+wage+";before="+goldBefore+";after="+goldAfter;
            return true;
        }

        /// <summary>
        /// Client-only check of caravan finance payout for a registered caravan that has finance
        /// tracking. It always returns true once the packets have been sent; pass or fail is the
        /// outcome text in the status.
        /// </summary>
        private static bool ProbeClientCaravanPayout(string syncIdText,out string error,out OperationStatus status)
        {
            error="";
            status=default;

            if(!BannerlordTogether.CoopSession.IsClient)
            {
                status=Fail("");
                error="client caravan finance payout probe must run on client";
                return false;
            }

            if(WorkshopCaravanSyncBehavior.Instance is null)
            {
                status=Fail("");
                error="workshop/caravan sync behavior not active";
                return false;
            }

            // The id must parse as a non-zero ulong before any registry lookup.
            if(!TryParseNonZeroULong(syncIdText,out ulong syncId))
            {
                status=Fail("invalid world-party sync id '"+syncIdText+"'");
                return false;
            }

            MobileParty? caravan=WorldPartyRegistry.FindRegisteredParty(syncId,WorldPartyKind.Caravan);
            if(caravan is null)
            {
                status=Fail("client caravan missing syncId="+syncId);
                return false;
            }

            // The caravan must be both registered under this sync id and listed in the session's
            // synced caravan ids; otherwise the probe stops without sending packets.
            if(!BannerlordTogether.CoopSession.SyncedCaravanIds.Contains(caravan.StringId))
            {
                status=Fail("client caravan not finance-tracked syncId="+syncId+" party="+caravan.StringId);
                return false;
            }

            // The cache entry is removed first so that earlier income cannot change the reads
            // below.
            CaravanFinanceCache.Remove(syncId);
            WorkshopCaravanSyncBehavior.Instance.HandleCaravanIncome(
                new BannerlordTogether.Packets.CaravanIncomePacket
                {
                    Gold=0,
                    WorldPartySyncId=syncId,
                    Income=123,
                    Expense=0,
                    OwnerIncome=67,
                    Wage=89,
                    IsSnapshot=true,
                });
            // The same snapshot is sent twice on purpose: the expected visible income is still
            // 123, not 246, so a repeated snapshot must not add up.
            WorkshopCaravanSyncBehavior.Instance.HandleCaravanIncome(
                new BannerlordTogether.Packets.CaravanIncomePacket
                {
                    Gold=0,
                    WorldPartySyncId=syncId,
                    Income=123,
                    Expense=0,
                    OwnerIncome=67,
                    Wage=89,
                    IsSnapshot=true,
                });

            // Visible is read before payable for each packet. The expectations say a snapshot
            // shows 123 as visible but pays 0.
            bool snapshotVisibleRead=CaravanFinanceCache.ConsumeIncome(caravan,false,out int snapshotVisibleIncome);
            bool snapshotPayableRead=CaravanFinanceCache.ConsumeIncome(caravan,true,out int snapshotPayableIncome);

            // A non-snapshot packet with new owner income and wage values; the expected owner
            // income 71 and wage 91 mean the latest packet's values must replace the snapshot's.
            WorkshopCaravanSyncBehavior.Instance.HandleCaravanIncome(
                new BannerlordTogether.Packets.CaravanIncomePacket
                {
                    Gold=123,
                    WorldPartySyncId=syncId,
                    Income=123,
                    Expense=0,
                    OwnerIncome=71,
                    Wage=91,
                    IsSnapshot=false,
                });

            bool deltaVisibleRead=CaravanFinanceCache.ConsumeIncome(caravan,false,out int deltaVisibleIncome);
            bool deltaPayableRead=CaravanFinanceCache.ConsumeIncome(caravan,true,out int deltaPayableIncome);

            // A second payable read after the delta must give 0, so delta income is expected to
            // pay out only once.
            bool secondPayableRead=CaravanFinanceCache.ConsumeIncome(caravan,true,out int secondPayableIncome);
            bool ownerRead=CaravanFinanceCache.GetOwnerIncome(caravan,out int ownerIncome);
            bool wageRead=CaravanFinanceCache.GetWage(caravan,out int wage);

            // Every read must succeed and match; any difference turns the outcome into
            // "unexpected-finance-state", and every raw value is kept in the observed value for
            // diagnosis.
            string outcome=
                snapshotVisibleRead&&snapshotVisibleIncome==123
                &&snapshotPayableRead&&snapshotPayableIncome==0
                &&deltaVisibleRead&&deltaVisibleIncome==123
                &&deltaPayableRead&&deltaPayableIncome==123
                &&secondPayableRead&&secondPayableIncome==0
                &&ownerRead&&ownerIncome==71
                &&wageRead&&wage==91
                    ? "snapshot-safe-delta-payable-once"
                    : "unexpected-finance-state";

            status=Status(outcome);
            status.ObservedValue=
                outcome+";syncId="+syncId+";party="+caravan.StringId+";snapshotVisibleRead="+(snapshotVisibleRead?1:0)+";snapshotVisibleIncome="+snapshotVisibleIncome+";snapshotPayableRead="+(snapshotPayableRead?1:0)+";snapshotPayableIncome="+snapshotPayableIncome+";deltaVisibleRead="+(deltaVisibleRead?1:0)+";deltaVisibleIncome="+deltaVisibleIncome+";deltaPayableRead="+(deltaPayableRead?1:0)+";deltaPayableIncome="+deltaPayableIncome+";secondPayableRead="+(secondPayableRead?1:0)+";secondPayableIncome="+secondPayableIncome+";ownerRead="+(ownerRead?1:0)+";ownerIncome="+ownerIncome+";wageRead="+(wageRead?1:0)+";wage="+wage;
            return true;
        }

        /// <summary>
        /// Returns the fixture workshop only while the fixture flag is set and a workshop is
        /// stored; otherwise the out value is null.
        /// </summary>
        private static bool GetWorkshopFixture(out Workshop? workshop,out OperationStatus status)
        {
            workshop=null;
            if(!workshopFixtureActive||fixtureWorkshop is null)
            {
                status=Fail("workshop fixture not active");
                return false;
            }

            workshop=fixtureWorkshop;
            status=default;
            return true;
        }

        /// <summary>
        /// Takes the main hero's first owned workshop and the active warehouse behavior. If no
        /// workshop is found, the behavior is never looked up and stays null. If only the behavior
        /// is missing, the method returns false but the workshop out value is still set.
        /// </summary>
        private static bool FindMainHeroWorkshop(
            out Workshop? workshop,
            out IWorkshopWarehouseCampaignBehavior? warehouseBehavior,
            out OperationStatus status)
        {
            Hero? mainHero=Hero.MainHero;
            workshop=mainHero?.OwnedWorkshops?
                .FirstOrDefault();
            warehouseBehavior=null;
            if(workshop is null)
            {
                status=Fail("main hero owns no workshop");
                return false;
            }

            warehouseBehavior=Campaign.Current?
                .GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
            if(warehouseBehavior is null)
            {
                status=Fail("workshop warehouse behavior not active");
                return false;
            }

            status=default;
            return true;
        }
    }
}
