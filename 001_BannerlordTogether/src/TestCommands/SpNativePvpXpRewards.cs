/*
 * Turns a friendly PvP training battle into troop XP for both players. CaptureTrainingRosters
 * stores static snapshots of the non-hero troop stacks of the host and client parties. At battle
 * end QueueTrainingRewards converts active seconds into XP per troop and builds one reward packet
 * per side from those snapshots. It queues the host's packet locally and broadcasts the client's
 * through the server. ClearTrainingRosters resets both snapshots to empty, so rewards queued after
 * a clear carry no XP and send nothing.
 */
using System;
using System.Collections.Generic;
using BannerlordTogether;
using BannerlordTogether.SpNativeBattle;
using BannerlordTogether.Network;
using Diagnostics;
using Spectating;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace TestCommands;

internal static class SpNativePvpXpRewards
{
    /// <summary>
    /// A null troop id is stored as empty, and BuildTrainingReward later drops such entries.
    /// </summary>
    private readonly struct TrainingRosterEntry
    {
        public TrainingRosterEntry(string stringId, int count)
        {
            troopStringId = stringId ?? string.Empty;
            number = count;
        }

        public string TroopStringId { get => troopStringId; }
        public int Number { get => number; }

        private readonly string troopStringId;
        private readonly int number;
    }

    private const int BaseTrainingXp = 15;
    private const float TrainingShortCapSeconds = 60f;
    private const float TrainingLongCapSeconds = 300f;
    private const float TrainingLongestCapSeconds = 900f;
    private const string PvpTrainingMapEventId = "friendly_pvp_training";
    private const byte FriendlyPvpTrainingSource = 4;

    /// <summary>
    /// Shared static state; QueueTrainingRewards reads whatever was last captured and does not
    /// clear it.
    /// </summary>
    private static TrainingRosterEntry[] hostTrainingRoster = Array.Empty<TrainingRosterEntry>();
    private static TrainingRosterEntry[] clientTrainingRoster = Array.Empty<TrainingRosterEntry>();

    internal static void CaptureTrainingRosters(
        MobileParty party,
        MobileParty clientParty,
        string reason)
    {
        hostTrainingRoster = Snapshot(party);
        clientTrainingRoster = Snapshot(clientParty);
        DiagnosticLog2.Info(
            "[SPNATIVE PVP-XP] captured training rosters reason=" + reason +
            $" hostTypes={hostTrainingRoster.Length} hostTroops={Total(hostTrainingRoster)}" +
            $" clientTypes={clientTrainingRoster.Length} clientTroops={Total(clientTrainingRoster)}");
    }

    internal static void ClearTrainingRosters(string reason)
    {
        if (hostTrainingRoster.Length == 0 && clientTrainingRoster.Length == 0)
            return;
        DiagnosticLog2.Info(
            "[SPNATIVE PVP-XP] cleared captured training rosters reason=" + reason +
            $" hostTypes={hostTrainingRoster.Length} clientTypes={clientTrainingRoster.Length}");
        hostTrainingRoster = Array.Empty<TrainingRosterEntry>();
        clientTrainingRoster = Array.Empty<TrainingRosterEntry>();
    }

    /// <summary>
    /// Both sides get the same XP per troop. Each packet goes out only when its total is positive,
    /// and the client packet is a no-op when there is no server.
    /// </summary>
    internal static void QueueTrainingRewards(string battleId, float activeSeconds)
    {
        int xpPerTroop = ComputeXpPerTroop(activeSeconds);
        var hostRewards = BuildTrainingReward(battleId, hostTrainingRoster, xpPerTroop);
        var clientRewards = BuildTrainingReward(battleId, clientTrainingRoster, xpPerTroop);
        int hostXp = WireXpTotal(hostRewards.TroopXp);
        int clientXp = WireXpTotal(clientRewards.TroopXp);

        if (hostXp > 0)
            SpNativeRewardController.QueueHostTrainingReward(hostRewards);
        if (clientXp > 0)
        {
            byte[] clientPacket =
                PacketSerializer.SerializeSpNativeBattleReward(clientRewards);
            CoopSession.Server?.BroadcastRawReliable(clientPacket);
        }

        DiagnosticLog2.Info(
            "[SPNATIVE PVP-XP] queued training rewards battleId=" + (battleId ?? "(none)") +
            $" duration={activeSeconds:0.0}s xpPerTroop={xpPerTroop}" +
            $" hostTotal={hostXp} clientTotal={clientXp}");
    }

