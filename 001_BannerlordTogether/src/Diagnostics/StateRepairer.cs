/*
 * Repairs known kinds of inconsistent campaign state: it fills in missing names, culture and noble
 * status on clans whose StringId is a remote key, removes broken map events from the map event
 * manager's private list, and resets villages left in the being-raided state. RepairKnownBadState
 * is the only entry point and runs the steps in a fixed order: clans first, then events with no
 * parties on either side, then events whose sides fail consistency checks, and finally villages,
 * checked against the list left after both removals. Events tied to the main party are never
 * removed. Each step logs through DiagnosticLog2 with the caller's reason. An exception that
 * escapes a step ends the pass and is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BannerlordTogether.Marriage;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace Diagnostics
{
    internal static class StateRepairer
    {
        /// <summary>
        /// Read by reflection. If the field is not found this is null, GetMapEvents returns null,
        /// and the pass logs that repair is unavailable and stops after the clan step.
        /// </summary>
        private static readonly FieldInfo MapEventsField = typeof(MapEventManager).GetField("_mapEvents", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Used to null a party's side link directly. If the field is not found, back-reference
        /// clearing is skipped, but invalid events are still removed.
        /// </summary>
        private static readonly FieldInfo PartyMapEventSideField = typeof(PartyBase).GetField("_mapEventSide", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The reason string is only copied into every log line so one pass can be traced. Nothing
        /// is returned; the counts appear only in the summary log.
        /// </summary>
        internal static void RepairKnownBadState(string reason)
        {
            try
            {
                Campaign campaign = Campaign.Current;
                // With no campaign loaded there is no state to repair, so nothing is logged.
                if (campaign == null)
                {
                    return;
                }

                // Clan repair runs before the event list is read, so it still happens when the
                // reflected list is unavailable.
                int repairedClans = RepairRemoteClanRuntimeMetadata(reason);
                IList<MapEvent> mapEvents = GetMapEvents(campaign.MapEventManager);
                if (mapEvents == null)
                {
                    DiagnosticLog2.Debug("[SAVE-REPAIR] " +
                        "KnownBadStateRepairUnavailable " +
                        "reason=" + reason + " " +
                        "field=MapEventManager._mapEvents");
                    return;
                }

                // The matches are copied to a separate list first, because removing from mapEvents
                // while Where is still enumerating it would break the enumeration. Distinct makes
                // sure an event that appears twice is only handled once.
                List<MapEvent> zombieMapEvents = mapEvents
                    .Where(ShouldRemoveZombieMapEvent)
                    .Distinct()
                    .ToList();

                int removedZombieMapEvents = 0;
                foreach (MapEvent invalidMapEvent in zombieMapEvents)
                {
                    // An event is counted and logged only when it was actually found and removed.
                    if (RemoveMapEvent(mapEvents, invalidMapEvent))
                    {
                        removedZombieMapEvents++;
                        DiagnosticLog2.Debug("[SAVE-REPAIR] " +
                            "RemovedZombieMapEvent " +
                            "reason=" + reason + " " +
                            string.Format(
                                "eventType={0} " +
                                "settlement={1} ",
                                invalidMapEvent.EventType,
                                invalidMapEvent.MapEventSettlement?.StringId ?? "none") +
                            "attacker=" + FormatSide(invalidMapEvent.AttackerSide) + " " +
                            "defender=" + FormatSide(invalidMapEvent.DefenderSide));
                    }
                }

                // This runs on the list after zombie removal, so no event is counted in both
                // totals.
                int removedInvalidMapEvents = RemoveInvalidEndedRaidMapEvents(mapEvents, reason);
                // Villages are checked after both removals, so a village whose raid event was just
                // removed now counts as orphaned.
                int resetVillages = ResetOrphanRaidedVillageStates(mapEvents, reason);
                // The summary is written only when at least one step changed something, which
                // keeps passes with nothing to repair quiet in the log.
                if (removedZombieMapEvents > 0 ||
                    removedInvalidMapEvents > 0 ||
                    resetVillages > 0 ||
                    repairedClans > 0)
                {
                    DiagnosticLog2.Debug("[SAVE-REPAIR] " +
                        "KnownBadStateRepairSummary " +
                        "reason=" + reason + " " +
                        string.Format(
                            "removedZombieMapEvents={0} " +
                            "removedInvalidMapEvents={1} ",
                            removedZombieMapEvents,
                            removedInvalidMapEvents) +
                        string.Format(
                            "resetStaleVillages={0} ",
                            resetVillages) +
                        string.Format(
                            "repairedRemoteClans={0}",
                            repairedClans));
                }
            }
            catch (Exception ex)
            {
                // GetBaseException logs the innermost cause rather than a wrapping exception.
                DiagnosticLog2.Debug("[SAVE-REPAIR] " +
                    "KnownBadStateRepairFailed " +
                    "reason=" + reason + " " +
                    "ex=" + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Only clans whose StringId RemoteClanSync treats as a remote key are touched. Each clan
        /// counts once, however many of its three fixes apply. For example, a clan with a valid
        /// name, a blank informal name and leader "Aric" gets both names set to "Aric" and adds 1.
        /// </summary>
        private static int RepairRemoteClanRuntimeMetadata(string reason)
        {
            int repaired = 0;
            foreach (Clan clan in Clan.All ?? Enumerable.Empty<Clan>())
            {
                if (clan == null || !RemoteClanSync.IsRemoteKey(clan.StringId))
                {
                    continue;
                }

                bool changed = false;
                // The raw names are captured before any change so the log can show the before and
                // after values.
                string rawName = clan.Name?.ToString() ?? "";
                string rawInformalName = clan.InformalName?.ToString() ?? "";

                // If either name is blank, both are replaced with the same value, so a valid name
                // is overwritten too.
                if (string.IsNullOrWhiteSpace(rawName) ||
                    string.IsNullOrWhiteSpace(rawInformalName))
                {
                    string leaderName = clan.Leader?.Name?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(leaderName))
                    {
                        // Used only when the leader is missing or has a blank name.
                        leaderName = "Remote Player Clan";
                    }

                    clan.ChangeClanName(
                        new TextObject(leaderName),
                        new TextObject(leaderName));
                    changed = true;
                }

                // The culture is replaced only when a usable fallback exists. If none is found,
                // the culture is left as it is and does not count as a change.
                if (!HasUsableCulture(clan.Culture))
                {
                    CultureObject fallbackCulture = GetFallbackCulture();
                    if (fallbackCulture != null)
                    {
                        clan.Culture = fallbackCulture;
                        changed = true;
                    }
                }

                // Every remote clan is forced to noble status, whatever it was saved with.
                if (!clan.IsNoble)
                {
                    clan.IsNoble = true;
                    changed = true;
                }

                if (changed)
                {
                    repaired++;
                    DiagnosticLog2.Debug("[SAVE-REPAIR] " +
                        "SyntheticRemoteClanRepaired " +
                        "reason=" + reason + " " +
                        "clan=" + clan.StringId + " " +
                        "name=\"" + NormalizeSingleLine(rawName) + "\"->\"" +
                        NormalizeSingleLine(clan.Name?.ToString() ?? "") + "\" " +
                        "informal=\"" + NormalizeSingleLine(rawInformalName) + "\"->\"" +
                        NormalizeSingleLine(clan.InformalName?.ToString() ?? "") + "\" " +
                        "culture=" + (clan.Culture?.StringId ?? "none") + " " +
                        "leader=" + (clan.Leader?.StringId ?? "none"));
                }
            }

            return repaired;
        }

        /// <summary>
        /// Tries the player clan's culture first, then the "empire" culture, then the first usable
        /// culture in the object manager's list. Returns null if none qualifies.
        /// </summary>
        private static CultureObject GetFallbackCulture()
        {
            CultureObject playerCulture = Clan.PlayerClan?.Culture;
            if (HasUsableCulture(playerCulture))
            {
                return playerCulture;
            }

            CultureObject empire =
                MBObjectManager.Instance.GetObject<CultureObject>("empire");
            if (HasUsableCulture(empire))
            {
                return empire;
            }

            return MBObjectManager.Instance
                .GetObjectTypeList<CultureObject>()
                .FirstOrDefault(HasUsableCulture);
        }

        /// <summary>
        /// A culture counts as usable only if it has a DefaultPartyTemplate. A null culture, or one
        /// whose property read throws, counts as unusable.
        /// </summary>
        private static bool HasUsableCulture(CultureObject culture)
        {
            try
            {
                return culture?.DefaultPartyTemplate != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the field is missing or its value is not an IList&lt;MapEvent&gt;. The
        /// caller treats either case as repair being unavailable.
        /// </summary>
        private static IList<MapEvent> GetMapEvents(MapEventManager manager)
        {
            return MapEventsField?.GetValue(manager) as IList<MapEvent>;
        }

        /// <summary>
        /// Tries Remove first. If that throws, it falls back to IndexOf and RemoveAt. It returns
        /// false only when the event is not in the list; an exception from the fallback propagates
        /// to the caller.
        /// </summary>
        private static bool RemoveMapEvent(
            IList<MapEvent> mapEvents,
            MapEvent invalidMapEvent)
        {
            try
            {
                return mapEvents.Remove(invalidMapEvent);
            }
            catch
            {
                int index = mapEvents.IndexOf(invalidMapEvent);
                if (index < 0)
                {
                    return false;
                }

                mapEvents.RemoveAt(index);
                return true;
            }
        }

        /// <summary>
        /// An event counts as a zombie only if it is not finalized, is not the player's battle,
        /// both of its sides can be read, and both sides are empty shells. A read failure keeps the
        /// event, because it is handled by the invalid-event pass instead.
        /// </summary>
        private static bool ShouldRemoveZombieMapEvent(MapEvent mapEvent)
        {
            if (mapEvent == null || mapEvent.IsFinalized)
            {
                return false;
            }

            // The player's live battle is recognised through any of three references, so it is
            // never treated as a zombie.
            if (PlayerEncounter.Battle == mapEvent ||
                MapEvent.PlayerMapEvent == mapEvent ||
                PartyBase.MainParty?.MapEvent == mapEvent)
            {
                return false;
            }

            MapEventSide attackerSide;
            MapEventSide defenderSide;
            try
            {
                attackerSide = mapEvent.AttackerSide;
                defenderSide = mapEvent.DefenderSide;
            }
            catch
            {
                return false;
            }
            return HasNoSideParties(mapEvent, attackerSide) &&
                HasNoSideParties(mapEvent, defenderSide);
        }

        /// <summary>
        /// Returns true only when the side belongs to this event, its party list exists and is
        /// empty, and its leader is either absent or points to a different side. A null side
        /// returns false, so an event with a missing side is left for the invalid-event pass, which
        /// reports it as null-side.
        /// </summary>
        private static bool HasNoSideParties(
            MapEvent mapEvent,
            MapEventSide side)
        {
            if (side == null || side.MapEvent != mapEvent)
            {
                return false;
            }

            if (side.Parties == null || side.Parties.Count != 0)
            {
                return false;
            }

            PartyBase leader = side.LeaderParty;
            return leader == null || leader.MapEventSide != side;
        }

        private static int RemoveInvalidEndedRaidMapEvents(
            IList<MapEvent> mapEvents,
            string reason)
        {
            // Reasons are computed for every event before anything is removed, so the list is not
            // modified while it is being enumerated. An event with no reasons is kept.
            List<Tuple<MapEvent, List<string>>> invalidMapEvents = mapEvents
                .Select(mapEvent => new Tuple<MapEvent, List<string>>(
                    mapEvent,
                    GetInvalidMapEventRepairReasons(mapEvent)))
                .Where(entry => entry.Item2.Count > 0)
                .ToList();

            int removed = 0;
            foreach (Tuple<MapEvent, List<string>> entry in invalidMapEvents)
            {
                // Both sides are formatted before back-references are cleared, because clearing
                // changes the leader's MapEventSide. If this happened afterwards, the backref
                // column would always read detached.
                string attackerSide = ReadString(() => FormatSide(entry.Item1.AttackerSide)) ?? "unknown";
                string defenderSide = ReadString(() => FormatSide(entry.Item1.DefenderSide)) ?? "unknown";
                // Parties are unlinked before the event leaves the list, so none are left pointing
                // at a removed event.
                int clearedBackrefs = ClearOrphanMapEventPartyBackrefs(entry.Item1);
                if (RemoveMapEvent(mapEvents, entry.Item1))
                {
                    removed++;
                    DiagnosticLog2.Debug("[SAVE-REPAIR] " +
                        "RemovedInvalidMapEvent " +
                        "reason=" + reason + " " +
                        "invalidReasons=" + string.Join(
                            ",",
                            entry.Item2.Select(NormalizeToken)) + " " +
                        string.Format(
                            "eventType={0} " +
                            "settlement={1} ",
                            entry.Item1.EventType,
                            entry.Item1.MapEventSettlement?.StringId ?? "none") +
                        "attacker=" + attackerSide + " " +
                        "defender=" + defenderSide + " " +
                        string.Format(
                            "clearedPartyBackrefs={0}",
                            clearedBackrefs));
                }
            }

            return removed;
        }

        /// <summary>
        /// An empty list means the event is kept. Null, finalized or protected events always return
        /// empty. For example, an attacker leader with a null faction who is missing from its
        /// side's party list gives
        /// ["attacker:null-leader-faction","attacker:leader-not-in-side-parties"].
        /// </summary>
        private static List<string> GetInvalidMapEventRepairReasons(MapEvent mapEvent)
        {
            List<string> reasons = new List<string>();
            if (mapEvent == null || mapEvent.IsFinalized || IsProtectedLiveMapEvent(mapEvent))
            {
                return reasons;
            }

            MapEventSide attackerSide;
            MapEventSide defenderSide;
            try
            {
                attackerSide = mapEvent.AttackerSide;
                defenderSide = mapEvent.DefenderSide;
            }
            catch (Exception ex)
            {
                reasons.Add(
                    "side-read-failed:" +
                    ex.GetBaseException().GetType().Name);
                return reasons;
            }

            AddSideRepairReasons(mapEvent, attackerSide, "attacker", reasons);
            AddSideRepairReasons(mapEvent, defenderSide, "defender", reasons);

            return reasons;
        }

        /// <summary>
        /// Adds one more case to the three player references: an event counts as protected if the
        /// main party appears in either side's party list. If reading a side throws, the event is
        /// not protected.
        /// </summary>
        private static bool IsProtectedLiveMapEvent(MapEvent mapEvent)
        {
            if (PlayerEncounter.Battle == mapEvent ||
                MapEvent.PlayerMapEvent == mapEvent ||
                PartyBase.MainParty?.MapEvent == mapEvent)
            {
                return true;
            }

            try
            {
                return IsPlayerMapEventSide(mapEvent.AttackerSide) ||
                    IsPlayerMapEventSide(mapEvent.DefenderSide);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The comparison with true turns a null side or null party list into false rather than an
        /// exception.
        /// </summary>
        private static bool IsPlayerMapEventSide(MapEventSide side)
        {
            try
            {
                return side?.Parties?.Any(mapEventParty =>
                    mapEventParty.Party == PartyBase.MainParty) == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reasons take the form "side:code". A null side, an unreadable leader or a null leader
        /// ends the checks for that side. Every other check has its own try block, so one failing
        /// read does not hide the rest.
        /// </summary>
        private static void AddSideRepairReasons(
            MapEvent mapEvent,
            MapEventSide side,
            string sideName,
            ICollection<string> reasons)
        {
            if (side == null)
            {
                reasons.Add(sideName + ":null-side");
                return;
            }

            // A detached side is recorded, but checking continues so that the leader problems are
            // also reported.
            if (side.MapEvent != mapEvent)
            {
                reasons.Add(sideName + ":side-event-detached");
            }

            PartyBase leaderParty;
            try
            {
                leaderParty = side.LeaderParty;
            }
            catch (Exception ex)
            {
                reasons.Add(
                    sideName +
                    ":leader-read-failed:" +
                    ex.GetBaseException().GetType().Name);
                return;
            }

            if (leaderParty == null)
            {
                reasons.Add(sideName + ":null-leader");
                return;
            }

            if (leaderParty.MapEventSide != side)
            {
                reasons.Add(sideName + ":leader-backref-detached");
            }

            try
            {
                if (leaderParty.MapFaction == null)
                {
                    reasons.Add(sideName + ":null-leader-faction");
                }
            }
            catch (Exception ex)
            {
                reasons.Add(
                    sideName +
                    ":leader-faction-read-failed:" +
                    ex.GetBaseException().GetType().Name);
            }

            try
            {
                // The else branch means a mobile leader reports either a missing MobileParty or an
                // inactive state, never both.
                if (leaderParty.IsMobile && leaderParty.MobileParty == null)
                {
                    reasons.Add(sideName + ":null-mobile-party");
                }
                else if (leaderParty.IsMobile && !leaderParty.IsActive)
                {
                    reasons.Add(sideName + ":inactive-mobile-leader");
                }
            }
            catch (Exception ex)
            {
                reasons.Add(
                    sideName +
                    ":leader-active-read-failed:" +
                    ex.GetBaseException().GetType().Name);
            }

            try
            {
                // A null party list is reported the same way as a leader missing from the list.
                if (side.Parties == null ||
                    !side.Parties.Any(mapEventParty =>
                        mapEventParty.Party == leaderParty))
                {
                    reasons.Add(sideName + ":leader-not-in-side-parties");
                }
            }
            catch (Exception ex)
            {
                reasons.Add(
                    sideName +
                    ":party-list-read-failed:" +
                    ex.GetBaseException().GetType().Name);
            }
        }

        /// <summary>
        /// Collects parties from both sides, plus any mobile party or settlement whose side still
        /// references this event. It then writes null into the private side field of each one that
        /// still points here, skipping the main party. Returns how many were cleared.
        /// </summary>
        private static int ClearOrphanMapEventPartyBackrefs(MapEvent mapEvent)
        {
            if (PartyMapEventSideField == null)
            {
                return 0;
            }

            // The HashSet removes duplicates when a party is found both in a side list and in the
            // global scan.
            HashSet<PartyBase> parties = new HashSet<PartyBase>();
            try
            {
                AddMapEventSideParties(mapEvent.AttackerSide, parties);
                AddMapEventSideParties(mapEvent.DefenderSide, parties);
            }
            catch
            {
                // An unreadable side is skipped; the scan below still finds linked parties.
            }
            // The global scan finds parties that still point at the event even though they are
            // missing from its side lists.
            AddCandidateMapEventPartyBackrefs(mapEvent, parties);

            int cleared = 0;
            foreach (PartyBase party in parties)
            {
                try
                {
                    // The main party's link is never cleared, matching the protection of the
                    // player's events elsewhere.
                    if (party == null || party == PartyBase.MainParty)
                    {
                        continue;
                    }

                    MapEventSide side = party.MapEventSide;
                    // A party listed on this event may already belong to another event. Only links
                    // to this event are cleared.
                    if (side == null || side.MapEvent != mapEvent)
                    {
                        continue;
                    }

                    PartyMapEventSideField.SetValue(party, null);
                    cleared++;
                }
                catch (Exception ex)
                {
                    // A failure on one party is logged, and the loop carries on with the rest.
                    DiagnosticLog2.Debug("[SAVE-REPAIR] " +
                        "ClearInvalidMapEventPartyBackrefFailed " +
                        string.Format(
                            "eventType={0} " +
                            "party={1} " +
                            "ex={2}",
                            mapEvent.EventType,
                            FormatParty(party),
                            ex.GetBaseException().Message));
                }
            }

            return cleared;
        }

        /// <summary>
        /// The leader is added even when it is missing from Parties, because it can still hold a
        /// link to the event.
        /// </summary>
        private static void AddMapEventSideParties(
            MapEventSide side,
            HashSet<PartyBase> parties)
        {
            try
            {
                if (side?.LeaderParty != null)
                {
                    parties.Add(side.LeaderParty);
                }

                if (side?.Parties == null)
                {
                    return;
                }

                foreach (var mapEventParty in side.Parties)
                {
                    if (mapEventParty?.Party != null)
                    {
                        parties.Add(mapEventParty.Party);
                    }
                }
            }
            catch
            {
                // Keep repair best-effort: an unreadable side should not block
                // removing the malformed shell.
            }
        }

        /// <summary>
        /// The mobile party scan and the settlement scan each have their own try block, so a
        /// failure in the first does not skip the second.
        /// </summary>
        private static void AddCandidateMapEventPartyBackrefs(
            MapEvent mapEvent,
            HashSet<PartyBase> parties)
        {
            try
            {
                foreach (MobileParty mobileParty in MobileParty.All ?? Enumerable.Empty<MobileParty>())
                {
                    if (mobileParty?.Party?.MapEventSide?.MapEvent == mapEvent)
                    {
                        parties.Add(mobileParty.Party);
                    }
                }
            }
            catch
            {
                // Best-effort cleanup only.
            }

            try
            {
                foreach (Settlement settlement in Settlement.All ?? Enumerable.Empty<Settlement>())
                {
                    if (settlement?.Party?.MapEventSide?.MapEvent == mapEvent)
                    {
                        parties.Add(settlement.Party);
                    }
                }
            }
            catch
            {
                // Best-effort cleanup only.
            }
        }

        /// <summary>
        /// A village is reset when it is marked BeingRaided, no unfinalized raid event in the list
        /// targets it, and its own party is not in an unfinished map event. For example, a village
        /// marked BeingRaided whose raid event was removed earlier in this pass is set back to
        /// normal.
        /// </summary>
        private static int ResetOrphanRaidedVillageStates(
            IEnumerable<MapEvent> mapEvents,
            string reason)
        {
            // Only unfinalized raid events with a settlement count as valid raids.
            HashSet<Settlement> validRaidEventSettlements = new HashSet<Settlement>(
                mapEvents
                    .Where(mapEvent => mapEvent != null &&
                        !mapEvent.IsFinalized &&
                        mapEvent.IsRaid &&
                        mapEvent.MapEventSettlement != null)
                    .Select(mapEvent => mapEvent.MapEventSettlement));

            int resetVillages = 0;
            foreach (Settlement settlement in Settlement.All ?? Enumerable.Empty<Settlement>())
            {
                if (settlement == null ||
                    settlement.Village == null ||
                    settlement.Village.VillageState != Village.VillageStates.BeingRaided ||
                    validRaidEventSettlements.Contains(settlement))
                {
                    continue;
                }

                // A settlement party still inside any unfinished event is left alone, even if that
                // event is not a raid in the list.
                if (settlement.Party?.MapEvent != null && !settlement.Party.MapEvent.IsFinalized)
                {
                    continue;
                }

                try
                {
                    // The game's own state action does the reset. A failure is logged per village
                    // and does not stop the loop.
                    ChangeVillageStateAction.ApplyBySettingToNormal(settlement);
                    resetVillages++;
                    DiagnosticLog2.Debug("[SAVE-REPAIR] " +
                        "ResetStaleVillageRaidState " +
                        "reason=" + reason + " " +
                        "settlement=" + settlement.StringId);
                }
                catch (Exception ex)
                {
                    DiagnosticLog2.Debug("[SAVE-REPAIR] " +
                        "ResetStaleVillageRaidStateFailed " +
                        "reason=" + reason + " " +
                        "settlement=" + settlement.StringId + " " +
                        "ex=" + ex.GetBaseException().Message);
                }
            }

            return resetVillages;
        }

        /// <summary>
        /// Produces a single log token such as
        /// "{MissionSide}:leader=id:parties=0:backref=detached:active=unknown:faction=none". The
        /// parties count is -1 when the list is null. The backref value is "detached" whenever the
        /// leader is null.
        /// </summary>
        private static string FormatSide(MapEventSide side)
        {
            if (side == null)
            {
                return "null";
            }

            string leader = side.LeaderParty?.Id ?? "null";
            string backref = side.LeaderParty?.MapEventSide == side
                ? "same"
                : "detached";
            string leaderActive = ReadNullable(() => side.LeaderParty?.IsActive) ?? "unknown";
            string leaderFaction = ReadString(() => side.LeaderParty?.MapFaction?.StringId) ?? "none";
            return string.Format(
                "{0}:leader={1}:parties={2}:backref={3}:active={4}:faction={5}",
                side.MissionSide,
                leader,
                side.Parties?.Count ?? -1,
                backref,
                leaderActive,
                leaderFaction);
        }

        private static string FormatParty(PartyBase party)
        {
            return party?.Id ?? "null";
        }

        /// <summary>
        /// Returns null both for a null result and for an exception, so the caller's ?? fallback
        /// covers both cases.
        /// </summary>
        private static string ReadNullable(Func<bool?> value)
        {
            try
            {
                bool? result = value();
                return result.HasValue ? result.Value.ToString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null on an exception, so a failed read falls back to the caller's default text.
        /// </summary>
        private static string ReadString(Func<string> value)
        {
            try
            {
                return value();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Makes each reason safe inside the comma-joined list: spaces and commas become
        /// underscores and quotes are escaped. For example, "a b,c" becomes "a_b_c".
        /// </summary>
        private static string NormalizeToken(string value)
        {
            return (value ?? "")
                .Replace(" ", "_")
                .Replace(",", "_")
                .Replace("\"", "\\\"");
        }

        /// <summary>
        /// Only quotes are escaped here, so clan names keep their spaces inside the quoted log
        /// values.
        /// </summary>
        private static string NormalizeSingleLine(string value)
        {
            return (value ?? "")
                .Replace("\"", "\\\"");
        }
    }
}
