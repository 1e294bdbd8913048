/*
 * Writes a battle result computed outside the campaign back into the local game, along two paths
 * chosen by whether MapEvent.PlayerMapEvent exists. With an active map event, casualties go
 * through MapEventParty callbacks one roster descriptor at a time. XP then goes to the player-side
 * parties, the winner is overridden and the encounter is pushed forward, and the host
 * re-serializes the result and broadcasts it. Without a map event, as on a client receiving that
 * broadcast, only the ghost party's record is applied directly to the main party's roster,
 * followed by XP and a possible capture of the main hero. Both public entry points catch every
 * exception, so a failed apply leaves behind whatever steps already ran.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.BattleLink;

/// <summary>
/// Applies BattleLink battle results to the local campaign.
///
/// Flow:
/// 1. Read the result (from a finished folder or from a received packet)
/// 2. Find the parties of the player's MapEvent by party id
/// 3. Apply casualties via MapEventParty.OnTroopKilled / OnTroopWounded / OnTroopRouted
/// 4. Apply XP to surviving troops
/// 5. Call SetOverrideWinner and drive the encounter forward
/// </summary>
public class BattleLinkResultApplier : CampaignBehaviorBase
{
    /// <summary>
    /// Set only in OnSessionLaunched, so it is null until a session has launched, and each later
    /// launch replaces it with that session's behaviour instance.
    /// </summary>
    public static BattleLinkResultApplier Instance { get; private set; }

    public override void RegisterEvents()
    {
        // The listener is non-serialized, so it is not stored in the save and must be hooked again
        // whenever events are registered.
        CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSessionLaunched);
    }

    /// <summary>
    /// Nothing is persisted here; pending state lives in CoopSession and in the result files or
    /// packets, not in the campaign save.
    /// </summary>
    public override void SyncData(IDataStore dataStore) { }

    private void OnSessionLaunched(CampaignGameStarter starter)
    {
        Instance = this;
    }

    // Reads a finished result from disk and applies it
    public void Apply(string finishedFolder, string battleId)
    {
        try
        {
            // Disk path: only the host forwards the result onward, because sendToClient comes from
            // CoopSession.IsHost, and no ghost party id is passed, so the no-MapEvent branch would
            // skip casualties.
            var result = BattleLinkIO.ReadResult(finishedFolder, battleId);
            ApplyResult(result, CoopSession.IsHost);
        }
        catch (Exception ex)
        {
            // Errors from reading and from applying both land here; the full exception goes to the
            // log and only its message reaches the screen.
            DiagnosticLog.Info($"[BATTLELINK APPLY] Apply failed: {ex}");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BattleLink] Failed to apply result: " + ex.Message,
                new Color(1f, 0f, 0f, 1f)));
        }
    }

    // Applies a result received from the host
    public void HandleBattleLinkResult(BattleLinkResultPacket packet)
    {
        try
        {
            DiagnosticLog.Info($"[CLIENT BATTLELINK] Received BattleLinkResult: id={packet.BattleId} " +
                     $"ghostPartyId={packet.GhostPartyId}");

            // DTD processing is prohibited, so a payload that carries a DTD makes the reader throw
            // into the catch below, and the null resolver prevents any external resources from
            // being fetched.
            var serializer = new XmlSerializer(typeof(BattleLinkResult));
            using var reader = new StringReader(packet.ResultXml);
            using var xmlReader = XmlReader.Create(reader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver   = null,
            });
            var result = (BattleLinkResult)serializer.Deserialize(xmlReader);

            // Pass GhostPartyId through so casualty targeting stays per-party.
            ApplyResult(result, false, packet.GhostPartyId);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Info($"[CLIENT BATTLELINK] HandleBattleLinkResult failed: {ex}");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BattleLink] Failed to apply battle result: " + ex.Message,
                new Color(1f, 0f, 0f, 1f)));
        }
    }

    /// <summary>
    /// sendToClient is true only on the host's disk path. ghostPartyId selects which PartyResult
    /// belongs to this client's main party and is empty when the caller has none.
    /// </summary>
    private void ApplyResult(BattleLinkResult result, bool sendToClient, string ghostPartyId = "")
    {
        // Clear BattleLink flag now that result is being applied
        CoopSession.BattleLinkPending   = false;
        CoopSession.BattleLinkBattleId  = null;

        // The pending flags above are cleared before anything else, so they stay cleared even when
        // a later step throws and the caller's catch only logs it.
        var mapEvent = MapEvent.PlayerMapEvent;
        if (mapEvent == null)
        {
            // No active MapEvent: apply the ghost party's casualties straight to the
            // main party's roster, plus XP and the outcome for the main hero.
            DiagnosticLog.Info("[CLIENT BATTLELINK] No active MapEvent — applying casualties directly to main party roster.");

            var mainParty = MobileParty.MainParty;
            // An empty id arrives when the host found no ghost party among the results in
            // SendResultToClient; the roster is then left unchanged.
            if (!string.IsNullOrEmpty(ghostPartyId))
            {
                var partyResult = result.PartyResults.FirstOrDefault(pr => pr.PartyId == ghostPartyId);
                if (partyResult != null)
                {
                    ApplyClientPartyCasualties(mainParty, partyResult);
                }
                else
                {
                    DiagnosticLog.Info($"[CLIENT BATTLELINK] No PartyResult for ghost party '{ghostPartyId}' — casualties skipped");
                }
            }
            else
            {
                DiagnosticLog.Info("[CLIENT BATTLELINK] GhostPartyId not set — casualties skipped (old host version?)");
            }

            // XP for surviving main-party soldiers.
            var modifiedPartyResult = !string.IsNullOrEmpty(ghostPartyId)
                ? result.PartyResults.FirstOrDefault(pr => pr.PartyId == ghostPartyId)
                : null;
            // XP runs after the removals above, so it counts only the members that remain; without
            // a matching record the kill counts are empty and serve only the log.
            ApplyXpToRoster(mainParty.MemberRoster, result.XpPerSurvivor, modifiedPartyResult);

            // If the player's side lost, the main hero is taken prisoner.
            var playerSideStr = result.HostIsAttacker ? "Attacker" : "Defender";
            // The client is taken to be on the host's side. With HostIsAttacker true the side is
            // "Attacker", so a Winner of "Defender", or any string other than exactly "Attacker",
            // makes playerLost true.
            bool playerLost = result.Winner != playerSideStr;
            // A hero who is already a prisoner is left alone, so TakePrisonerAction is never
            // applied to them a second time.
            if (playerLost && Hero.MainHero != null && !Hero.MainHero.IsPrisoner)
            {
                var partyResult = !string.IsNullOrEmpty(ghostPartyId)
                    ? result.PartyResults.FirstOrDefault(pr => pr.PartyId == ghostPartyId)
                    : null;
                var captorPartyId = partyResult?.CaptorPartyId ?? "";
                // Fallback scan in PartyResults order, skipping the ghost party: the first id
                // whose party in MobileParty.All has a map faction at war with the main hero's
                // faction. Ids with no matching party yield null and fall through.
                if (string.IsNullOrEmpty(captorPartyId))
                {
                    // Fall back: use another party in the result that is at war with the main
                    // hero's faction as the captor.
                    captorPartyId = result.PartyResults.Where(pr => pr.PartyId != ghostPartyId)
                        .Select(pr => pr.PartyId)
                        .FirstOrDefault(id => MobileParty.All.FirstOrDefault(p => p.StringId == id)?.MapFaction?.IsAtWarWith(Hero.MainHero.MapFaction) == true) ?? "";
                }
                var captorParty = !string.IsNullOrEmpty(captorPartyId)
                    ? MobileParty.All.FirstOrDefault(p => p.StringId == captorPartyId)
                    : null;
                // captorParty is null when neither the record nor the scan produced an id, or when
                // the id no longer matches any party in MobileParty.All.
                if (captorParty != null)
                {
                    // A failing capture is only logged; the message below is still chosen by
                    // playerLost alone.
                    try
                    {
                        TakePrisonerAction.Apply(captorParty.Party, Hero.MainHero);
                        DiagnosticLog.Info($"[CLIENT BATTLELINK] Client hero captured by {captorPartyId} after defeat");
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Info($"[CLIENT BATTLELINK] Failed to capture client hero: {ex.Message}");
                    }
                }
                else
                {
                    DiagnosticLog.Info($"[CLIENT BATTLELINK] Player lost but could not find captor party '{captorPartyId}' — capture skipped");
                }
            }

            InformationManager.DisplayMessage(new InformationMessage(
                playerLost
                    ? "[BattleLink] Battle lost — captured!"
                    : "[BattleLink] Battle resolved by host.",
                playerLost
                    ? new Color(1f, 0.3f, 0.3f, 1f)
                    : new Color(0.4f, 1f, 0.4f, 1f)));
            // Every step below needs a MapEvent, so none of them run on this path, including
            // SendResultToClient.
            return;
        }

        DiagnosticLog.Info($"[BATTLELINK APPLY] Applying: winner={result.Winner} id={result.BattleId} " +
                 $"parties={result.PartyResults.Count} PlayerSide={mapEvent.PlayerSide} " +
                 $"BattleState={mapEvent.BattleState}");

        // Apply per-party casualties
        foreach (var partyResult in result.PartyResults)
        {
            // Result parties that are absent from this event are logged and skipped; casualties
            // for the remaining parties still apply.
            var mep = FindMapEventParty(mapEvent, partyResult.PartyId);
            if (mep == null)
            {
                DiagnosticLog.Info($"[BATTLELINK APPLY] Party not found in MapEvent: {partyResult.PartyId}");
                continue;
            }

            ApplyCasualties(mep, partyResult);
        }

        // Apply XP to player party troops
        if (result.XpPerSurvivor > 0)
        {
            // XP goes only to parties on mapEvent.PlayerSide. Entries without a MobileParty are
            // passed over, because the XP is written into MemberRoster.
            var playerSide = mapEvent.PlayerSide == BattleSideEnum.Attacker
                ? mapEvent.AttackerSide.Parties
                : mapEvent.DefenderSide.Parties;
            foreach (var mep in playerSide)
            {
                if (mep.Party?.MobileParty != null)
                {
                    // partyResult is null when this party has no record; XP is still granted, and
                    // the kill counts are then just empty.
                    var partyResult = result.PartyResults.FirstOrDefault(r =>
                        r.PartyId == mep.Party.MobileParty.StringId);
                    ApplyXpToRoster(
                        mep.Party.MobileParty.MemberRoster,
                        result.XpPerSurvivor,
                        partyResult);
                }
            }
        }

        // Override the winner, force the encounter state to Wait and let
        // PlayerEncounter.Update() drive the encounter menu forward.

        var winningSide = result.Winner == "Attacker"
            ? BattleSideEnum.Attacker
            : BattleSideEnum.Defender;
        // Any Winner string other than "Attacker", including an empty one, maps to Defender here.
        mapEvent.SetOverrideWinner(winningSide);

        // WinningSide is read after the override, so playerWon reflects the imported result rather
        // than any outcome the engine computed earlier.
        bool playerWon = mapEvent.WinningSide == mapEvent.PlayerSide;
        DiagnosticLog.Info($"[BATTLELINK APPLY] SetOverrideWinner: winningSide={winningSide} " +
                 $"HasWinner={mapEvent.HasWinner} BattleState={mapEvent.BattleState} " +
                 $"WinningSide={mapEvent.WinningSide} DefeatedSide={mapEvent.DefeatedSide} " +
                 $"PlayerSide={mapEvent.PlayerSide} playerWon={playerWon}");

        // Set the private _mapEventState field on PlayerEncounter to Wait via reflection.
        if (PlayerEncounter.Current != null)
        {
            // If reflection did not find the field, the null-conditional skips the write, the
            // state stays as it was, and the log records found=false; Update still runs.
            _encounterStateField?.SetValue(
                PlayerEncounter.Current,
                PlayerEncounterState.Wait);
            DiagnosticLog.Info($"[BATTLELINK APPLY] Forced EncounterState → Wait (field found={_encounterStateField != null})");
        }

        // Update must come after both the override and the state change so that it advances the
        // encounter on the imported winner.
        PlayerEncounter.Update();

        var newMenuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId ?? "null";
        DiagnosticLog.Info($"[BATTLELINK APPLY] After Update(): IsActive={PlayerEncounter.IsActive} " +
                 $"PlayerMapEvent={MapEvent.PlayerMapEvent?.StringId ?? "null"} ActiveMenu={newMenuId}");

        // Sending happens after the local encounter has been advanced; SendResultToClient catches
        // its own errors, so a failed send undoes nothing here.
        if (sendToClient)
        {
            SendResultToClient(result);
        }

        // The colour is green for both outcomes; only the wording follows playerWon.
        InformationManager.DisplayMessage(new InformationMessage(
            "[BattleLink] Battle result applied. " + (playerWon ? "Victory!" : "Defeat."),
            new Color(0.4f, 1f, 0.4f, 1f)));
    }

    /// <summary>
    /// Maps a party's exported casualty counts onto individual MapEvent descriptors, then captures
    /// its heroes and sets its leader's HP.
    /// </summary>
    private static void ApplyCasualties(MapEventParty mep, PartyResultExport partyResult)
    {
        // Several roster entries can share a troop StringId, so queue the
        // (descriptor, character) pairs per troop id and consume them in order.

        var byTroopId = new System.Collections.Generic.Dictionary<
            string,
            System.Collections.Generic.Queue<(UniqueTroopDescriptor Descriptor, CharacterObject Character)>>();

        // Entries with a null Troop never enter a queue, so casualties for them can only surface
        // as roster-exhausted shortfalls.
        foreach (var te in mep.Troops)
        {
            if (te.Troop == null) continue;
            var id = te.Troop.StringId;
            if (!byTroopId.TryGetValue(id, out var queue))
            {
                queue = new System.Collections.Generic.Queue<(UniqueTroopDescriptor, CharacterObject)>();
                byTroopId[id] = queue;
            }
            queue.Enqueue((te.Descriptor, te.Troop));
        }

        // The three lists share the same queues in this order, so a descriptor consumed as killed
        // cannot also be wounded. Example: four descriptors for one id with Killed 3 and Wounded 2
        // gives three kills, one wound, and a logged shortfall of one.
        ApplyCasualtyList(mep, partyResult.Killed,  byTroopId, CasualtyKind.Killed);
        ApplyCasualtyList(mep, partyResult.Wounded, byTroopId, CasualtyKind.Wounded);
        ApplyCasualtyList(mep, partyResult.Routed,  byTroopId, CasualtyKind.Routed);

        // Captured heroes are taken prisoner by the captor party
        if (partyResult.CapturedHeroIds.Count > 0 && !string.IsNullOrEmpty(partyResult.CaptorPartyId))
        {
            // The captor is looked up once; if it is missing, or a hero id is not among
            // AllAliveHeroes, that capture is skipped without a log line.
            var captorParty = MobileParty.All.FirstOrDefault(p => p.StringId == partyResult.CaptorPartyId);
            foreach (var heroId in partyResult.CapturedHeroIds)
            {
                var hero = Hero.AllAliveHeroes.FirstOrDefault(h => h.StringId == heroId);
                if (hero != null && captorParty != null)
                {
                    TakePrisonerAction.Apply(captorParty.Party, hero);
                    DiagnosticLog.Info($"[BATTLELINK APPLY] Hero captured: {heroId} by {partyResult.CaptorPartyId}");
                }
            }
        }

        DiagnosticLog.Info($"[BATTLELINK APPLY] Casualties applied for party {mep.Party?.MobileParty?.StringId}: " +
                 $"killed={partyResult.Killed.Sum(r => r.Count)} " +
                 $"wounded={partyResult.Wounded.Sum(r => r.Count)} " +
                 $"routed={partyResult.Routed.Sum(r => r.Count)}");

        // Apply the party leader's HP
        if (partyResult.HeroHpPercent >= 0f)
        {
            // The leader is found by the record's PartyId in MobileParty.All, not through mep, and
            // a negative HeroHpPercent leaves HP untouched.
            var hero = MobileParty.All
                .FirstOrDefault(p => p.StringId == partyResult.PartyId)?.LeaderHero;
            if (hero != null)
            {
                int maxHp = hero.CharacterObject.MaxHitPoints();
                // Example: maxHp 120 with pct 0.375 gives 45; pct 0 gives 1, so a hero never drops
                // below one HP; pct 1.2 gives 144, which is capped to 120 below.
                int newHp = Math.Max(1, (int)(maxHp * partyResult.HeroHpPercent));
                hero.HitPoints = Math.Min(newHp, maxHp);
                DiagnosticLog.Info($"[BATTLELINK APPLY] Hero HP applied: hero={hero.StringId} " +
                         $"pct={partyResult.HeroHpPercent:P0} newHp={newHp}/{maxHp}");
            }
        }
    }

    /// <summary>
    /// Applies a party's casualties directly to its TroopRoster when there is
    /// no active MapEvent.
    /// </summary>
    private static void ApplyClientPartyCasualties(MobileParty party, PartyResultExport partyResult)
    {
        // Killed: heroes are only wounded, regulars get removed.
        foreach (var rec in partyResult.Killed)
        {
            // Troops are resolved by id through the object manager; unknown ids are skipped
            // without logging.
            var troop = MBObjectManager.Instance.GetObject<CharacterObject>(rec.TroopId);
            if (troop == null) continue;
            // Heroes are wounded instead of removed, so the main party keeps its hero members.
            if (troop.IsHero)
            {
                troop.HeroObject?.MakeWounded(null, KillCharacterAction.KillCharacterActionDetail.None);
                continue;
            }
            // Removal is capped at what the roster holds: Killed 5 with 3 present removes 3 and
            // logs 3/5.
            int toRemove = Math.Min(rec.Count, party.MemberRoster.GetTroopCount(troop));
            if (toRemove > 0)
                party.MemberRoster.AddToCounts(troop, -toRemove);
            DiagnosticLog.Info($"[CLIENT BATTLELINK] Killed {toRemove}/{rec.Count} {rec.TroopId}");
        }

        // Wounded: increase WoundedNumber on the roster element for the given troop.
        foreach (var rec in partyResult.Wounded)
        {
            var troop = MBObjectManager.Instance.GetObject<CharacterObject>(rec.TroopId);
            if (troop == null) continue;
            if (troop.IsHero)
            {
                troop.HeroObject?.MakeWounded(null, KillCharacterAction.KillCharacterActionDetail.None);
                continue;
            }
            // Killed troops are already removed at this point. If the troop has no roster element,
            // FirstOrDefault yields a default element with WoundedNumber 0. Example: 10 present
            // with 4 wounded and a record of 8 gives healthy 6 and toWound 6.
            int currentTotal = party.MemberRoster.GetTroopRoster().FirstOrDefault(e => e.Character == troop).WoundedNumber;
            int healthyCount = party.MemberRoster.GetTroopCount(troop) - currentTotal;
            int toWound = Math.Min(rec.Count, healthyCount);
            // A count of zero plus woundedCount marks existing members as wounded without changing
            // the total.
            if (toWound > 0)
                party.MemberRoster.AddToCounts(troop, 0, woundedCount: toWound);
            DiagnosticLog.Info($"[CLIENT BATTLELINK] Wounded {toWound}/{rec.Count} {rec.TroopId}");
        }

        // Leader HP from the party result.
        if (partyResult.HeroHpPercent >= 0f)
        {
            // Same HP rule as in ApplyCasualties, applied here to this party's own leader.
            var leader = party.LeaderHero;
            if (leader != null)
            {
                int maxHp = leader.CharacterObject.MaxHitPoints();
                int newHp = Math.Max(1, (int)(maxHp * partyResult.HeroHpPercent));
                leader.HitPoints = Math.Min(newHp, maxHp);
                DiagnosticLog.Info($"[CLIENT BATTLELINK] Hero HP: {leader.StringId} pct={partyResult.HeroHpPercent:P0} newHp={newHp}/{maxHp}");
            }
        }

        DiagnosticLog.Info($"[CLIENT BATTLELINK] Casualties applied to main party: " +
                 $"killed={partyResult.Killed.Sum(r => r.Count)} " +
                 $"wounded={partyResult.Wounded.Sum(r => r.Count)}");
    }

    /// <summary>
    /// Tells ApplyCasualtyList which MapEventParty callback to invoke for regular troops.
    /// </summary>
    private enum CasualtyKind { Killed, Wounded, Routed }

    /// <summary>
    /// Consumes descriptors from the shared per-troop queues, one per counted casualty, so calls
    /// for different kinds on the same queues draw from what the earlier calls left.
    /// </summary>
    private static void ApplyCasualtyList(
        MapEventParty mep,
        System.Collections.Generic.List<CasualtyRecord> records,
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.Queue<(UniqueTroopDescriptor Descriptor, CharacterObject Character)>> byTroopId,
        CasualtyKind kind)
    {
        foreach (var rec in records)
        {
            // A troop id missing from this party's roster skips the whole record.
            if (!byTroopId.TryGetValue(rec.TroopId, out var queue))
            {
                DiagnosticLog.Info($"[BATTLELINK APPLY] Troop {rec.TroopId} not in roster of {mep.Party?.MobileParty?.StringId} — skipping {kind}");
                continue;
            }

            int applied = 0;
            // The loop stops at rec.Count or when the queue runs dry; hero descriptors count
            // toward applied even though they are only wounded.
            for (; applied < rec.Count && queue.Count > 0; applied++)
            {
                var (descriptor, charObj) = queue.Dequeue();
                if (charObj.IsHero)
                {
                    // Heroes are never killed or routed here: they are marked wounded
                    // in the MapEvent and on the hero object.
                    mep.OnTroopWounded(descriptor);
                    charObj.HeroObject?.MakeWounded(null, KillCharacterAction.KillCharacterActionDetail.None);
                    continue;
                }

                switch (kind)
                {
                    case CasualtyKind.Killed:  mep.OnTroopKilled(descriptor);  break;
                    case CasualtyKind.Wounded: mep.OnTroopWounded(descriptor); break;
                    case CasualtyKind.Routed:  mep.OnTroopRouted(descriptor);  break;
                }
            }
            // A shortfall means the exported count exceeded the descriptors left for that troop
            // id.
            if (applied < rec.Count)
                DiagnosticLog.Info($"[BATTLELINK APPLY] Applied {applied}/{rec.Count} {kind} for {rec.TroopId} (roster exhausted)");
        }
    }

    /// <summary>
    /// Linear search, attacker side first, returning the first match. Parties without a MobileParty
    /// never match, and null sends the caller to its skip-and-log branch.
    /// </summary>
    private static MapEventParty FindMapEventParty(MapEvent mapEvent, string partyId)
    {
        foreach (var mep in mapEvent.AttackerSide.Parties)
        {
            if (mep.Party?.MobileParty?.StringId == partyId)
                return mep;
        }
        foreach (var mep in mapEvent.DefenderSide.Parties)
        {
            if (mep.Party?.MobileParty?.StringId == partyId)
                return mep;
        }
        return null;
    }

    // Reflection cache for the private _mapEventState field on PlayerEncounter.
    private static readonly FieldInfo _encounterStateField =
        typeof(PlayerEncounter).GetField("_mapEventState", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// Adds XP to a player-side MobileParty's troops.
    /// </summary>
    private static void ApplyXpToRoster(
        TaleWorlds.CampaignSystem.Roster.TroopRoster roster,
        int xpPerSurvivor,
        PartyResultExport partyResult)
    {
        // Returns before touching the roster, on both the map-event and direct paths.
        if (xpPerSurvivor <= 0)
        {
            DiagnosticLog.Info("[BATTLELINK XP] Skipped — xpPerSurvivor=0 (all friendlies died or no kills)");
            return;
        }

        // Count killed per troop from this party's result
        var killedCounts = partyResult?.Killed
            .ToDictionary(c => c.TroopId, c => c.Count)
            ?? new System.Collections.Generic.Dictionary<string, int>();

        // totalXp sums every troop's grant for the final log line only.
        int totalXp = 0;
        foreach (var element in roster.GetTroopRoster())
        {
            // Elements without a character or with no members are skipped, so they receive no XP.
            if (element.Character == null || element.Number <= 0) continue;

            killedCounts.TryGetValue(element.Character.StringId, out int deadCount);
            // The casualties have already left the roster, so every member still in it survived;
            // deadCount is only logged. Example: 12 left, xpPerSurvivor 25 gives 12 × 25 = 300 XP.
            int survivors = element.Number;
            if (survivors == 0) continue;

            int xpForTroop = survivors * xpPerSurvivor;
            // The grant is per troop type: element.Number times xpPerSurvivor goes to that type as
            // a whole.
            roster.AddXpToTroop(element.Character, xpForTroop);
            totalXp += xpForTroop;

            DiagnosticLog.Info($"[BATTLELINK XP]   {element.Character.StringId}: " +
                     $"total={element.Number} killed={deadCount} survivors={survivors} xp={xpForTroop}");
        }

        DiagnosticLog.Info($"[BATTLELINK XP] Total={totalXp} XP applied ({xpPerSurvivor} per survivor)");
    }

    private static void SendResultToClient(BattleLinkResult result)
    {
        try
        {
            // The whole result is serialized, so the client sees every party's record, not only
            // its own.
            var serializer = new XmlSerializer(typeof(BattleLinkResult));
            using var writer = new StringWriter();
            serializer.Serialize(writer, result);

            // Identify which party in this battle is the client's ghost so the client
            // can target its casualties.
            var ghostPartyId = result.PartyResults
                .Select(pr => pr.PartyId)
                .FirstOrDefault(id => CoopSession.GhostPartyIds.Contains(id)) ?? "";

            // GhostPartyId is the first PartyId in result order that appears in
            // CoopSession.GhostPartyIds, or empty if none does; with several ghost parties in one
            // battle, only the first is sent.
            var packet = new BattleLinkResultPacket
            {
                BattleId     = result.BattleId,
                ResultXml    = writer.ToString(),
                GhostPartyId = ghostPartyId,
            };

            var bytes = BannerlordTogether.Network.PacketSerializer.SerializeBattleLinkResult(packet);
            // The packet is broadcast to every connected peer; when there is no server, the
            // null-conditional skips the send.
            CoopSession.Server?.BroadcastRawReliable(bytes);
            DiagnosticLog.Info($"[HOST BATTLELINK] Sent BattleLinkResult to client: {result.BattleId}");
        }
        catch (Exception ex)
        {
            // Failures are only logged; the result already applied on the host stays applied.
            DiagnosticLog.Info($"[HOST BATTLELINK] Failed to send BattleLinkResult: {ex}");
        }
    }
}