    /// <summary>
    /// The multiplier is 0.5 up to 60 s, rises linearly to 1.0 at 300 s (a 240 s span), then to 2.0
    /// at 900 s (a 600 s span), and stays at 2.0 after that. The base 15 is multiplied and rounded
    /// up. For 180 s: 0.5+0.5×120/240=0.75, 11.25, so 12. For 600 s: 1+300/600=1.5, 22.5, so 23.
    /// Negative time is clamped to 0, giving 7.5, so 8.
    /// </summary>
    internal static int ComputeXpPerTroop(float activeSeconds)
    {
        float seconds = Math.Max(0f, activeSeconds);
        float multiplier;
        if (seconds <= TrainingShortCapSeconds)
            multiplier = 0.5f;
        else if (seconds <= TrainingLongCapSeconds)
        {
            multiplier = 0.5f +
                         0.5f * ((seconds - TrainingShortCapSeconds) / 240f);
        }
        else if (seconds <= TrainingLongestCapSeconds)
        {
            multiplier = 1f +
                         (seconds - TrainingLongCapSeconds) / 600f;
        }
        else
            multiplier = 2f;

        return Math.Max(
            1,
            (int)Math.Ceiling(BaseTrainingXp * multiplier));
    }

    /// <summary>
    /// Each stack's XP is its troop count times xpPerTroop, so 20 troops at 12 give 240. The packet
    /// carries no gold, items, members or prisoners.
    /// </summary>
    private static BattleRewardPacket BuildTrainingReward(
        string battleId,
        TrainingRosterEntry[] rosters,
        int xpPerTroop)
    {
        var wire = new List<BattleRewardXpEntry>();
        foreach (TrainingRosterEntry entry in rosters)
        {
            if (string.IsNullOrWhiteSpace(entry.TroopStringId) ||
                entry.Number <= 0)
                continue;
            wire.Add(new BattleRewardXpEntry
            {
                TroopStringId = entry.TroopStringId,
                Xp = entry.Number * xpPerTroop
            });
        }
        return new BattleRewardPacket
        {
            BattleId = battleId ?? string.Empty,
            MapEventId = PvpTrainingMapEventId,
            Source = FriendlyPvpTrainingSource,
            GoldGain = 0,
            Items = Array.Empty<BattleRewardItemEntry>(),
            MemberRewards = Array.Empty<BattleRewardTroopEntry>(),
            PrisonerRewards = Array.Empty<BattleRewardTroopEntry>(),
            TroopXp = wire.ToArray()
        };
    }

    /// <summary>
    /// Heroes, null characters, non-positive counts and blank ids are skipped; a missing party or
    /// roster gives an empty snapshot.
    /// </summary>
    private static TrainingRosterEntry[] Snapshot(MobileParty party)
    {
        TroopRoster roster = party?.MemberRoster;
        if (roster == null)
            return Array.Empty<TrainingRosterEntry>();

        var list = new List<TrainingRosterEntry>();
        for (int i = 0; i < roster.Count; i++)
        {
            TroopRosterElement element = roster.GetElementCopyAtIndex(i);
            CharacterObject character = element.Character;
            if (character == null || character.IsHero ||
                element.Number <= 0)
                continue;
            string stringId = character.StringId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(stringId))
                list.Add(new TrainingRosterEntry(stringId, element.Number));
        }
        return list.ToArray();
    }

    private static int Total(TrainingRosterEntry[] entries)
    {
        int total = 0;
        foreach (TrainingRosterEntry e in entries)
            total += Math.Max(0, e.Number);
        return total;
    }

    /// <summary>
    /// This total decides whether a side's packet is sent at all; negative entries are counted as
    /// zero.
    /// </summary>
    private static int WireXpTotal(BattleRewardXpEntry[] entries)
    {
        int total = 0;
        if (entries == null)
            return total;
        foreach (BattleRewardXpEntry e in entries)
            total += Math.Max(0, e.Xp);
        return total;
    }
}
