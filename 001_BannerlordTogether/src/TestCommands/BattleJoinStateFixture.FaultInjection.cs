/*
 * Test-fixture helpers for end-to-end checks of a co-op client. The central pieces: force a lord
 * party out of the client's campaign and confirm it no longer resolves, build and tear down
 * throwaway "shell" lord parties, and drive BattleSyncBehavior's private lord-shell quarantine
 * state and watchdog through reflection. Smaller helpers save and restore the four internal state
 * words of MBFastRandom, fill and clear crafting-order slots, and run the diplomacy screen's
 * peace-support calculation with the player kingdom's ruling clan briefly nulled. A last helper
 * answers clan queries. PartyRegistry mappings are shared state, and ForgetPartyMappings clears
 * them before each probe so stale entries cannot hide a removal. MarkShellQuarantined needs
 * NoteLordShellQuarantined to create the entry before it edits it, and RestoreRandomState expects
 * the instance and state returned by CaptureRandomState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BannerlordTogether;
using BannerlordTogether.Testing;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CraftingSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Siege;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement.Diplomacy;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        #region Lord-shell + fault injection helpers

        /// <summary>
        /// Runs only on a client. It resolves a party from the packet's party id or hero id and
        /// refuses parties that must stay. It then detaches the party from siege, attachment, army
        /// and settlement, destroys it and clears registry mappings. Success means
        /// ResolvePartyProbe reports "missing" for the ids afterwards, and result carries that
        /// probe's outcome for the caller either way.
        /// </summary>
        private static bool TryForceMissingLordMirror(
            TestCommandPacket packet,
            out OperationStatus result,
            out string error)
        {
            // Both outputs are assigned up front so every early return leaves them set; result
            // stays this invalid placeholder unless a probe actually runs.
            result = ResultInvalid("");
            error = "";

            if (!CoopSession.IsClient)
            {
                error = "force_missing_lord_party_mirror requires client role";
                return false;
            }

            string rawTargetPartyId = packet.TargetId ?? "";
            // AuxValue may carry extra text after a '|' and only the part before it is used as the
            // hero id, e.g. "lord_7|x" gives "lord_7".
            string rawTargetHeroId = StripPartyIdSuffix(packet.AuxValue);
            if (string.IsNullOrWhiteSpace(rawTargetPartyId) &&
                string.IsNullOrWhiteSpace(rawTargetHeroId))
            {
                error = "missing target party id and hero id";
                return false;
            }

            // resolver names the lookup that matched and is used only in the success log line.
            MobileParty party = FindPartyForIds(
                rawTargetPartyId,
                rawTargetHeroId,
                out string resolver);
            if (party == null)
            {
                // When nothing resolves, the mirror may already be gone. Mappings are dropped
                // first so a stale registry entry cannot answer the probe, and the command
                // succeeds exactly when the probe then says "missing".
                ForgetPartyMappings(rawTargetPartyId, rawTargetHeroId);
                result = ResolvePartyProbe(rawTargetPartyId, rawTargetHeroId);
                return string.Equals(result.RawValue, "missing", StringComparison.Ordinal);
            }

            // CanRemoveLordParty fills error with the first rule the party breaks.
            if (!CanRemoveLordParty(party, rawTargetHeroId, out error))
                return false;

            string partyId = party.StringId ?? "";
            // Without a requested hero id, the hero falls back to the current leader and then the
            // lord component's owner. That lets hero-keyed mappings be cleared even when only a
            // party id was sent; if neither exists it stays "".
            string heroId = string.IsNullOrEmpty(rawTargetHeroId)
                ? party.LeaderHero?.StringId ??
                  (party.PartyComponent as LordPartyComponent)?.Owner?.StringId ??
                  ""
                : rawTargetHeroId;

            try
            {
                if (party.MapEvent != null || party.Party?.MapEventSide != null)
                {
                    error = "party '" + partyId + "' is in map event state";
                    return false;
                }

                // Clearing siege camp and attachment is best effort: each failure is swallowed so
                // the remaining detach steps still run.
                try { party.BesiegerCamp = null; } catch { }
                try { party.AttachedTo = null; } catch { }
                if (party.Army != null)
                    ArmySyncBehavior.DetachPartyFromArmyIfPresent(
                        party,
                        "e2e force missing lord mirror");
                // The party is taken out of any settlement before DestroyPartyAction runs.
                if (party.CurrentSettlement != null)
                    LeaveSettlementAction.ApplyForParty(party);

                // Mappings are cleared here and again after the try block. The second call also
                // covers the fallback path, where an exception may have skipped this one.
                ForgetPartyMappings(partyId, heroId);
                DestroyPartyAction.Apply(null, party);
            }
            catch
            {
                // If any normal teardown step throws, the private MobileParty.RemoveParty is
                // invoked by reflection. If that method is not found, the ?. skips the call and
                // execution goes on to the probe.
                try
                {
                    typeof(MobileParty)
                        .GetMethod("RemoveParty", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?.Invoke(party, Array.Empty<object>());
                }
                catch (Exception removeEx)
                {
                    // GetBaseException unwraps the TargetInvocationException raised by reflection
                    // so the message names the underlying cause.
                    error = "remove failed for party '" + partyId + "': " +
                            removeEx.GetBaseException().Message;
                    return false;
                }
            }

            ForgetPartyMappings(partyId, heroId);
            result = ResolvePartyProbe(partyId, heroId);
            // Removal only counts once the probe resolves nothing; otherwise whatever the probe
            // still observed is reported.
            if (!string.Equals(result.RawValue, "missing", StringComparison.Ordinal))
            {
                error = "lord party mirror still resolves after removal: " + result.ObservedValue;
                return false;
            }

            // The log records both ids and how the party was first found, e.g. "party-id" or
            // "lord-registry".
            global::Diagnostics.DiagnosticLog2.Important(
                "[BT TEST] Forced missing lord-party mirror party=" + partyId +
                " hero=" + heroId + " initialResolve=" + resolver);
            return true;
        }

        /// <summary>
        /// Blank input gives ""; text without '|' is returned whole; "|x" gives "" because the
        /// separator sits at index 0.
        /// </summary>
        private static string StripPartyIdSuffix(string auxValue)
        {
            if (string.IsNullOrWhiteSpace(auxValue))
                return "";

            int separator = auxValue.IndexOf('|');
            return separator >= 0 ? auxValue.Substring(0, separator) : auxValue;
        }

        /// <summary>
        /// Lookup order is exact party StringId among campaign parties, then PartyRegistry keyed by
        /// hero id, then any party whose leader hero has that id. The first hit wins and resolver
        /// names it. It stays "none" when nothing matches, becomes "campaign-null" without a
        /// campaign, and blank ids skip their stage.
        /// </summary>
        private static MobileParty FindPartyForIds(
            string partyId,
            string heroId,
            out string resolver)
        {
            resolver = "none";
            if (Campaign.Current == null)
            {
                resolver = "campaign-null";
                return null;
            }

            if (!string.IsNullOrWhiteSpace(partyId))
            {
                MobileParty exact = Campaign.Current.MobileParties
                    .FirstOrDefault(p => p != null && p.StringId == partyId);
                if (exact != null)
                {
                    resolver = "party-id";
                    return exact;
                }
            }

            if (!string.IsNullOrWhiteSpace(heroId))
            {
                MobileParty registered =
                    BannerlordTogether.Diagnostics.PartyRegistry.FindMobileParty(heroId);
                if (registered != null)
                {
                    resolver = "lord-registry";
                    return registered;
                }

                MobileParty byLeader = Campaign.Current.MobileParties
                    .FirstOrDefault(
                        p => p != null &&
                             p.LeaderHero != null &&
                             p.LeaderHero.StringId == heroId);
                if (byLeader != null)
                {
                    resolver = "leader-hero";
                    return byLeader;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: main party, then unnamed or
        /// ghost party, non-lord component, co-op component, registry-tracked party, hero mismatch,
        /// active map event. Only an untracked plain lord party passes.
        /// </summary>
        private static bool CanRemoveLordParty(
            MobileParty party,
            string heroId,
            out string error)
        {
            error = "";
            if (party == MobileParty.MainParty)
            {
                error = "refusing to remove main party";
                return false;
            }

            if (string.IsNullOrEmpty(party.StringId) ||
                CoopSession.GhostPartyIds.Contains(party.StringId))
            {
                error = "refusing to remove ghost or unnamed party";
                return false;
            }

            LordPartyComponent lordComponent = party.PartyComponent as LordPartyComponent;
            if (lordComponent == null)
            {
                error = "party '" + party.StringId + "' is not a lord party";
                return false;
            }

            if (party.PartyComponent is CoopPartyComponent)
            {
                error = "party '" + party.StringId + "' is a coop party";
                return false;
            }

            // Membership in any one of these registries or classifications is enough to block
            // removal.
            bool isTrackedWorldOrClientAsset =
                WorldPartyRegistry.IsTrackedKind(WorldPartyRegistry.GetPartyKind(party)) ||
                Authority.PartyRegistry.IsTracked(party) ||
                WorldPartyRegistry.IsLordCompanionParty(party) ||
                WorldPartyRegistry.IsClanModeWarParty(party);
            if (isTrackedWorldOrClientAsset)
            {
                error = "party '" + party.StringId + "' is a tracked world/client asset";
                return false;
            }

            // The hero check accepts either the current leader or the component owner, and a blank
            // hero id skips it entirely.
            if (!string.IsNullOrWhiteSpace(heroId) &&
                party.LeaderHero?.StringId != heroId &&
                lordComponent.Owner?.StringId != heroId)
            {
                error = "party '" + party.StringId + "' does not match requested hero '" +
                        heroId + "'";
                return false;
            }

            if (party.MapEvent != null || party.Party?.MapEventSide != null)
            {
                error = "party '" + party.StringId + "' has active map event state";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hero ids are removed as registry keys and party ids as aliases. Blank ids are skipped,
        /// so either argument may be empty.
        /// </summary>
        private static void ForgetPartyMappings(string partyId, string heroId)
        {
            if (!string.IsNullOrWhiteSpace(heroId))
                BannerlordTogether.Diagnostics.PartyRegistry.RemoveByKey(heroId);

            if (!string.IsNullOrWhiteSpace(partyId))
                BannerlordTogether.Diagnostics.PartyRegistry.RemoveByAlias(partyId);
        }

        /// <summary>
        /// Builds a disposable lord party. The hero is made from the first merchant character, else
        /// an artisan, else the "looter" character, and joins the remote clan or the player's clan.
        /// The party is spawned at the main party's position. The party id is the target id plus
        /// "_" and the current UTC tick count, so repeated calls get distinct ids.
        /// </summary>
        private static bool CreateShellLordParty(
            string targetPartyId,
            out MobileParty party,
            out Hero hero,
            out string error)
        {
            party = null;
            hero = null;
            error = "";

            CharacterObject template = CharacterObject.FindFirst(
                c => c.Occupation == Occupation.Merchant);
            if (template == null)
            {
                template = CharacterObject.FindFirst(
                               c => c.Occupation == Occupation.Artisan) ??
                           CharacterObject.Find("looter");
            }

            Clan clan = BannerlordTogether.Marriage.RemoteClanSync.FindRemoteClan() ?? Clan.PlayerClan;
            if (template == null || clan == null)
            {
                // The message flags which input was missing, e.g. "missing template=0 clan=1".
                error = "missing " +
                        "template=" + (template == null ? 1 : 0) +
                        " clan=" + (clan == null ? 1 : 0);
                return false;
            }

            try
            {
                // Age 30. The hero takes the template's race, is set Active, and gets a fixed
                // display name before joining the clan.
                hero = HeroCreator.CreateSpecialHero(template, null, null, null, 30);
                hero.CharacterObject.Race = template.Race;
                hero.ChangeState(Hero.CharacterStates.Active);
                hero.SetName(
                    new TextObject("{=!}BT E2E Lord Shell", null),
                    new TextObject("{=!}BT E2E Lord Shell", null));
                hero.Clan = clan;

                CampaignVec2 position =
                    MobileParty.MainParty?.Position ??
                    new CampaignVec2(new Vec2(0f, 0f), true);
                string partyId = targetPartyId + "_" +
                                 DateTime.UtcNow.Ticks.ToString(
                                     CultureInfo.InvariantCulture);
                party = LordPartyComponent.CreateLordParty(
                    partyId,
                    hero,
                    position,
                    0f,
                    null,
                    hero);
                // The hero output is set whether or not CreateLordParty returns a party, so
                // callers get it back even when this returns false.
                return party != null;
            }
            catch (Exception ex)
            {
                // On an exception, RemoveLordShell is passed whatever party exists (it returns at
                // once on null) and the new hero as the owner to restore.
                error = ex.GetType().Name + ":" + ex.Message;
                RemoveLordShell(party, hero);
                return false;
            }
        }

        /// <summary>
        /// null or "" becomes "none", so log fields are never blank.
        /// </summary>
        private static string DescribeOrNone(string value)
        {
            return string.IsNullOrEmpty(value) ? "none" : value;
        }

        /// <summary>
        /// Leaves a lord party with no leader and no troops. It tries to drop the leader, empties
        /// the member and prison rosters, detaches the party and clears its map event side. Finally
        /// it nulls the component's private _leader by reflection. Failures in the guarded steps
        /// are swallowed so later steps still run.
        /// </summary>
        private static void ClearPartyLeadership(MobileParty party)
        {
            try
            {
                party.ChangePartyLeader(null);
            }
            catch
            {
            }

            ClearRosterCounts(party.MemberRoster);
            ClearRosterCounts(party.PrisonRoster);

            try
            {
                party.AttachedTo = null;
                if (party.Party.MapEventSide != null)
                    party.Party.MapEventSide = null;
            }
            catch
            {
            }

            if (party.PartyComponent is LordPartyComponent lord)
            {
                typeof(LordPartyComponent)
                    .GetField("_leader", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.SetValue(lord, null);
            }
        }

        /// <summary>
        /// Empties a roster by subtracting each row's counts. Rows without a character are skipped,
        /// and a null roster does nothing.
        /// </summary>
        private static void ClearRosterCounts(TroopRoster roster)
        {
            if (roster == null)
                return;

            // The rows are copied with ToList before looping because AddToCounts changes the
            // roster during the loop.
            foreach (TroopRosterElement element in roster.GetTroopRoster().ToList())
            {
                if (element.Character == null)
                    continue;

                if (element.Number != 0 || element.WoundedNumber != 0)
                {
                    roster.AddToCounts(
                        element.Character,
                        -element.Number,
#pragma warning disable CS0618
                        insertAtFront: false,
                        -element.WoundedNumber,
                        0,
                        true,
                        -1);
#pragma warning restore CS0618
                }
            }

            roster.RemoveZeroCounts();
        }

        /// <summary>
        /// First calls BattleSyncBehavior's private NoteLordShellQuarantined to create the
        /// quarantine entry, then finds that entry by party id. It then shifts QuarantinedAtUtc
        /// back 30 seconds and sets LastWarningAtUtc to DateTime.MinValue. Either field is skipped
        /// if reflection does not find it.
        /// </summary>
        private static bool MarkShellQuarantined(
            BattleSyncBehavior behavior,
            MobileParty party,
            uint mapEventId,
            string mapEventKind,
            out string error)
        {
            error = "";
            MethodInfo notePlainLord = typeof(BattleSyncBehavior).GetMethod(
                "NoteLordShellQuarantined",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (notePlainLord == null)
            {
                error = "missing NoteLordShellQuarantined";
                return false;
            }

            try
            {
                notePlainLord.Invoke(
                    behavior,
                    new object[] { party, mapEventId, mapEventKind });
            }
            catch (Exception ex)
            {
                // The "note:" prefix tells a failure inside the invoked method apart from a failed
                // state lookup.
                error = "note:" + ex.GetType().Name + ":" + ex.Message;
                return false;
            }

            if (!FindQuarantineState(
                    behavior,
                    party.StringId,
                    out object state,
                    out string stateError))
            {
                error = stateError;
                return false;
            }

            Type stateType = state.GetType();
            stateType.GetField("QuarantinedAtUtc")
                ?.SetValue(state, DateTime.UtcNow - TimeSpan.FromSeconds(30));
            stateType.GetField("LastWarningAtUtc")
                ?.SetValue(state, DateTime.MinValue);
            return true;
        }

        /// <summary>
        /// Reads the private _quarantinedLordShells collection as a plain IEnumerable. Each entry's
        /// Key and Value are read by reflection and the key's text is compared ordinally with
        /// partyId. A matching key with a null Value returns false and leaves error empty; the
        /// error text is set only when no key matches.
        /// </summary>
        private static bool FindQuarantineState(
            BattleSyncBehavior behavior,
            string partyId,
            out object state,
            out string error)
        {
            state = null;
            error = "";

            FieldInfo dictionaryField = typeof(BattleSyncBehavior).GetField(
                "_quarantinedLordShells",
                BindingFlags.Instance | BindingFlags.NonPublic);
            System.Collections.IEnumerable dictionary =
                dictionaryField?.GetValue(behavior) as System.Collections.IEnumerable;
            if (dictionary == null)
            {
                error = "missing quarantine dictionary";
                return false;
            }

            foreach (object entry in dictionary)
            {
                Type entryType = entry.GetType();
                string key =
                    entryType.GetProperty("Key")?.GetValue(entry)?.ToString() ?? "";
                if (!string.Equals(key, partyId, StringComparison.Ordinal))
                    continue;

                state = entryType.GetProperty("Value")?.GetValue(entry);
                return state != null;
            }

            error = "missing quarantine state party=" + partyId;
            return false;
        }

        /// <summary>
        /// Removes one entry through the collection's Remove(string) method found by reflection. A
        /// blank id, missing field, missing method or thrown exception makes this a silent no-op.
        /// </summary>
        private static void RemoveQuarantineEntry(
            BattleSyncBehavior behavior,
            string partyId)
        {
            if (string.IsNullOrEmpty(partyId))
                return;

            FieldInfo dictionaryField = typeof(BattleSyncBehavior).GetField(
                "_quarantinedLordShells",
                BindingFlags.Instance | BindingFlags.NonPublic);
            object dictionary = dictionaryField?.GetValue(behavior);
            if (dictionary == null)
                return;

            try
            {
                dictionary.GetType()
                    .GetMethod("Remove", new[] { typeof(string) })
                    ?.Invoke(dictionary, new object[] { partyId });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs one pass of the private watchdog. Exceptions thrown inside it arrive wrapped in
        /// TargetInvocationException, so the inner exception's type and message are reported.
        /// </summary>
        private static bool RunQuarantineWatchdog(
            BattleSyncBehavior behavior,
            out string error)
        {
            error = "";
            MethodInfo watchdog = typeof(BattleSyncBehavior).GetMethod(
                "ProcessQuarantinedLordShellWatchdog",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (watchdog == null)
            {
                error = "missing ProcessQuarantinedLordShellWatchdog";
                return false;
            }

            try
            {
                watchdog.Invoke(behavior, Array.Empty<object>());
                return true;
            }
            catch (TargetInvocationException tex) when (tex.InnerException != null)
            {
                error = tex.InnerException.GetType().Name + ":" +
                        tex.InnerException.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ":" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// An inactive party counts as absent. Membership is checked by reference against the
        /// campaign's party list.
        /// </summary>
        private static bool IsPartyInCampaign(MobileParty party)
        {
            if (party == null || !party.IsActive || Campaign.Current == null)
                return false;
            return Campaign.Current.MobileParties.Any(p => p == party);
        }

        /// <summary>
        /// Puts owner and leader back first. It then drops the party from battle membership, the
        /// registry alias and WorldPartyRegistry, and destroys it only if it is still active in the
        /// campaign. The private RemoveParty is the fallback, and every failure is swallowed.
        /// </summary>
        private static void RemoveLordShell(
            MobileParty party,
            Hero restoreOwner = null)
        {
            if (party == null || Campaign.Current == null)
                return;

            // Runs before destruction so a party stripped by ClearPartyLeadership is destroyed
            // with an owner and leader set again.
            RestoreLordOwnership(party, restoreOwner);
            global::Diagnostics.BattleMembership.RemovePartyEverywhere(party.StringId ?? "");
            BannerlordTogether.Diagnostics.PartyRegistry.RemoveByAlias(party.StringId ?? "");
            WorldPartyRegistry.UnregisterParty(party);
            // Registry cleanup above runs even for a party that already left the campaign; only
            // the destroy steps are skipped.
            if (!IsPartyInCampaign(party))
                return;

            try
            {
                if (party.Party.MapEventSide != null)
                    party.Party.MapEventSide = null;
                DestroyPartyAction.Apply(null, party);
            }
            catch
            {
                try
                {
                    typeof(MobileParty)
                        .GetMethod("RemoveParty", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?.Invoke(party, Array.Empty<object>());
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The owner is chosen as restoreOwner, else the component's Owner, else the current
        /// leader; with none the method does nothing. The owner's clan becomes the party's actual
        /// clan. The private backing field of Owner is written only when Owner is null, and the
        /// leader is changed when it differs.
        /// </summary>
        private static void RestoreLordOwnership(
            MobileParty party,
            Hero restoreOwner)
        {
            if (party == null)
                return;

            LordPartyComponent lord = party.PartyComponent as LordPartyComponent;
            Hero owner = restoreOwner ?? lord?.Owner ?? party.LeaderHero;
            if (owner == null)
                return;

            try
            {
                if (owner.Clan != null)
                    party.ActualClan = owner.Clan;
            }
            catch
            {
            }

            try
            {
                FieldInfo ownerField = typeof(LordPartyComponent).GetField(
                    "<Owner>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (lord != null && lord.Owner == null)
                    ownerField?.SetValue(lord, owner);

                if (party.LeaderHero != owner)
                    party.ChangePartyLeader(owner);
            }
            catch
            {
                // If changing the leader throws, the owner is written straight into the
                // component's private _leader field instead.
                try
                {
                    typeof(LordPartyComponent)
                        .GetField("_leader", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?.SetValue(lord, owner);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies as many orders as both arrays allow. With 3 slots and 5 orders only the first 3
        /// are placed; with 5 slots and 3 orders slots 3 and 4 keep their old values.
        /// </summary>
        private static void FillCraftingSlots(
            CraftingCampaignBehavior.CraftingOrderSlots slots,
            CraftingOrder[] orders)
        {
            for (int index = 0; index < slots.Slots.Length && index < orders.Length; index++)
                slots.Slots[index] = orders[index];
        }
        /// <summary>
        /// Sets every slot to null regardless of its previous contents.
        /// </summary>
        private static void ClearCraftingSlots(
            CraftingCampaignBehavior.CraftingOrderSlots slots)
        {
            for (int index = 0; index < slots.Slots.Length; index++)
                slots.Slots[index] = null;
        }

        /// <summary>
        /// Scans seeds 1 to 2000 for the first whose seeded random float with HashSeedBase is at
        /// most 0.05. It returns 1 when none qualifies, so the result is always a usable seed.
        /// </summary>
        private static uint FindLowProbeSeed()
        {
            for (uint seed = 1; seed <= 2000; seed++)
            {
                if (MBRandom.RandomFloatWithSeed(
                        seed,
                        HashSeedBase) <= 0.05f)
                {
                    return seed;
                }
            }
            return 1;
        }

        /// <summary>
        /// Reads the private static MBRandom.Random instance and copies its four private state
        /// words _x, _y, _z and _w into a RandomSeedScope. On any failure, state stays default and
        /// error says which piece was missing.
        /// </summary>
        private static bool CaptureRandomState(
            out MBFastRandom random,
            out RandomSeedScope state,
            out string error)
        {
            PropertyInfo randomProperty = typeof(MBRandom).GetProperty(
                "Random",
                BindingFlags.Static | BindingFlags.NonPublic);
            random = randomProperty?.GetValue(null) as MBFastRandom;
            state = default(RandomSeedScope);
            error = "";
            if (random == null)
            {
                error = "MBRandom.Random reflection missing " +
                        "property=" + (randomProperty != null ? 1 : 0);
                return false;
            }

            FieldInfo xField;
            FieldInfo yField;
            FieldInfo zField;
            FieldInfo wField;
            if (!GetRandomStateFields(
                    out xField,
                    out yField,
                    out zField,
                    out wField,
                    out error))
            {
                return false;
            }

            state = new RandomSeedScope(
                (uint)xField.GetValue(random),
                (uint)yField.GetValue(random),
                (uint)zField.GetValue(random),
                (uint)wField.GetValue(random));
            return true;
        }

        /// <summary>
        /// Writes the four saved words back into the given instance so later draws repeat those
        /// made after the capture. It does nothing when the fields cannot be found.
        /// </summary>
        private static void RestoreRandomState(MBFastRandom random, RandomSeedScope state)
        {
            FieldInfo xField;
            FieldInfo yField;
            FieldInfo zField;
            FieldInfo wField;
            string ignored;
            if (!GetRandomStateFields(
                    out xField,
                    out yField,
                    out zField,
                    out wField,
                    out ignored))
            {
                return;
            }

            xField.SetValue(random, state.X());
            yField.SetValue(random, state.Y());
            zField.SetValue(random, state.Z());
            wField.SetValue(random, state.W());
        }

        /// <summary>
        /// All four fields must exist. The error marks each as 1 if found and 0 if missing, e.g.
        /// "x=1;y=1;z=0;w=1".
        /// </summary>
        private static bool GetRandomStateFields(
            out FieldInfo xField,
            out FieldInfo yField,
            out FieldInfo zField,
            out FieldInfo wField,
            out string error)
        {
            xField = typeof(MBFastRandom).GetField(
                "_x",
                BindingFlags.Instance | BindingFlags.NonPublic);
            yField = typeof(MBFastRandom).GetField(
                "_y",
                BindingFlags.Instance | BindingFlags.NonPublic);
            zField = typeof(MBFastRandom).GetField(
                "_z",
                BindingFlags.Instance | BindingFlags.NonPublic);
            wField = typeof(MBFastRandom).GetField(
                "_w",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (xField == null || yField == null || zField == null || wField == null)
            {
                error = "MBFastRandom reflection missing " +
                        "x=" + (xField != null ? 1 : 0) + ";" +
                        "y=" + (yField != null ? 1 : 0) + ";" +
                        "z=" + (zField != null ? 1 : 0) + ";" +
                        "w=" + (wField != null ? 1 : 0);
                return false;
            }

            error = "";
            return true;
        }

        /// <summary>
        /// Always returns true and reports its outcome through result. The category is "invalid"
        /// for an unmet precondition or missing method, "neutral" when support is 0, "nonneutral"
        /// otherwise, and "exception" when the call throws. The target kingdom is selected in the
        /// view model first, then the player kingdom's ruling clan is nulled and
        /// CalculatePeaceSupport(target, 0, 0) is invoked.
        /// </summary>
        private static bool TryPeaceSupportCheck(
            Kingdom targetKingdom,
            out OperationStatus result)
        {
            string invalid = GetPeaceSupportBlocker(targetKingdom);
            if (!string.IsNullOrEmpty(invalid))
            {
                result = ResultString("invalid");
                result.ObservedValue = "peace-support precondition failed: " + invalid;
                return true;
            }

            Clan playerClan = Clan.PlayerClan;
            Kingdom playerKingdom = playerClan.Kingdom;
            // The player clan must be at war with the target as well; GetPeaceSupportBlocker does
            // not check that.
            if (!FactionManager.IsAtWarAgainstFaction(playerClan, targetKingdom))
            {
                result = ResultString("invalid");
                result.ObservedValue =
                    "peace-support precondition failed: player clan is not at war with target=" +
                    targetKingdom.StringId;
                return true;
            }

            // Captured before the try so the finally block can put it back on every path,
            // including exceptions.
            Clan originalRulingClan = playerKingdom.RulingClan;
            try
            {
                // A no-op callback is enough; only the selection and the private calculation are
                // used.
                KingdomDiplomacyVM vm = new KingdomDiplomacyVM(_ => { });
                vm.SelectKingdom(targetKingdom);

                MethodInfo method =
                    typeof(KingdomDiplomacyVM)
                        .GetMethod(
                            "CalculatePeaceSupport",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                if (method == null)
                {
                    result = ResultString("invalid");
                    result.ObservedValue =
                        "KingdomDiplomacyVM.CalculatePeaceSupport reflection target missing";
                    return true;
                }

                // The ruling clan is nulled only after the kingdom is selected, matching
                // "selected-before-invalid" in the report.
                playerKingdom.RulingClan = null;
                object supportObj = method.Invoke(vm, new object[] { targetKingdom, 0, 0 });
                // A non-int return is recorded as int.MinValue and therefore lands in
                // "nonneutral".
                int support = supportObj is int value ? value : int.MinValue;
                string category = support == 0 ? "neutral" : "nonneutral";
                result = ResultString(category);
                result.ObservedValue =
                    "path=KingdomDiplomacyVM.CalculatePeaceSupport;" +
                    "uiWarItem=selected-before-invalid;" +
                    "invalid=player-kingdom-ruling-clan-null;" +
                    "expectedGuard=PeaceSupportGuard;" +
                    "target=" + targetKingdom.StringId + ";" +
                    "support=" + support;
                return true;
            }
            catch (TargetInvocationException tex) when (tex.InnerException != null)
            {
                result = ResultString("exception");
                result.ObservedValue =
                    "path=KingdomDiplomacyVM.CalculatePeaceSupport;" +
                    "uiWarItem=selected-before-invalid;" +
                    "invalid=player-kingdom-ruling-clan-null;" +
                    "ex=" + tex.InnerException.GetType().Name + ":" +
                    tex.InnerException.Message;
                return true;
            }
            catch (Exception ex)
            {
                result = ResultString("exception");
                result.ObservedValue =
                    "path=KingdomDiplomacyVM.CalculatePeaceSupport;" +
                    "uiWarItem=selected-before-invalid;" +
                    "invalid=player-kingdom-ruling-clan-null;" +
                    "ex=" + ex.GetType().Name + ":" + ex.Message;
                return true;
            }
            finally
            {
                // Restores the ruling clan even when the invoke threw, so the campaign leaves this
                // check unchanged.
                playerKingdom.RulingClan = originalRulingClan;
            }
        }
        /// <summary>
        /// Checks run in order and the first failing reason is returned as text; "" means every
        /// precondition holds. The reasons include ids to help diagnose a failed run. targetKingdom
        /// must be non-null because its members are read directly.
        /// </summary>
        private static string GetPeaceSupportBlocker(Kingdom targetKingdom)
        {
            Clan playerClan = Clan.PlayerClan;
            if (playerClan == null)
                return "player clan missing";
            if (playerClan.Leader == null)
                return "player clan leader missing";

            Hero mainHero = Hero.MainHero;
            if (mainHero == null)
                return "main hero missing";

            Kingdom playerKingdom = playerClan.Kingdom;
            if (playerKingdom == null)
                return "player clan kingdom missing";

            if (playerKingdom.RulingClan == null)
            {
                return "player kingdom ruling clan missing kingdom=" +
                       playerKingdom.StringId;
            }

            if (playerKingdom.Leader == null)
            {
                return "player kingdom leader missing kingdom=" + playerKingdom.StringId +
                       " rulingClan=" + playerKingdom.RulingClan.StringId;
            }

            Kingdom heroKingdom = mainHero.MapFaction as Kingdom;
            if (heroKingdom == null)
            {
                return "main hero map faction is not kingdom faction=" +
                       mainHero.MapFaction?.StringId;
            }

            if (heroKingdom != playerKingdom)
            {
                return "main hero map faction mismatch heroFaction=" + heroKingdom.StringId +
                       " playerClanKingdom=" + playerKingdom.StringId;
            }

            if (targetKingdom.IsEliminated)
                return "target kingdom eliminated target=" + targetKingdom.StringId;
            if (targetKingdom.MapFaction == null)
                return "target kingdom map faction missing target=" + targetKingdom.StringId;
            if (targetKingdom.RulingClan == null)
                return "target kingdom ruling clan missing target=" + targetKingdom.StringId;
            if (targetKingdom.Leader == null)
            {
                return "target kingdom leader missing target=" + targetKingdom.StringId +
                       " rulingClan=" + targetKingdom.RulingClan.StringId;
            }

            return "";
        }
        #endregion

        #region Dump — clan

        /// <summary>
        /// Finds the clan by exact StringId. "clan_influence" returns its influence and
        /// "clan_kingdom_id" its kingdom id, "" when it has none. Any other key, or an unknown
        /// clan, yields an invalid result and false.
        /// </summary>
        private static bool TryResolveClanQuery(TestCommandPacket p, out OperationStatus result)
        {
            Clan clan = Clan.All.FirstOrDefault(c => c.StringId == p.TargetId);
            if (clan == null)
            {
                result = ResultInvalid("clan '" + p.TargetId + "' not found");
                return false;
            }
            switch (p.Key)
            {
                case "clan_influence":
                    result = ResultFloat(clan.Influence, null);
                    return true;
                case "clan_kingdom_id":
                    result = ResultString(clan.Kingdom?.StringId ?? "");
                    return true;
                default:
                    result = ResultInvalid("unsupported clan key '" + p.Key + "'");
                    return false;
            }
        }

        #endregion
    }
}
