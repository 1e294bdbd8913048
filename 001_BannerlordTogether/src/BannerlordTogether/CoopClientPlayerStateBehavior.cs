/*
 * Keeps the local player's own campaign state (gold, troops, prisoners, items, skills, clan
 * standing, workshops, spouse, companions and captivity) as a ClientPlayerStateDataPacket, and
 * moves it between the live game and a stored copy. On a connected client in the Ready state,
 * OnTick snapshots the main hero and party and uploads the packet. It uses a signature of the
 * serialized bytes to detect changes and limits uploads with a periodic timer, a change timer and
 * a poll interval. Stored packets come in through SetPlayerState. ApplyPlayerStateToMainHero first
 * checks the suppression and captivity rules and releases any captivity inherited from the host
 * save, then writes each part back onto the main hero and party in a fixed order. On the host, the
 * same stored packet rebuilds the remote player's regular troops and companions inside a ghost
 * party, using mirror heroes kept in a static table until
 * ClearRemoteBattleCompanionsFromGhostParties releases them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TaleWorlds.ObjectSystem;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Buildings;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.CampaignSystem.Barterables;
using TaleWorlds.Engine;
using BannerlordTogether.Packets;
using BannerlordTogether.Network;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Marriage;
using Diagnostics;
using Authority;
using TestCommands;
using TaleWorlds.InputSystem;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.ScreenSystem;


namespace BannerlordTogether;

/// <summary>
/// Most state lives in instance fields, but the mirror table and the reflection handles are static,
/// so every instance in the process shares them and they survive any single campaign behavior
/// object.
/// </summary>
public class CoopClientPlayerStateBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// With the constants below, an upload is forced every 5 seconds even when nothing changed, and
    /// uploads caused by a change are at most one per second.
    /// </summary>
    private static readonly TimeSpan PeriodicUploadInterval = TimeSpan.FromSeconds(PeriodicUploadIntervalSeconds);
    private static readonly TimeSpan ChangeUploadInterval = TimeSpan.FromSeconds(ChangeUploadIntervalSeconds);
    /// <summary>
    /// Once the first upload after entering Ready has gone out, OnTick builds a snapshot at most
    /// every 250 ms. At 60 ticks per second that is about 4 snapshot builds per second instead of
    /// 60.
    /// </summary>
    private static readonly TimeSpan PassiveSnapshotPollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Maps an original companion hero id, or a synthetic "client-companion-state:" key, to the
    /// host-side mirror hero created for a remote battle. It is static and is not written by
    /// SyncData, so it lasts as long as the process. ClearRemoteBattleCompanionsFromGhostParties is
    /// where it is emptied. Ordinal comparison means ids that differ only in case are separate
    /// keys.
    /// </summary>
    private static readonly Dictionary<string, Hero> _remoteBattleCompanionMirrorsByOriginalHeroId =
        new Dictionary<string, Hero>(StringComparer.Ordinal);
    /// <summary>
    /// Save-data keys read and written by SyncData. Renaming one means a value stored under the old
    /// key is no longer read back.
    /// </summary>
    private const string SaveKey = "bt_client_player_state";
    private const string RestoreSuppressedKey = "bt_client_player_state_restore_suppressed";
    private const string UnsafeStateMarkerKey = "bt_client_player_state_unsafe_marker";
    /// <summary>
    /// The TimeSpan intervals above are built from these float constants. The tick logic uses the
    /// TimeSpans.
    /// </summary>
    private const float PeriodicUploadIntervalSeconds = 5f;
    private const float ChangeUploadIntervalSeconds = 1f;
    /// <summary>
    /// Reflection handles resolved on first use and cached. Each stays null when its member cannot
    /// be found, and the writers that use them then skip the write instead of failing.
    /// </summary>
    private static MethodInfo _setSkillXpMethod;
    private static FieldInfo _heroDeveloperTotalXpField;
    private static FieldInfo _clanTierField;
    private static FieldInfo _clanCurrentStrengthField;

    /// <summary>
    /// Serialized form of the last stored packet, persisted under SaveKey. It is only read when no
    /// CoopClientCharacterRosterBehavior is present in the campaign.
    /// </summary>
    private string _playerStateBase64 = "";
    /// <summary>
    /// Second persisted slot. PlayerStateRestorer.StoreSerializedState fills it together with the
    /// main slot, and only the preflight path reads it.
    /// </summary>
    private string _unsafePlayerStateBase64 = "";
    /// <summary>
    /// Persisted suppression flag. ApplyPlayerStateToMainHero refuses to restore while it is set,
    /// but only when no roster behavior exists, because otherwise the roster behavior's own flag is
    /// consulted.
    /// </summary>
    private bool _restoreSuppressedForCurrentCapture;
    /// <summary>
    /// DateTime.MinValue means "never". OnTick treats a never-set periodic or change timer as
    /// already due.
    /// </summary>
    private DateTime _lastUploadUtc = DateTime.MinValue;
    private DateTime _lastChangeUploadUtc = DateTime.MinValue;
    private DateTime _lastPassiveSnapshotPollUtc = DateTime.MinValue;
    /// <summary>
    /// Signature of the last packet actually sent. OnTick compares each new snapshot against it to
    /// decide whether the state changed.
    /// </summary>
    private string _lastSentSignature = "";
    /// <summary>
    /// Last spouse situation handled by TryRestoreHostRemoteSpouseState, so an identical call is
    /// not repeated.
    /// </summary>
    private string _lastHostSpouseRestoreSignature = "";
    /// <summary>
    /// False until the first upload after entering Ready. While false, OnTick skips the poll
    /// throttle and sends the first snapshot it manages to build.
    /// </summary>
    private bool _initialReadyUploadSent;
    /// <summary>
    /// In-memory metadata of the last SetPlayerState call. None of it is saved, and the sequence
    /// and shortened signature appear in the host merge logs.
    /// </summary>
    private DateTime _storedPlayerStateReceivedUtc = DateTime.MinValue;
    private long _storedPlayerStateSequence;
    private string _storedPlayerStateSignature = "";

    public override void RegisterEvents()
    {
        // The listener is registered as non-serialized, so it is not part of the save data.
        CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
    }

    public override void SyncData(IDataStore dataStore)
    {
        // Only these three fields go into the save. Sequence, timestamps, signatures and upload
        // timers exist only in memory.
        dataStore.SyncData(SaveKey, ref _playerStateBase64);
        dataStore.SyncData(RestoreSuppressedKey, ref _restoreSuppressedForCurrentCapture);
        dataStore.SyncData(UnsafeStateMarkerKey, ref _unsafePlayerStateBase64);
    }

    /// <summary>
    /// Expose the raw persisted values as stored, without decoding them.
    /// </summary>
    internal string LegacyPlayerStateBase64 => _playerStateBase64;

    internal string LegacyUnsafePlayerStateBase64 => _unsafePlayerStateBase64;

    internal bool LegacyRestoreSuppressedForCurrentCapture => _restoreSuppressedForCurrentCapture;

    /// <summary>
    /// These read 0, DateTime.MinValue and "" until SetPlayerState has run at least once on this
    /// instance.
    /// </summary>
    internal long StoredPlayerStateSequence => _storedPlayerStateSequence;
    internal DateTime StoredPlayerStateReceivedUtc => _storedPlayerStateReceivedUtc;
    internal string StoredPlayerStateSignature => _storedPlayerStateSignature;

    /// <summary>
    /// When the roster behavior exists, its answer is final, even a false one; the local slot is
    /// used only when there is no roster behavior. A blank slot returns false, and otherwise
    /// PlayerStateRestorer decides whether the serialized data is usable.
    /// </summary>
    public bool TryGetPlayerState(out ClientPlayerStateDataPacket data)
    {
        data = default;
        var roster = Campaign.Current?.GetCampaignBehavior<CoopClientCharacterRosterBehavior>();
        if (roster != null)
            return roster.TryGetActivePlayerState(out data);
        if (string.IsNullOrWhiteSpace(_playerStateBase64))
            return false;

        return PlayerStateRestorer.TryRestoreUsable(_playerStateBase64, out data);
    }

    /// <summary>
    /// Preflight variant with the same roster-first rule. Its fallback hands both persisted slots
    /// to PlayerStateRestorer. The host merge methods and the restore suppression check call this
    /// variant and then inspect the packet's captivity flag themselves.
    /// </summary>
    internal bool TryGetStoredPlayerStateForPreflight(out ClientPlayerStateDataPacket data)
    {
        data = default;
        var roster = Campaign.Current?.GetCampaignBehavior<CoopClientCharacterRosterBehavior>();
        if (roster != null)
            return roster.TryGetActivePlayerStateForPreflight(out data);

        return PlayerStateRestorer.TryRestorePreflight(
            _playerStateBase64,
            _unsafePlayerStateBase64,
            out data);
    }

    public bool HasUsableStoredPlayerState()
    {
        return TryGetPlayerState(out _);
    }

    /// <summary>
    /// Host-only. Replaces every non-hero troop in the ghost party's member roster with the regular
    /// troops listed in the stored client packet, and leaves hero entries as they are. Returns the
    /// number of regular soldiers added, or 0 when it is not the host, the ghost party has no
    /// roster, there is no stored state, or the state is flagged unsupported.
    /// </summary>
    internal int ApplyRemoteMainPartyRegularTroopsToGhostParty(MobileParty ghostParty, string source)
    {
        if (!CoopSession.IsHost || ghostParty?.MemberRoster == null)
            return 0;

        if (!TryGetStoredPlayerStateForPreflight(out var data))
        {
            DiagnosticLog2.Report("[HOST MERGE] RemoteRegularBattleRoster source=" + source + " skipped reason=no-client-player-state");
            return 0;
        }

        if (data.UnsupportedDueToCaptivity)
        {
            DiagnosticLog2.Report("[HOST MERGE] RemoteRegularBattleRoster source=" + source + " skipped reason=unsupported-client-state");
            return 0;
        }

        // Null arrays become empty. Only the first min(ids, counts) entries are read. The wounded
        // array may be shorter, and entries past its end get 0 wounded.
        var troopIds = data.PartyMemberTroopIds ?? Array.Empty<string>();
        var troopCounts = data.PartyMemberCounts ?? Array.Empty<int>();
        var troopWounded = data.PartyMemberWounded ?? Array.Empty<int>();
        var count = Math.Min(troopIds.Length, troopCounts.Length);
        var removedRegularTypes = 0;
        var removedRegularCount = 0;

        // ToList takes a snapshot before AddToCounts changes the roster. Each non-hero element is
        // brought to zero troops and zero wounded, and RemoveZeroCounts deletes the emptied
        // entries after the add loop.
        foreach (var element in ghostParty.MemberRoster.GetTroopRoster().ToList())
        {
            if (element.Character == null || element.Character.IsHero)
                continue;

            removedRegularTypes++;
            removedRegularCount += element.Number;
            ghostParty.MemberRoster.AddToCounts(
                element.Character,
                -element.Number,
                false,
                -element.WoundedNumber);
        }

        var addedRegularTypes = 0;
        var addedRegularCount = 0;
        var skippedWrongTypes = 0;
        for (var i = 0; i < count; i++)
        {
            // Blank ids and non-positive counts are passed over without being counted. Only ids
            // that resolve to nothing, or to a hero, increase skippedWrongTypes.
            if (string.IsNullOrWhiteSpace(troopIds[i]) || troopCounts[i] <= 0)
                continue;

            var character = MBObjectManager.Instance.GetObject<CharacterObject>(troopIds[i]);
            if (character == null || character.IsHero)
            {
                skippedWrongTypes++;
                continue;
            }

            var count2 = Math.Max(0, troopCounts[i]);
            // Wounded is clamped into 0..count. An entry with count 10 and wounded 15 adds 10
            // troops, all of them wounded. Wounded -3 becomes 0, and an index beyond the wounded
            // array gives 0.
            var wounded = i < troopWounded.Length ? Math.Min(Math.Max(0, troopWounded[i]), count2) : 0;
            ghostParty.MemberRoster.AddToCounts(character, count2, false, wounded);
            addedRegularTypes++;
            addedRegularCount += count2;
        }

        // Deletes the entries zeroed by the removal loop, then marks the party visual dirty so the
        // changed roster is redrawn.
        ghostParty.MemberRoster.RemoveZeroCounts();
        ghostParty.Party?.SetVisualAsDirty();
        DiagnosticLog2.Report(
            "[HOST MERGE] RemoteRegularBattleRoster source=" + source + " " +
            $"seq={_storedPlayerStateSequence} sig={ShortSignature(_storedPlayerStateSignature)} " +
            $"appliedTypes={addedRegularTypes} appliedTotal={addedRegularCount} skippedTypes={skippedWrongTypes} " +
            $"removedTypes={removedRegularTypes} removedTotal={removedRegularCount} totalMembers={ghostParty.MemberRoster.TotalManCount}");
        return addedRegularCount;
    }

    /// <summary>
    /// Host-only. Gives the ghost party exactly one entry for each companion the client reported as
    /// in its main party. Each companion is resolved first through CompanionHeroGuard, and only
    /// when that gives no usable character, through a mirror in the static table. Mirrors for
    /// companions that are no longer reported are then removed. Returns the number of hero entries
    /// newly added.
    /// </summary>
    internal int ApplyRemoteMainPartyCompanionsToGhostParty(MobileParty ghostParty, string source)
    {
        if (!CoopSession.IsHost || ghostParty == null)
            return 0;

        if (!TryGetStoredPlayerStateForPreflight(out var data) ||
            data.CompanionHeroIds == null || data.CompanionNames == null || data.CompanionInMainParty == null)
        {
            DiagnosticLog2.Report("[HOST MERGE] RemoteCompanionBattleRoster source=" + source + " skipped reason=no-client-player-state");
            return 0;
        }

        // RemoteClanSync's remote clan is preferred, then the ghost leader's clan. Either way the
        // clan must carry a remote key, or nothing is merged.
        var remoteClan = RemoteClanSync.FindRemoteClan() ?? ghostParty.LeaderHero?.Clan;
        if (remoteClan == null || !RemoteClanSync.IsRemoteKey(remoteClan.StringId))
        {
            DiagnosticLog2.Report("[HOST MERGE] RemoteCompanionBattleRoster source=" + source + " skipped reason=no-remote-clan clan=" + (remoteClan?.StringId ?? "none"));
            return 0;
        }

        // The loop bound is the shortest of all eleven companion arrays, with a null optional
        // array counting as 0. If CompanionAges is null, for example, no companion is merged at
        // all, and every index below count is valid in every array.
        var count = Enumerable.Min(new[]
        {
            data.CompanionHeroIds.Length,
            data.CompanionNames.Length,
            data.CompanionFirstNames?.Length ?? 0,
            data.CompanionTemplateIds?.Length ?? 0,
            data.CompanionIsFemale?.Length ?? 0,
            data.CompanionCultureIds?.Length ?? 0,
            data.CompanionAges?.Length ?? 0,
            data.CompanionBodyPropertiesXml?.Length ?? 0,
            data.CompanionBattleEquipmentCodes?.Length ?? 0,
            data.CompanionCivilianEquipmentCodes?.Length ?? 0,
            data.CompanionInMainParty.Length
        });

        var addedCompanions = 0;
        var missingCompanions = 0;
        var capturedCompanions = 0;
        var desiredOriginalIds = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
        {
            // Companions outside the client's main party are ignored and not added to
            // desiredOriginalIds, so any mirror of theirs already in the ghost is taken out by the
            // stale cleanup below.
            if (!data.CompanionInMainParty[i])
                continue;

            var originalHeroId = data.CompanionHeroIds[i] ?? "";
            // Fallback key from the index and name, in the same format ApplyClientCompanionState
            // uses. The third companion named Mira would become "client-companion-state:2:Mira".
            // The index follows the ordinal StringId order produced by BuildCompanionArrays.
            if (string.IsNullOrWhiteSpace(originalHeroId))
                originalHeroId = "client-companion-state:" + i.ToString(CultureInfo.InvariantCulture) + ":" + data.CompanionNames[i];

            // The key is recorded before resolution. A companion that then fails to resolve still
            // counts as captured, and any mirror it already has survives the stale cleanup.
            desiredOriginalIds.Add(originalHeroId);
            capturedCompanions++;
            var hero = CompanionHeroGuard.TryResolveGameplayOwnedHero(
                originalHeroId,
                data.CompanionNames[i] ?? "",
                out var resolutionPath,
                data.CompanionTemplateIds[i] ?? "",
                data.CompanionIsFemale[i],
                data.CompanionCultureIds[i] ?? "");
            // A hero supplied by CompanionHeroGuard has its gameplay death mark cleared, receives
            // the client's appearance and equipment, and is flagged as having a pending identity.
            if (hero != null)
            {
                CompanionHeroGuard.ClearGameplayDeathByRemoteOwnership(originalHeroId);
                CompanionHeroGuard.ApplyCompanionSnapshot(
                    hero,
                    data.CompanionNames[i] ?? "",
                    data.CompanionFirstNames[i] ?? "",
                    data.CompanionIsFemale[i],
                    data.CompanionCultureIds[i] ?? "",
                    data.CompanionAges[i],
                    data.CompanionBodyPropertiesXml[i] ?? "",
                    data.CompanionBattleEquipmentCodes[i] ?? "",
                    data.CompanionCivilianEquipmentCodes[i] ?? "");
                CompanionHeroGuard.MarkIdentityPending(hero, "remote-battle-companion");
            }

            // The mirror path runs only when the guard gave nothing or a hero without a character.
            // It overwrites resolutionPath, so the skip log shows the mirror outcome.
            if (hero?.CharacterObject == null)
            {
                hero = ResolveOrCreateRemoteBattleCompanion(
                    originalHeroId,
                    data.CompanionNames[i] ?? "",
                    data.CompanionFirstNames[i] ?? "",
                    data.CompanionTemplateIds[i] ?? "",
                    data.CompanionIsFemale[i],
                    data.CompanionCultureIds[i] ?? "",
                    data.CompanionAges[i],
                    data.CompanionBodyPropertiesXml[i] ?? "",
                    data.CompanionBattleEquipmentCodes[i] ?? "",
                    data.CompanionCivilianEquipmentCodes[i] ?? "",
                    remoteClan,
                    out resolutionPath);
            }

            if (hero?.CharacterObject == null)
            {
                missingCompanions++;
                DiagnosticLog2.Report("[HOST MERGE] RemoteCompanionBattleRosterSkipped source=" + source + " original=" + originalHeroId + " path=" + resolutionPath);
                continue;
            }

            // Adds a single copy only when the character is absent, so repeated merges do not
            // stack duplicates.
            if (ghostParty.MemberRoster.GetTroopCount(hero.CharacterObject) <= 0)
            {
                ghostParty.MemberRoster.AddToCounts(hero.CharacterObject, 1);
                addedCompanions++;
            }
        }

        // Stale mirrors are zeroed first, and RemoveZeroCounts then deletes those entries.
        var removedStaleCompanions = RemoveStaleRemoteBattleCompanionsFromGhost(ghostParty, desiredOriginalIds);
        ghostParty.MemberRoster.RemoveZeroCounts();
        DiagnosticLog2.Report("[HOST MERGE] RemoteCompanionBattleRoster source=" + source + " " +
                    $"captured={capturedCompanions} added={addedCompanions} removed={removedStaleCompanions} skipped={missingCompanions} " +
                    $"totalMembers={ghostParty.MemberRoster.TotalManCount}");
        return addedCompanions;
    }

    /// <summary>
    /// Host-only teardown. Removes every recorded mirror from every party listed in
    /// CoopSession.GhostPartyIds, detaches it from its companion clan and clan, sets it to
    /// NotSpawned, and then empties the table. Returns the total roster count removed. The logged
    /// mirrorsCleared counts table keys, which can exceed the number of distinct heroes.
    /// </summary>
    internal int ClearRemoteBattleCompanionsFromGhostParties(string reason)
    {
        if (!CoopSession.IsHost || _remoteBattleCompanionMirrorsByOriginalHeroId.Count == 0)
            return 0;

        var removed = 0;
        var removedMirrors = 0;
        // Distinct plus ToArray takes a snapshot, so a hero stored under two keys is processed
        // once and the table is not enumerated while it is cleared.
        foreach (var hero in _remoteBattleCompanionMirrorsByOriginalHeroId.Values.Distinct().ToArray())
        {
            if (hero?.CharacterObject == null)
                continue;

            foreach (var party in Campaign.Current?.MobileParties ?? Enumerable.Empty<MobileParty>())
            {
                if (party?.MemberRoster == null || !CoopSession.GhostPartyIds.Contains(party.StringId))
                    continue;

                var count = party.MemberRoster.GetTroopCount(hero.CharacterObject);
                if (count <= 0)
                    continue;

                party.MemberRoster.AddToCounts(hero.CharacterObject, -count, false);
                party.MemberRoster.RemoveZeroCounts();
                removed += count;
            }

            // Each detach step has its own empty catch, so a failure in one does not skip the
            // remaining steps or the remaining mirrors.
            try
            {
                if (hero.CompanionOf != null)
                    hero.CompanionOf = null;
            }
            catch
            {
            }

            try
            {
                if (hero.Clan != null)
                    hero.Clan = null;
            }
            catch
            {
            }

            try
            {
                if (hero.HeroState != Hero.CharacterStates.NotSpawned)
                    hero.ChangeState(Hero.CharacterStates.NotSpawned);
            }
            catch
            {
            }
        }

        // The count is read before Clear so the log reports how many keys were dropped.
        removedMirrors = _remoteBattleCompanionMirrorsByOriginalHeroId.Count;
        _remoteBattleCompanionMirrorsByOriginalHeroId.Clear();
        DiagnosticLog2.Report("[HOST MERGE] RemoteCompanionBattleRosterCleanup reason=" + reason + " " +
                    $"removed={removed} mirrorsCleared={removedMirrors}");
        return removed;
    }

    /// <summary>
    /// Stores the packet in the persisted slots and forwards it to the roster behavior when one
    /// exists. Then it increments the sequence and records the receive time and a signature
    /// computed the same way as the upload signature, so identical packets give identical
    /// signatures.
    /// </summary>
    public void SetPlayerState(ClientPlayerStateDataPacket data)
    {
        PlayerStateRestorer.StoreSerializedState(
            data,
            ref _playerStateBase64,
            ref _unsafePlayerStateBase64,
            ref _restoreSuppressedForCurrentCapture);
        Campaign.Current?.GetCampaignBehavior<CoopClientCharacterRosterBehavior>()?.SetActivePlayerState(data);
        _storedPlayerStateSequence++;
        _storedPlayerStateReceivedUtc = DateTime.UtcNow;
        _storedPlayerStateSignature = ComputeStateSignature(data);
    }

    /// <summary>
    /// Sets the local flag and forwards to the roster behavior when one exists.
    /// ApplyPlayerStateToMainHero reads the roster's flag whenever that behavior exists.
    /// </summary>
    public void MarkRestoreSuppressedForCurrentCapture()
    {
        _restoreSuppressedForCurrentCapture = true;
        Campaign.Current?.GetCampaignBehavior<CoopClientCharacterRosterBehavior>()?.MarkActiveRestoreSuppressed();
    }

    /// <summary>
    /// Writes the stored state onto Hero.MainHero and MobileParty.MainParty and returns whether it
    /// did. Suppression comes from the roster behavior when present, otherwise from the local flag.
    /// If neither suppresses, a preflight packet that PlayerStateRestorer reports as
    /// captivity-unsupported counts as suppressed too.
    /// </summary>
    public bool ApplyPlayerStateToMainHero()
    {
        var roster = Campaign.Current?.GetCampaignBehavior<CoopClientCharacterRosterBehavior>();
        var restoreSuppressed = roster != null
            ? roster.IsActiveRestoreSuppressed()
            : _restoreSuppressedForCurrentCapture;
        if (!restoreSuppressed)
        {
            if (roster != null)
            {
                restoreSuppressed = roster.TryGetActivePlayerStateForPreflight(out var unsafeData) &&
                                    PlayerStateRestorer.IsCaptivityUnsupported(unsafeData);
            }
            else
            {
                restoreSuppressed = PlayerStateRestorer.TryRestorePreflight(
                                        _playerStateBase64,
                                        _unsafePlayerStateBase64,
                                        out var unsafeData) &&
                                    PlayerStateRestorer.IsCaptivityUnsupported(unsafeData);
            }
        }
        // A suppressed restore warns and changes nothing in the game.
        if (restoreSuppressed)
        {
            ShowWarning("[BT] Client player-state restore failed: the latest save capture used an unsupported client state.");
            return false;
        }

        if (!TryGetPlayerState(out var data))
            return false;

        // Inherited captivity must be dealt with before any field is written. If that fails, the
        // hero and party are left untouched.
        if (!TryReleaseInheritedCaptivityForRestore(Hero.MainHero, data))
            return false;

        ApplyPlayerState(data, Hero.MainHero, MobileParty.MainParty);
        return true;
    }

    /// <summary>
    /// Starts a new character from defaults. It stores them, applies them to the live hero and
    /// party, records them as last sent, and resets upload state so the first Ready tick uploads
    /// immediately. Returns false only when the main hero or main party is missing.
    /// </summary>
    public bool InitializeFreshCharacterDefaults()
    {
        var hero = Hero.MainHero;
        var party = MobileParty.MainParty;
        if (hero == null || party == null)
            return false;

        var data = BuildFreshCharacterDefaults(hero, party);
        SetPlayerState(data);
        ApplyPlayerState(data, hero, party);
        // With the defaults recorded as last sent, a later snapshot that serializes identically is
        // not treated as a change. ResetUploadState still forces the first upload.
        _lastSentSignature = ComputeStateSignature(data);
        ResetUploadState();
        return true;
    }

    /// <summary>
    /// Host-side pairing of the remote player's hero with the spouse recorded in the stored packet.
    /// Returns false when not the host, without a campaign, when the hero is null or dead, with no
    /// usable state or spouse id, when the spouse is unknown or is the hero itself, when the pair
    /// is already married both ways, or when the same situation was already handled.
    /// </summary>
    public bool TryRestoreHostRemoteSpouseState(Hero remoteHero, string source)
    {
        if (!CoopSession.IsHost || Campaign.Current == null || remoteHero == null || !remoteHero.IsAlive)
            return false;

        if (!TryGetPlayerState(out var data))
            return false;

        var spouseHeroId = data.LiveSpouseHeroId ?? "";
        if (string.IsNullOrWhiteSpace(spouseHeroId))
            return false;

        // Hero.Find first, then a scan of living heroes by exact ordinal StringId.
        var spouse = Hero.Find(spouseHeroId) ??
                     Hero.AllAliveHeroes.FirstOrDefault(e =>
                         string.Equals(e.StringId, spouseHeroId, StringComparison.Ordinal));
        if (spouse == null || spouse == remoteHero)
            return false;

        if (ReferenceEquals(remoteHero.Spouse, spouse) && ReferenceEquals(spouse.Spouse, remoteHero))
            return false;

        var oldRemoteSpouse = remoteHero.Spouse?.StringId ?? "";
        var oldSpouseSpouse = spouse.Spouse?.StringId ?? "";
        var oldSpouseClan = spouse.Clan?.StringId ?? "";
        // The key joins both hero ids, their current spouses and the spouse's clan, so a retry
        // happens only after one of them changes. It is stored before any link is changed.
        var signature = remoteHero.StringId + "|" + spouse.StringId + "|" + oldRemoteSpouse + "|" + oldSpouseSpouse + "|" + oldSpouseClan;
        if (string.Equals(signature, _lastHostSpouseRestoreSignature, StringComparison.Ordinal))
            return false;

        _lastHostSpouseRestoreSignature = signature;
        // A previous partner is unlinked only when it still points back. If the remote hero was
        // married to A and A.Spouse is the remote hero, A.Spouse becomes null before the new pair
        // is linked, while a one-sided link is left as found.
        if (remoteHero.Spouse != null && !ReferenceEquals(remoteHero.Spouse, spouse) && ReferenceEquals(remoteHero.Spouse.Spouse, remoteHero))
            remoteHero.Spouse.Spouse = null;
        if (spouse.Spouse != null && !ReferenceEquals(spouse.Spouse, remoteHero) && ReferenceEquals(spouse.Spouse.Spouse, spouse))
            spouse.Spouse.Spouse = null;

        remoteHero.Spouse = spouse;
        spouse.Spouse = remoteHero;
        // Home settlement updates run in separate empty catches, so a failure in one does not undo
        // or block the new pairing.
        try { remoteHero.UpdateHomeSettlement(); } catch { }
        try { spouse.UpdateHomeSettlement(); } catch { }

        DiagnosticLog2.Print("[MARRIAGE] HostClientPlayerStateSpouseRestore source=" + source +
                    " remoteHero=" + remoteHero.StringId +
                    " spouse=" + spouse.StringId +
                    " oldRemoteSpouse=" + oldRemoteSpouse +
                    " oldSpouseSpouse=" + oldSpouseSpouse +
                    " oldSpouseClan=" + oldSpouseClan +
                    " newSpouseClan=" + spouse.Clan?.StringId + " " +
                    $"hasParty={spouse.PartyBelongedTo != null} isFugitive={spouse.IsFugitive}");
        return true;
    }

    /// <summary>
    /// Client-only upload outside the tick schedule. On success it sends the live snapshot, records
    /// it as last sent and restarts every timer. With failure reason "captive" it sends an
    /// unsupported packet instead, warning only when isCaptureRequest is set. Returns false when
    /// not a client, with no client connection object, without a campaign, or on any other failure.
    /// </summary>
    public bool TrySendCurrentPlayerState(bool isCaptureRequest)
    {
        if (!CoopSession.IsClient || CoopSession.Client == null || Campaign.Current == null)
            return false;

        if (TryBuildCurrentPlayerState(out var data, out var failureReason))
        {
            SendPlayerState(data);
            _lastSentSignature = ComputeStateSignature(data);
            _initialReadyUploadSent = true;
            ResetUploadTimersAfterSend(DateTime.UtcNow, changed: true);
            return true;
        }

        if (string.Equals(failureReason, "captive", StringComparison.Ordinal))
        {
            var unsupported = CreateUnsupportedPacket();
            SendPlayerState(unsupported);
            _lastSentSignature = ComputeStateSignature(unsupported);
            _initialReadyUploadSent = true;
            ResetUploadTimersAfterSend(DateTime.UtcNow, changed: true);

            if (isCaptureRequest)
                ShowWarning("[BT] Client player-state capture failed: the client reported an unsupported state.");

            return true;
        }

        return false;
    }

    /// <summary>
    /// Client upload loop. Outside a connected client in the Ready state it resets all upload
    /// state, so the first tick back in Ready uploads at once. Otherwise it polls at most every 250
    /// ms, builds a snapshot, and uploads when it has not sent since Ready, when 5 seconds passed
    /// since the last upload, when the state changed and 1 second passed since the last change
    /// upload, or when a changed packet is flagged unsupported.
    /// </summary>
    private void OnTick(float dt)
    {
        using (PerfProbe.BeginScope("CoopClientPlayerStateBehavior.OnTick"))
        {
            if (!CoopSession.IsClient || CoopSession.Client == null || !CoopSession.Client.IsConnected ||
                Campaign.Current == null)
            {
                ResetUploadState();
                return;
            }

            if (CoopSession.State != CoopSessionState.Ready)
            {
                ResetUploadState();
                return;
            }

            var now = DateTime.UtcNow;
            // The throttle applies only after the initial upload. Before that, every tick tries to
            // build and send.
            if (_initialReadyUploadSent &&
                _lastPassiveSnapshotPollUtc != DateTime.MinValue &&
                now - _lastPassiveSnapshotPollUtc < PassiveSnapshotPollInterval)
                return;

            // The poll time is stamped before the build. After a failed build, the next attempt
            // therefore waits a full poll interval once the initial upload has been sent.
            _lastPassiveSnapshotPollUtc = now;

            if (!TryBuildCurrentPlayerState(out var data, out var failureReason))
            {
                // Any build failure other than "captive" ends the tick without sending. A
                // "captive" failure is answered with the unsupported marker packet.
                if (!string.Equals(failureReason, "captive", StringComparison.Ordinal))
                    return;

                data = CreateUnsupportedPacket();
            }

            var signature = ComputeStateSignature(data);
            var changed = signature != _lastSentSignature;
            // Example with both timers at t=0: a change seen at t=0.5 is held, because the
            // periodic upload is not due and the change interval has not elapsed. At the poll near
            // t=1.0 it is sent and both timers move to that time. Without changes, the next send
            // happens near t=5.0.
            var shouldUploadPeriodic = _lastUploadUtc == DateTime.MinValue ||
                                       now - _lastUploadUtc >= PeriodicUploadInterval;
            var shouldUploadChange = changed &&
                                     (_lastChangeUploadUtc == DateTime.MinValue ||
                                      now - _lastChangeUploadUtc >= ChangeUploadInterval);

            // && binds tighter than ||, so the last condition is (changed && unsupported). It lets
            // a change into the unsupported state skip the one-second change limit.
            if (!_initialReadyUploadSent || shouldUploadPeriodic || shouldUploadChange || changed && data.UnsupportedDueToCaptivity)
            {
                SendPlayerState(data);
                _lastSentSignature = signature;
                _initialReadyUploadSent = true;
                ResetUploadTimersAfterSend(now, changed);
            }
        }
    }

    /// <summary>
    /// Returns every timer to "never" and clears the initial-upload flag.
    /// </summary>
    private void ResetUploadState()
    {
        _lastUploadUtc = DateTime.MinValue;
        _lastChangeUploadUtc = DateTime.MinValue;
        _lastPassiveSnapshotPollUtc = DateTime.MinValue;
        _initialReadyUploadSent = false;
    }

    /// <summary>
    /// The periodic and poll timers always move. The change timer moves only when the packet
    /// differed, so an unchanged periodic upload does not delay the next change upload.
    /// </summary>
    private void ResetUploadTimersAfterSend(DateTime nowUtc, bool changed)
    {
        _lastUploadUtc = nowUtc;
        if (changed)
            _lastChangeUploadUtc = nowUtc;
        _lastPassiveSnapshotPollUtc = nowUtc;
    }

    /// <summary>
    /// Builds a packet from the live main hero and party without changing game state. The only
    /// failure reason this method produces is "missing-main-hero".
    /// </summary>
    private static bool TryBuildCurrentPlayerState(out ClientPlayerStateDataPacket data, out string failureReason)
    {
        data = default;
        failureReason = "";
        var hero = Hero.MainHero;
        var party = MobileParty.MainParty;
        if (hero == null || party == null)
        {
            failureReason = "missing-main-hero";
            return false;
        }

        // The member roster uses the overload with per-troop XP. The prisoner roster uses the
        // three-array overload and carries no XP.
        BuildTroopRosterArrays(
            party.MemberRoster,
            out var troopIds,
            out var troopCounts,
            out var troopWounded,
            out var troopXpIds,
            out var troopXp);
        BuildTroopRosterArrays(
            party.PrisonRoster,
            out var prisonerTroopIds,
            out var prisonerTroopCounts,
            out var prisonerTroopWounded);
        BuildItemRosterArrays(party.ItemRoster, out var itemIds, out var itemCounts, out var itemModifierIds);
        BuildOwnedWorkshopArrays(
            hero,
            out var ownedWorkshopSettlementIds,
            out var ownedWorkshopIndexes,
            out var ownedWorkshopTypeIds,
            out var ownedWorkshopCapitals);
        BuildCompanionArrays(
            party,
            out var companionHeroIds,
            out var companionNames,
            out var companionFirstNames,
            out var companionTemplateIds,
            out var companionIsFemale,
            out var companionCultureIds,
            out var companionAges,
            out var companionBodyPropertiesXml,
            out var companionBattleEquipmentCodes,
            out var companionCivilianEquipmentCodes,
            out var companionInMainParty);
        BuildLiveHeroState(
            hero,
            out var skillIds,
            out var skillValues,
            out var skillXpProgress,
            out var skillFocuses,
            out var attrIds,
            out var attrValues,
            out var perkIds);

        // PrisonerPartyId may hold either a mobile party id or a settlement id, and
        // ResolveCaptorParty tries both. SiegeOrRaidSettlementId prefers the current settlement
        // even when no siege or raid is active.
        data = new ClientPlayerStateDataPacket
        {
            UnsupportedDueToCaptivity = false,
            HeroGold = hero.Gold,
            HeroCurrentHitPoints = hero.HitPoints,
            PartyCurrentSettlementId = party.CurrentSettlement?.StringId ?? "",
            PartyPositionX = party.Position.X,
            PartyPositionY = party.Position.Y,
            PartyMemberTroopIds = troopIds,
            PartyMemberCounts = troopCounts,
            PartyMemberWounded = troopWounded,
            PartyMemberXpTroopIds = troopXpIds,
            PartyMemberXp = troopXp,
            PartyPrisonerTroopIds = prisonerTroopIds,
            PartyPrisonerCounts = prisonerTroopCounts,
            PartyPrisonerWounded = prisonerTroopWounded,
            PartyItemIds = itemIds,
            PartyItemCounts = itemCounts,
            PartyItemModifierIds = itemModifierIds,
            OwnedWorkshopSettlementIds = ownedWorkshopSettlementIds,
            OwnedWorkshopIndexes = ownedWorkshopIndexes,
            OwnedWorkshopTypeIds = ownedWorkshopTypeIds,
            OwnedWorkshopCapitals = ownedWorkshopCapitals,
            LiveSkillIds = skillIds,
            LiveSkillValues = skillValues,
            LiveSkillXpProgress = skillXpProgress,
            LiveSkillFocuses = skillFocuses,
            LiveAttributeIds = attrIds,
            LiveAttributeValues = attrValues,
            LiveUnspentAttributePoints = hero.HeroDeveloper?.UnspentAttributePoints ?? 0,
            LiveUnspentFocusPoints = hero.HeroDeveloper?.UnspentFocusPoints ?? 0,
            LivePerkIds = perkIds,
            LiveHeroLevel = Math.Max(0, hero.Level),
            LiveHeroTotalXp = Math.Max(0, hero.HeroDeveloper?.TotalXp ?? 0),
            LiveBattleEquipmentCode = hero.BattleEquipment?.CalculateEquipmentCode() ?? "",
            LiveCivilianEquipmentCode = hero.CivilianEquipment?.CalculateEquipmentCode() ?? "",
            LiveBannerCode = hero.ClanBanner?.BannerCode ?? "",
            LiveSpouseHeroId = hero.Spouse?.StringId ?? "",
            ActiveEncounter = PlayerEncounter.Current != null,
            ActiveEncounterId = PlayerEncounter.EncounterSettlement?.StringId ?? "",
            ActiveMapEvent = MapEvent.PlayerMapEvent != null || party.MapEvent != null,
            ActiveMapEventId = MapEvent.PlayerMapEvent?.EventType.ToString() ?? party.MapEvent?.EventType.ToString() ?? "",
            InArmy = party.Army != null,
            ArmyLeaderPartyId = party.Army?.LeaderParty?.StringId ?? "",
            IsPrisoner = hero.IsPrisoner || hero.PartyBelongedToAsPrisoner != null,
            PrisonerPartyId = ResolvePrisonerPartyId(hero),
            IsFugitive = hero.IsFugitive,
            InSiegeOrRaid = party.BesiegerCamp != null || party.CurrentSettlement?.SiegeEvent != null ||
                            party.CurrentSettlement?.IsUnderRaid == true,
            SiegeOrRaidSettlementId = party.CurrentSettlement?.StringId ?? party.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? "",
            CompanionHeroIds = companionHeroIds,
            CompanionNames = companionNames,
            CompanionFirstNames = companionFirstNames,
            CompanionTemplateIds = companionTemplateIds,
            CompanionIsFemale = companionIsFemale,
            CompanionCultureIds = companionCultureIds,
            CompanionAges = companionAges,
            CompanionBodyPropertiesXml = companionBodyPropertiesXml,
            CompanionBattleEquipmentCodes = companionBattleEquipmentCodes,
            CompanionCivilianEquipmentCodes = companionCivilianEquipmentCodes,
            CompanionInMainParty = companionInMainParty
        };
        // Clan fields are filled last. Without a player clan, PlayerClanStateCaptured stays false,
        // and ApplyPlayerClanState treats that as a capture without clan data.
        PopulatePlayerClanState(ref data);

        return true;
    }

    /// <summary>
    /// Defaults for a fresh character: 1000 gold, full hit points, the current position and
    /// settlement, no troops, prisoners, workshops or companions, two Grain when that item exists,
    /// and the hero's current skills, attributes, perks, equipment, banner and spouse. Encounter,
    /// army, captivity and clan fields keep their default values, so PlayerClanStateCaptured is
    /// false.
    /// </summary>
    private static ClientPlayerStateDataPacket BuildFreshCharacterDefaults(Hero hero, MobileParty party)
    {
        var grainId = DefaultItems.Grain?.StringId;
        // Without a Grain id all three item arrays are empty, so the parallel arrays keep equal
        // lengths.
        var hasGrainId = !string.IsNullOrWhiteSpace(grainId);
        BuildLiveHeroState(
            hero,
            out var skillIds,
            out var skillValues,
            out var skillXpProgress,
            out var skillFocuses,
            out var attrIds,
            out var attrValues,
            out var perkIds);

        var totalXp = Math.Max(0, hero.HeroDeveloper?.TotalXp ?? 0);
        // The level is derived from total XP through the development model rather than read from
        // hero.Level.
        var level = CalculateHeroLevelFromTotalXp(totalXp);

        return new ClientPlayerStateDataPacket
        {
            UnsupportedDueToCaptivity = false,
            HeroGold = 1000,
            HeroCurrentHitPoints = hero.MaxHitPoints,
            PartyCurrentSettlementId = party.CurrentSettlement?.StringId ?? "",
            PartyPositionX = party.Position.X,
            PartyPositionY = party.Position.Y,
            PartyMemberTroopIds = Array.Empty<string>(),
            PartyMemberCounts = Array.Empty<int>(),
            PartyMemberWounded = Array.Empty<int>(),
            PartyMemberXpTroopIds = Array.Empty<string>(),
            PartyMemberXp = Array.Empty<int>(),
            PartyPrisonerTroopIds = Array.Empty<string>(),
            PartyPrisonerCounts = Array.Empty<int>(),
            PartyPrisonerWounded = Array.Empty<int>(),
            PartyItemIds = hasGrainId ? new[] { grainId } : Array.Empty<string>(),
            PartyItemCounts = hasGrainId ? new[] { 2 } : Array.Empty<int>(),
            PartyItemModifierIds = hasGrainId ? new[] { "" } : Array.Empty<string>(),
            OwnedWorkshopSettlementIds = Array.Empty<string>(),
            OwnedWorkshopIndexes = Array.Empty<int>(),
            OwnedWorkshopTypeIds = Array.Empty<string>(),
            OwnedWorkshopCapitals = Array.Empty<int>(),
            CompanionHeroIds = Array.Empty<string>(),
            CompanionNames = Array.Empty<string>(),
            CompanionFirstNames = Array.Empty<string>(),
            CompanionTemplateIds = Array.Empty<string>(),
            CompanionIsFemale = Array.Empty<bool>(),
            CompanionCultureIds = Array.Empty<string>(),
            CompanionAges = Array.Empty<float>(),
            CompanionBodyPropertiesXml = Array.Empty<string>(),
            CompanionBattleEquipmentCodes = Array.Empty<string>(),
            CompanionCivilianEquipmentCodes = Array.Empty<string>(),
            CompanionInMainParty = Array.Empty<bool>(),
            LiveSkillIds = skillIds,
            LiveSkillValues = skillValues,
            LiveSkillXpProgress = skillXpProgress,
            LiveSkillFocuses = skillFocuses,
            LiveAttributeIds = attrIds,
            LiveAttributeValues = attrValues,
            LiveUnspentAttributePoints = hero.HeroDeveloper?.UnspentAttributePoints ?? 0,
            LiveUnspentFocusPoints = hero.HeroDeveloper?.UnspentFocusPoints ?? 0,
            LivePerkIds = perkIds,
            LiveHeroLevel = level,
            LiveHeroTotalXp = totalXp,
            LiveBattleEquipmentCode = hero.BattleEquipment?.CalculateEquipmentCode() ?? "",
            LiveCivilianEquipmentCode = hero.CivilianEquipment?.CalculateEquipmentCode() ?? "",
            LiveBannerCode = hero.ClanBanner?.BannerCode ?? "",
            LiveSpouseHeroId = hero.Spouse?.StringId ?? ""
        };
    }

    /// <summary>
    /// Copies the player clan's kingdom, mercenary and standing values. CampaignTime values are
    /// stored as hours, and the renewal day is 0 when there is no campaign or kingdom manager.
    /// </summary>
    private static void PopulatePlayerClanState(ref ClientPlayerStateDataPacket data)
    {
        var clan = Clan.PlayerClan;
        if (clan == null)
            return;

        data.PlayerClanStateCaptured = true;
        data.PlayerClanKingdomId = clan.Kingdom?.StringId ?? "";
        data.PlayerClanIsUnderMercenaryService = clan.IsUnderMercenaryService;
        data.PlayerClanMercenaryAwardMultiplier = clan.MercenaryAwardMultiplier;
        data.PlayerClanRenown = clan.Renown;
        data.PlayerClanTier = clan.Tier;
        data.PlayerClanInfluence = clan.Influence;
        data.PlayerClanCurrentTotalStrength = clan.CurrentTotalStrength;
        data.PlayerClanShouldStayInKingdomUntilHours = clan.ShouldStayInKingdomUntil.ToHours;
        data.PlayerClanLastFactionChangeTimeHours = clan.LastFactionChangeTime.ToHours;
        data.PlayerClanMercenaryServiceNextRenewalDay = Campaign.Current?.KingdomManager?.PlayerMercenaryServiceNextRenewalDay ?? 0f;
    }

    /// <summary>
    /// Three-array form. The XP arrays of the full overload are discarded.
    /// </summary>
    private static void BuildTroopRosterArrays(
        TroopRoster roster,
        out string[] troopIds,
        out int[] troopCounts,
        out int[] troopWounded)
    {
        BuildTroopRosterArrays(roster, out troopIds, out troopCounts, out troopWounded, out _, out _);
    }

    /// <summary>
    /// Only non-hero entries with a positive count are recorded, and the five outputs stay
    /// parallel. troopXpIds is the same array instance as troopIds, and negative XP is stored as 0.
    /// </summary>
    private static void BuildTroopRosterArrays(
        TroopRoster roster,
        out string[] troopIds,
        out int[] troopCounts,
        out int[] troopWounded,
        out string[] troopXpIds,
        out int[] troopXp)
    {
        var ids = new List<string>();
        var counts = new List<int>();
        var wounded = new List<int>();
        var xp = new List<int>();

        for (var i = 0; i < roster.Count; i++)
        {
            var element = roster.GetElementCopyAtIndex(i);
            if (element.Character == null || element.Number <= 0 || element.Character.IsHero)
                continue;

            ids.Add(element.Character.StringId);
            counts.Add(element.Number);
            wounded.Add(element.WoundedNumber);
            xp.Add(Math.Max(0, roster.GetElementXp(i)));
        }

        troopIds = ids.ToArray();
        troopCounts = counts.ToArray();
        troopWounded = wounded.ToArray();
        troopXpIds = troopIds;
        troopXp = xp.ToArray();
    }

    /// <summary>
    /// Entries with no amount or no item are skipped. An empty modifier id means "no modifier",
    /// which ApplyItemRoster turns back into null.
    /// </summary>
    private static void BuildItemRosterArrays(
        ItemRoster roster,
        out string[] itemIds,
        out int[] itemCounts,
        out string[] itemModifierIds)
    {
        var ids = new List<string>();
        var counts = new List<int>();
        var modifiers = new List<string>();

        foreach (var element in roster)
        {
            if (element.Amount <= 0)
                continue;

            var item = element.EquipmentElement.Item;
            if (item == null)
                continue;

            ids.Add(item.StringId);
            counts.Add(element.Amount);
            modifiers.Add(element.EquipmentElement.ItemModifier?.StringId ?? "");
        }

        itemIds = ids.ToArray();
        itemCounts = counts.ToArray();
        itemModifierIds = modifiers.ToArray();
    }

    /// <summary>
    /// Each workshop is identified by settlement id plus its position in that town's Workshops
    /// array, not by object, so ApplyOwnedWorkshopState depends on the same ordering. Workshops
    /// with no town, no settlement id or no position in the array are dropped.
    /// </summary>
    private static void BuildOwnedWorkshopArrays(
        Hero hero,
        out string[] settlementIds,
        out int[] indexes,
        out string[] typeIds,
        out int[] capitals)
    {
        var ids = new List<string>();
        var indexValues = new List<int>();
        var typeValues = new List<string>();
        var capitalValues = new List<int>();

        foreach (var workshop in (hero.OwnedWorkshops?.ToList() ?? new List<Workshop>()))
        {
            var settlementId = workshop?.Settlement?.StringId;
            var town = workshop?.Settlement?.Town;
            if (workshop == null || town?.Workshops == null || string.IsNullOrWhiteSpace(settlementId))
                continue;

            var index = Array.IndexOf(town.Workshops, workshop);
            if (index < 0)
                continue;

            ids.Add(settlementId);
            indexValues.Add(index);
            typeValues.Add(workshop.WorkshopType?.StringId ?? "");
            capitalValues.Add(workshop.Capital);
        }

        settlementIds = ids.ToArray();
        indexes = indexValues.ToArray();
        typeIds = typeValues.ToArray();
        capitals = capitalValues.ToArray();
    }

    /// <summary>
    /// Captures living player-clan companions other than the main hero that
    /// ShouldCaptureClientCompanion accepts, without duplicates and sorted by ordinal StringId. The
    /// stable order keeps the signature unchanged between ticks when nothing changed. All eleven
    /// arrays describe the same companion at the same index.
    /// </summary>
    private static void BuildCompanionArrays(
        MobileParty party,
        out string[] heroIds,
        out string[] names,
        out string[] firstNames,
        out string[] templateIds,
        out bool[] isFemale,
        out string[] cultureIds,
        out float[] ages,
        out string[] bodyPropertiesXml,
        out string[] battleEquipmentCodes,
        out string[] civilianEquipmentCodes,
        out bool[] inMainParty)
    {
        var companions = (Clan.PlayerClan?.Companions ?? Enumerable.Empty<Hero>())
            .Where(e => e != null && e != Hero.MainHero && e.IsAlive)
            .Distinct()
            .Where(hero => ShouldCaptureClientCompanion(hero, party))
            .OrderBy(e => e.StringId, StringComparer.Ordinal)
            .ToList();
        // A companion for which CompanionMirror holds a key reports that key instead of its own
        // StringId. Otherwise it reports its StringId, or "" when that is null.
        heroIds = companions.Select(e => CompanionMirror.TryFindMirrorKey(e, out var mirrorKey) ? mirrorKey : e.StringId ?? "").ToArray();
        names = companions.Select(e => e.Name?.ToString() ?? "").ToArray();
        firstNames = companions.Select(e => e.FirstName?.ToString() ?? e.Name?.ToString() ?? "").ToArray();
        templateIds = companions.Select(e => e.Template?.StringId ?? "").ToArray();
        isFemale = companions.Select(e => e.IsFemale).ToArray();
        cultureIds = companions.Select(e => e.Culture?.StringId ?? "").ToArray();
        ages = companions.Select(e => e.Age).ToArray();
        // The string form is what BodyProperties.FromString parses back in ApplyCompanionSnapshot.
        bodyPropertiesXml = companions.Select(e => e.BodyProperties.ToString()).ToArray();
        battleEquipmentCodes = companions.Select(e => e.BattleEquipment?.CalculateEquipmentCode() ?? "").ToArray();
        civilianEquipmentCodes = companions.Select(e => e.CivilianEquipment?.CalculateEquipmentCode() ?? "").ToArray();
        // True only when the companion's character has a positive count in the main party roster.
        inMainParty = companions.Select(e => party.MemberRoster.GetTroopCount(e.CharacterObject) > 0).ToArray();
    }

    /// <summary>
    /// Restores gold and hit points, then member troops, member XP, prisoners, items and location,
    /// then development, appearance, clan, workshops, marriage, companions, and captivity last.
    /// Member XP must follow RestoreRosterCounts because it finds each troop's index in the
    /// restored roster and skips troops that are not there. A roster summary is logged before and
    /// after.
    /// </summary>
    private static void ApplyPlayerState(ClientPlayerStateDataPacket data, Hero hero, MobileParty party)
    {
        if (hero == null || party == null)
            return;

        DiagnosticLog2.Print("[CLIENT PLAYERSTATE] RestoreRosterObservation before " +
                    BuildPlayerStateRosterRestoreSummary(data, hero, party));

        // Gold is clamped to at least 0. Hit points are clamped to 0..MaxHitPoints, so a stored
        // 150 with a maximum of 120 becomes 120.
        hero.Gold = Math.Max(0, data.HeroGold);
        hero.HitPoints = MBMath.ClampInt(data.HeroCurrentHitPoints, 0, hero.MaxHitPoints);

        PartyRosters.RestoreRosterCounts(
            party,
            data.PartyMemberTroopIds,
            data.PartyMemberCounts,
            data.PartyMemberWounded,
            hero.StringId,
            false);
        ApplyMemberRosterXp(party, data);
        ApplyPrisonerRoster(party, data);
        ApplyItemRoster(party, data);
        ApplyPartyLocation(party, data);

        // Skills, attributes, perks and level are applied only when the packet carries at least
        // one skill id. A packet without skill data, such as the unsupported marker, leaves the
        // hero's development as it is.
        if (data.LiveSkillIds?.Length > 0)
            ApplyLiveHeroState(data, hero);

        ApplyHeroAppearanceState(data, hero);
        ApplyPlayerClanState(data);
        ApplyOwnedWorkshopState(data, hero);
        ApplyMarriageState(data, hero);
        ApplyClientCompanionState(data, party);
        ApplyCaptivityState(data, hero);

        DiagnosticLog2.Print("[CLIENT PLAYERSTATE] RestoreRosterObservation after " +
                    BuildPlayerStateRosterRestoreSummary(data, hero, party));

        // Marks the party visual dirty so the rebuilt rosters are redrawn.
        party.Party.SetVisualAsDirty();
    }

    /// <summary>
    /// Builds the log line comparing stored packet totals with the live hero and party; it changes
    /// nothing. Stored sums add raw values, except XP, where negatives count as 0.
    /// </summary>
    private static string BuildPlayerStateRosterRestoreSummary(ClientPlayerStateDataPacket data, Hero hero, MobileParty party)
    {
        var storedMemberTypes = data.PartyMemberTroopIds?.Length ?? 0;
        var storedMembers = data.PartyMemberCounts?.Sum() ?? 0;
        var storedMemberWounded = data.PartyMemberWounded?.Sum() ?? 0;
        var storedMemberXpTypes = data.PartyMemberXpTroopIds?.Length ?? 0;
        var storedMemberXp = data.PartyMemberXp?.Sum(e => Math.Max(0, e)) ?? 0;
        var storedPrisonerTypes = data.PartyPrisonerTroopIds?.Length ?? 0;
        var storedPrisoners = data.PartyPrisonerCounts?.Sum() ?? 0;
        var storedPrisonerWounded = data.PartyPrisonerWounded?.Sum() ?? 0;
        var storedPrisoner = data.IsPrisoner || !string.IsNullOrWhiteSpace(data.PrisonerPartyId);

        var livePrisoner = hero.IsPrisoner || hero.PartyBelongedToAsPrisoner != null;
        var liveCaptor = hero.PartyBelongedToAsPrisoner?.MobileParty?.StringId ??
                         hero.PartyBelongedToAsPrisoner?.Settlement?.StringId ?? "";

        return $"storedPrisoner={(storedPrisoner ? 1 : 0)} storedCaptor={data.PrisonerPartyId ?? ""} " +
               $"storedMemberTypes={storedMemberTypes} storedMembers={storedMembers} storedMemberWounded={storedMemberWounded} " +
               $"storedMemberXpTypes={storedMemberXpTypes} storedMemberXp={storedMemberXp} " +
               $"storedPrisonerTypes={storedPrisonerTypes} storedPrisoners={storedPrisoners} storedPrisonerWounded={storedPrisonerWounded} " +
               $"livePrisoner={(livePrisoner ? 1 : 0)} liveCaptor={liveCaptor} " +
               $"party={party.StringId ?? "none"} active={(party.IsActive ? 1 : 0)} " +
               $"members={party.MemberRoster?.TotalManCount ?? 0} regularMembers={CountRosterCharacters(party.MemberRoster, includeHeroes: false, woundedOnly: false)} " +
               $"regularWounded={CountRosterCharacters(party.MemberRoster, includeHeroes: false, woundedOnly: true)} " +
               $"regularXp={SumRosterXp(party.MemberRoster)} " +
               $"heroMembers={CountRosterCharacters(party.MemberRoster, includeHeroes: true, woundedOnly: false)} " +
               $"prisoners={party.PrisonRoster?.TotalManCount ?? 0} nonHeroPrisoners={CountRosterCharacters(party.PrisonRoster, includeHeroes: false, woundedOnly: false)} " +
               $"heroPrisoners={CountRosterCharacters(party.PrisonRoster, includeHeroes: true, woundedOnly: false)}";
    }

    /// <summary>
    /// IsHero != includeHeroes makes the flag select heroes only or non-heroes only, never both.
    /// woundedOnly sums WoundedNumber instead of Number.
    /// </summary>
    private static int CountRosterCharacters(TroopRoster roster, bool includeHeroes, bool woundedOnly)
    {
        if (roster == null)
            return 0;

        var count = 0;
        foreach (var element in roster.GetTroopRoster())
        {
            if (element.Character == null || element.Character.IsHero != includeHeroes)
                continue;

            count += woundedOnly ? element.WoundedNumber : element.Number;
        }

        return count;
    }

    /// <summary>
    /// Sums XP of non-hero entries with a positive count, with negative XP counted as 0.
    /// </summary>
    private static int SumRosterXp(TroopRoster roster)
    {
        if (roster == null)
            return 0;

        var total = 0;
        for (var i = 0; i < roster.Count; i++)
        {
            var element = roster.GetElementCopyAtIndex(i);
            if (element.Character == null || element.Character.IsHero || element.Number <= 0)
                continue;

            total += Math.Max(0, element.Xp);
        }

        return total;
    }

    /// <summary>
    /// For each stored XP entry, finds the troop in the restored roster and sets that element's XP,
    /// with negatives raised to 0. Ids missing from the roster or resolving to heroes count as
    /// missing; blank ids are not counted at all.
    /// </summary>
    private static void ApplyMemberRosterXp(MobileParty party, ClientPlayerStateDataPacket data)
    {
        var count = Math.Min(data.PartyMemberXpTroopIds?.Length ?? 0, data.PartyMemberXp?.Length ?? 0);
        if (count <= 0)
            return;

        var updated = 0;
        var missing = 0;
        for (var i = 0; i < count; i++)
        {
            var id = data.PartyMemberXpTroopIds[i] ?? "";
            if (string.IsNullOrWhiteSpace(id))
                continue;

            var character = MBObjectManager.Instance.GetObject<CharacterObject>(id);
            if (character == null || character.IsHero)
            {
                missing++;
                continue;
            }

            var index = party.MemberRoster.FindIndexOfTroop(character);
            if (index < 0)
            {
                missing++;
                continue;
            }

            party.MemberRoster.SetElementXp(index, Math.Max(0, data.PartyMemberXp[i]));
            updated++;
        }

        DiagnosticLog2.Print($"[CLIENT PLAYERSTATE] RestoreMemberXp applied={updated} missing={missing} entries={count}");
    }

    /// <summary>
    /// Two branches, chosen by PlayerClanStateCaptured. The values before the change are read first
    /// for the log.
    /// </summary>
    private static void ApplyPlayerClanState(ClientPlayerStateDataPacket data)
    {
        var clan = Clan.PlayerClan;
        if (clan == null)
            return;

        var beforeKingdomId = clan.Kingdom?.StringId ?? "";
        var beforeMercenary = clan.IsUnderMercenaryService;
        var beforeRenown = clan.Renown;
        var beforeTier = clan.Tier;
        var beforeInfluence = clan.Influence;

        if (!data.PlayerClanStateCaptured)
        {
            // In ScopeKind.Value2 mode, a packet without clan data leaves the clan untouched. In
            // any other mode, inherited mercenary service and kingdom are cleared and
            // ClanModeSyncBehavior is asked to send its snapshot.
            if (ClanModeSyncBehavior.Instance?.CurrentMode == ScopeKind.Value2)
            {
                DiagnosticLog2.Print("[CLIENT CLAN] PlayerStateClanRestore captured=0 action=skip-shared-mode kingdom=" +
                            (string.IsNullOrEmpty(beforeKingdomId) ? "none" : beforeKingdomId) +
                            " merc=" + (beforeMercenary ? 1 : 0));
                return;
            }

            if (clan.IsUnderMercenaryService)
                clan.EndMercenaryService(true);

            clan.Kingdom = null;
            DiagnosticLog2.Print("[CLIENT CLAN] PlayerStateClanRestore captured=0 action=clear-inherited" +
                        " beforeKingdom=" + (string.IsNullOrEmpty(beforeKingdomId) ? "none" : beforeKingdomId) +
                        " beforeMerc=" + (beforeMercenary ? 1 : 0));
            ClanModeSyncBehavior.Instance?.ForceSendLocalSnapshot("client-player-state-clan-restore-legacy");
            return;
        }

        // A blank or unknown kingdom id resolves to null, which removes the clan from its kingdom
        // below.
        var targetKingdom = string.IsNullOrWhiteSpace(data.PlayerClanKingdomId)
            ? null
            : Kingdom.All.FirstOrDefault(e => string.Equals(e.StringId, data.PlayerClanKingdomId, StringComparison.Ordinal));

        // Current service ends first when the packet has no service or names a different kingdom,
        // so service is never carried into another kingdom.
        if (clan.IsUnderMercenaryService &&
            (!data.PlayerClanIsUnderMercenaryService || clan.Kingdom != targetKingdom))
        {
            clan.EndMercenaryService(true);
        }

        clan.Kingdom = targetKingdom;
        // A stored multiplier of 0 or less keeps the current one.
        clan.MercenaryAwardMultiplier = data.PlayerClanMercenaryAwardMultiplier > 0 ? data.PlayerClanMercenaryAwardMultiplier : clan.MercenaryAwardMultiplier;
        // The stored hours are turned back into CampaignTime through a float.
        clan.ShouldStayInKingdomUntil = CampaignTime.Hours((float)data.PlayerClanShouldStayInKingdomUntilHours);
        clan.LastFactionChangeTime = CampaignTime.Hours((float)data.PlayerClanLastFactionChangeTimeHours);
        clan.Renown = data.PlayerClanRenown;
        clan.Influence = data.PlayerClanInfluence;
        // Tier and current total strength are written to private fields through reflection. Each
        // write is skipped when its field was not found.
        EnsureClanReflectionCache();
        _clanTierField?.SetValue(clan, data.PlayerClanTier);
        _clanCurrentStrengthField?.SetValue(clan, data.PlayerClanCurrentTotalStrength);

        // Service then matches the packet. It starts only when a target kingdom exists and ends
        // when the packet has none.
        if (data.PlayerClanIsUnderMercenaryService && targetKingdom != null && !clan.IsUnderMercenaryService)
            clan.StartMercenaryService();
        else if (!data.PlayerClanIsUnderMercenaryService && clan.IsUnderMercenaryService)
            clan.EndMercenaryService(false);

        if (data.PlayerClanIsUnderMercenaryService && targetKingdom != null &&
            Campaign.Current?.KingdomManager != null)
        {
            // A stored renewal day of 0 or less becomes Campaign.CurrentTime plus 30 × HoursInDay,
            // that is, 30 days from now.
            Campaign.Current.KingdomManager.PlayerMercenaryServiceNextRenewalDay =
                data.PlayerClanMercenaryServiceNextRenewalDay > 0
                    ? data.PlayerClanMercenaryServiceNextRenewalDay
                    : Campaign.CurrentTime + 30f * CampaignTime.HoursInDay;
        }

        DiagnosticLog2.Print("[CLIENT CLAN] PlayerStateClanRestore captured=1 kingdom=" +
                    (string.IsNullOrEmpty(beforeKingdomId) ? "none" : beforeKingdomId) + "->" +
                    (clan.Kingdom?.StringId ?? "none") +
                    $" merc={(beforeMercenary ? 1 : 0)}->{(clan.IsUnderMercenaryService ? 1 : 0)}" +
                    $" renown={beforeRenown:F3}->{clan.Renown:F3} tier={beforeTier}->{clan.Tier}" +
                    $" influence={beforeInfluence:F1}->{clan.Influence:F1}");
        // Sends the new clan state to the other side after the restore.
        ClanModeSyncBehavior.Instance?.ForceSendLocalSnapshot("client-player-state-clan-restore");
    }

    /// <summary>
    /// Precondition for a restore. A null hero, or stored state reported as captivity-unsupported,
    /// fails, the latter with a warning. If the stored state itself is a captivity, current
    /// captivity is left for ApplyCaptivityState to reconcile. Otherwise any current captivity is
    /// ended, and a failure there warns and aborts the restore.
    /// </summary>
    private static bool TryReleaseInheritedCaptivityForRestore(Hero hero, ClientPlayerStateDataPacket data)
    {
        if (hero == null)
            return false;

        if (PlayerStateRestorer.IsCaptivityUnsupported(data))
        {
            ShowWarning("[BT] Client player-state restore failed: stored client state is unsupported.");
            return false;
        }

        if (data.IsPrisoner || !string.IsNullOrWhiteSpace(data.PrisonerPartyId))
            return true;

        if (!hero.IsPrisoner && hero.PartyBelongedToAsPrisoner == null)
            return true;

        try
        {
            EndCaptivityAction.ApplyByReleasedAfterBattle(hero);
            DiagnosticLog2.Print("[BT] Released inherited host captivity before client player-state restore hero=" + hero.StringId);
            return true;
        }
        catch (Exception ex)
        {
            ShowWarning("[BT] Client player-state restore failed: inherited host captivity could not be cleared.");
            DiagnosticLog2.Print("[BT] Client player-state restore failed during inherited captivity release hero=" + hero.StringId + " ex=" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Three outcomes. Free in the packet means release if currently held. Prisoner in the packet
    /// means capture by the resolved captor, releasing first when held elsewhere. Failures are
    /// logged and not thrown.
    /// </summary>
    private static void ApplyCaptivityState(ClientPlayerStateDataPacket data, Hero hero)
    {
        if (!data.IsPrisoner && string.IsNullOrWhiteSpace(data.PrisonerPartyId))
        {
            if (!hero.IsPrisoner && hero.PartyBelongedToAsPrisoner == null)
                return;

            try
            {
                EndCaptivityAction.ApplyByReleasedAfterBattle(hero);
                DiagnosticLog2.Print("[CLIENT PLAYERSTATE] CaptivityRestore action=release hero=" + hero.StringId);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Print("[CLIENT PLAYERSTATE] CaptivityRestore action=release-failed hero=" + hero.StringId + " ex=" + ex.Message);
            }

            return;
        }

        var captorParty = ResolveCaptorParty(data.PrisonerPartyId);
        if (captorParty == null)
        {
            DiagnosticLog2.Print("[CLIENT PLAYERSTATE] CaptivityRestore action=skip reason=captor-missing hero=" + hero.StringId + " captor=" + data.PrisonerPartyId);
            return;
        }

        // Already held by the same captor: no action.
        if (hero.IsPrisoner && hero.PartyBelongedToAsPrisoner == captorParty)
        {
            DiagnosticLog2.Print("[CLIENT PLAYERSTATE] CaptivityRestore action=already-prisoner hero=" + hero.StringId + " captor=" + data.PrisonerPartyId);
            return;
        }

        // If the old captivity cannot be ended, the method returns, so no capture is attempted
        // while it remains.
        if (hero.IsPrisoner || hero.PartyBelongedToAsPrisoner != null)
        {
            try
            {
                EndCaptivityAction.ApplyByReleasedAfterBattle(hero);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Print("[CLIENT PLAYERSTATE] CaptivityRestore action=recapture-release-failed hero=" + hero.StringId + " ex=" + ex.Message);
                return;
            }
        }

        try
        {
            TakePrisonerAction.Apply(captorParty, hero);
            DiagnosticLog2.Print("[CLIENT PLAYERSTATE] CaptivityRestore action=capture hero=" + hero.StringId + " captor=" + data.PrisonerPartyId);
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Print("[CLIENT PLAYERSTATE] CaptivityRestore action=capture-failed hero=" + hero.StringId +
                        " captor=" + data.PrisonerPartyId + " ex=" + ex.Message);
        }
    }

    /// <summary>
    /// Mobile party ids are tried first, then settlement ids through Settlement.Find. A blank or
    /// unknown id gives null.
    /// </summary>
    private static PartyBase ResolveCaptorParty(string partyOrSettlementId)
    {
        if (string.IsNullOrWhiteSpace(partyOrSettlementId))
            return null;

        foreach (var party in Campaign.Current?.MobileParties ?? Enumerable.Empty<MobileParty>())
        {
            if (party?.Party != null && string.Equals(party.StringId, partyOrSettlementId, StringComparison.Ordinal))
                return party.Party;
        }

        var settlement = Settlement.Find(partyOrSettlementId);
        return settlement?.Party;
    }

    /// <summary>
    /// Replaces the player clan's companions with the packet's. Every current companion is
    /// detached: its caravan or lord party is destroyed when TryDestroyInheritedHostAsset allows,
    /// it leaves the main roster, and its clan links are cleared. Each stored companion is then
    /// skipped, or obtained through CompanionMirror, given its snapshot, repaired, and added to the
    /// main party when flagged.
    /// </summary>
    private static void ApplyClientCompanionState(ClientPlayerStateDataPacket data, MobileParty party)
    {
        if (data.CompanionHeroIds == null || data.CompanionNames == null)
            return;

        var playerClan = Clan.PlayerClan;
        if (playerClan == null)
            return;

        // The bound includes CompanionInMainParty with a null array counting as 0. Any missing
        // array means nothing is restored, yet the removal loop below still runs.
        var count = Enumerable.Min(new[]
        {
            data.CompanionHeroIds.Length,
            data.CompanionNames.Length,
            data.CompanionFirstNames?.Length ?? 0,
            data.CompanionTemplateIds?.Length ?? 0,
            data.CompanionIsFemale?.Length ?? 0,
            data.CompanionCultureIds?.Length ?? 0,
            data.CompanionAges?.Length ?? 0,
            data.CompanionBodyPropertiesXml?.Length ?? 0,
            data.CompanionBattleEquipmentCodes?.Length ?? 0,
            data.CompanionCivilianEquipmentCodes?.Length ?? 0,
            data.CompanionInMainParty?.Length ?? 0
        });

        var removedInheritedCompanions = 0;
        var removedInheritedOriginalIds = new HashSet<string>(StringComparer.Ordinal);
        // ToList takes a snapshot of the companions before their links are cleared inside the
        // loop.
        foreach (var hero in playerClan.Companions.Where(e => e != null && e != Hero.MainHero).Distinct().ToList())
        {
            // Ids whose party was destroyed here are remembered, and the same id in the packet is
            // then not restored.
            if (TryDestroyInheritedHostAsset(hero.PartyBelongedTo, hero.StringId ?? "", "removed-inherited-companion"))
                removedInheritedOriginalIds.Add(hero.StringId ?? "");

            RemoveHeroFromPartyRoster(party, hero);
            // Each unlink has its own empty catch, so one failure does not block the other or the
            // remaining companions.
            try { hero.CompanionOf = null; } catch { }
            try { hero.Clan = null; } catch { }
            removedInheritedCompanions++;
        }

        // Clan caches are deduplicated both before and after the restore loop.
        ClanCacheCleaner.DeduplicateClanCaches(playerClan, "client-player-state-companion-before-restore");

        var restoredCompanions = 0;
        var skippedCompanions = 0;
        for (var i = 0; i < count; i++)
        {
            var originalHeroId = data.CompanionHeroIds[i] ?? "";
            if (string.IsNullOrWhiteSpace(originalHeroId))
            {
                originalHeroId = "client-companion-state:" + i.ToString(CultureInfo.InvariantCulture) + ":" + data.CompanionNames[i];
            }

            if (removedInheritedOriginalIds.Contains(originalHeroId))
            {
                skippedCompanions++;
                DiagnosticLog2.Print("[CLIENT COMPANION] PlayerStateCompanionRestoreSkipped hero=" + originalHeroId + " reason=removed-inherited-host-asset");
                continue;
            }

            if (ShouldSkipStoredCompanionRestore(originalHeroId, out var suppressedParty, out var skipReason))
            {
                skippedCompanions++;
                // The suppressed caravan or lord party id is added to SyncedCaravanIds, and the
                // log fires only when it was newly added. A successful destroy in the next call
                // removes the id again.
                if (suppressedParty != null &&
                    (suppressedParty.PartyComponent is CaravanPartyComponent || suppressedParty.PartyComponent is LordPartyComponent) &&
                    CoopSession.SyncedCaravanIds.Add(suppressedParty.StringId))
                {
                    DiagnosticLog2.Print("[CLIENT COMPANION] SuppressedInheritedHostAssetFinance hero=" + originalHeroId +
                                " party=" + suppressedParty.StringId + " reason=" + skipReason);
                }
                TryDestroyInheritedHostAsset(suppressedParty, originalHeroId, skipReason);
                DiagnosticLog2.Print("[CLIENT COMPANION] PlayerStateCompanionRestoreSkipped hero=" + originalHeroId + " reason=" + skipReason);
                continue;
            }

            // The mirror is looked up or created under the original id, or the synthetic key,
            // using template, sex and culture.
            var localHero = CompanionMirror.GetOrCreateMirror(
                originalHeroId,
                data.CompanionNames[i] ?? "",
                out _,
                data.CompanionTemplateIds[i] ?? "",
                data.CompanionIsFemale[i],
                data.CompanionCultureIds[i] ?? "");
            if (localHero != null)
            {
                ApplyCompanionSnapshot(
                    localHero,
                    data.CompanionNames[i] ?? "",
                    data.CompanionFirstNames[i] ?? "",
                    data.CompanionIsFemale[i],
                    data.CompanionCultureIds[i] ?? "",
                    data.CompanionAges[i],
                    data.CompanionBodyPropertiesXml[i] ?? "",
                    data.CompanionBattleEquipmentCodes[i] ?? "",
                    data.CompanionCivilianEquipmentCodes[i] ?? "");
                CompanionMirror.RepairCompanionIdentity(localHero, "client-player-state-restore");

                // At most one copy is added, and only for companions flagged as in the main party.
                if (data.CompanionInMainParty[i] && party.MemberRoster.GetTroopCount(localHero.CharacterObject) <= 0)
                    party.MemberRoster.AddToCounts(localHero.CharacterObject, 1);

                restoredCompanions++;
            }
        }
        ClanCacheCleaner.DeduplicateClanCaches(playerClan, "client-player-state-companion-after-restore");

        DiagnosticLog2.Print($"[CLIENT COMPANION] PlayerStateCompanionRestore captured={count} removedInherited={removedInheritedCompanions} restored={restoredCompanions} skipped={skippedCompanions}");
    }

    /// <summary>
    /// Decides whether a companion goes into the client upload. Excluded are null, the main hero,
    /// dead heroes, remote-owned tracked assets, and companions in any tracked party other than the
    /// main party. Companions in no party, in the main party, or in an untracked party are
    /// captured.
    /// </summary>
    private static bool ShouldCaptureClientCompanion(Hero hero, MobileParty mainParty)
    {
        if (hero == null || hero == Hero.MainHero || !hero.IsAlive)
            return false;

        if (IsRemoteOwnedTrackedCompanionAsset(hero))
            return false;

        var trackedParty = hero.PartyBelongedTo;
        if (trackedParty == null || trackedParty == mainParty)
            return true;

        if (TryGetTrackedPartyOwnerSlot(trackedParty, out _, out _))
            return false;

        return true;
    }

    /// <summary>
    /// Decides whether a stored companion should not be restored. It applies only when that hero
    /// exists alive locally and is not the main hero. In order: a remote-owned tracked asset is
    /// skipped with its party; a hero not leading or owning a non-main party is restored; a tracked
    /// party with a local owner is restored; one with another owner is skipped with its party; a
    /// remote-keyed clan is skipped without a party; a caravan or lord party is skipped with its
    /// party.
    /// </summary>
    private static bool ShouldSkipStoredCompanionRestore(string originalHeroId, out MobileParty suppressedParty, out string reason)
    {
        suppressedParty = null;
        reason = "";
        if (string.IsNullOrWhiteSpace(originalHeroId))
            return false;

        var storedHero = Hero.Find(originalHeroId) ??
                         Hero.AllAliveHeroes.FirstOrDefault(e =>
                             e != null && string.Equals(e.StringId, originalHeroId, StringComparison.Ordinal));
        if (storedHero == null || storedHero == Hero.MainHero || !storedHero.IsAlive)
            return false;

        if (IsRemoteOwnedTrackedCompanionAsset(storedHero))
        {
            suppressedParty = storedHero.PartyBelongedTo;
            reason = "remote-owned-tracked-party";
            return true;
        }

        var party = storedHero.PartyBelongedTo;
        if (party == null || party == MobileParty.MainParty || !IsPartyLeaderOrOwner(storedHero, party))
            return false;

        if (TryGetTrackedPartyOwnerSlot(party, out var ownerSlot, out _))
        {
            if (IsLocalPlayerSlot(ownerSlot))
                return false;

            suppressedParty = party;
            reason = "remote-owned-tracked-party";
            return true;
        }

        var clan = storedHero.Clan;
        if (clan != null && RemoteClanSync.IsRemoteKey(clan.StringId))
        {
            reason = "synthetic-remote-clan-proxy";
            return true;
        }

        if (party.PartyComponent is CaravanPartyComponent || party.PartyComponent is LordPartyComponent)
        {
            suppressedParty = party;
            reason = "loaded-nonlocal-party:" + party.StringId;
            return true;
        }

        return false;
    }

    /// <summary>
    /// True only when the hero leads or owns its party, the party is tracked, and its owner slot is
    /// the remote one.
    /// </summary>
    private static bool IsRemoteOwnedTrackedCompanionAsset(Hero hero)
    {
        var party = hero.PartyBelongedTo;
        if (party == null || !IsPartyLeaderOrOwner(hero, party))
            return false;

        if (!TryGetTrackedPartyOwnerSlot(party, out var ownerSlot, out _))
            return false;

        return IsRemotePlayerSlot(ownerSlot);
    }

    /// <summary>
    /// Looks the party up in WorldPartyRegistry and reads the entry's Authority as the owner slot.
    /// ownerSlot may already be set when false is returned for an untracked kind, so callers rely
    /// on it only after true.
    /// </summary>
    private static bool TryGetTrackedPartyOwnerSlot(MobileParty party, out LayerKind ownerSlot, out WorldPartyKind kind)
    {
        ownerSlot = LayerKind.Value0;
        kind = WorldPartyKind.None;
        if (party == null)
            return false;

        if (!WorldPartyRegistry.TryGetRegisteredParty(party, out var partyIdHash, out kind))
            return false;

        if (!WorldPartyRegistry.TryGetEntry(partyIdHash, out var registry))
            return false;

        ownerSlot = registry.Authority;
        return WorldPartyRegistry.IsTrackedKind(kind);
    }

    /// <summary>
    /// Leader of the party, owner of a lord party, or owner or leader of a caravan.
    /// </summary>
    private static bool IsPartyLeaderOrOwner(Hero hero, MobileParty party)
    {
        if (hero == null || party == null)
            return false;

        if (ReferenceEquals(party.LeaderHero, hero))
            return true;

        if (party.PartyComponent is LordPartyComponent lord && ReferenceEquals(lord.Owner, hero))
            return true;

        if (party.PartyComponent is CaravanPartyComponent caravan &&
            (ReferenceEquals(caravan.Owner, hero) || ReferenceEquals(caravan.Leader, hero)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Client-only. Destroys an active caravan or lord party other than the main party and drops
    /// its id from SyncedCaravanIds. Returns whether it was destroyed. Exceptions are logged and
    /// give false.
    /// </summary>
    private static bool TryDestroyInheritedHostAsset(MobileParty party, string heroId, string reason)
    {
        if (!CoopSession.IsClient || party == null || party == MobileParty.MainParty || !party.IsActive)
            return false;

        if (party.PartyComponent is not CaravanPartyComponent && party.PartyComponent is not LordPartyComponent)
            return false;

        var partyId = party.StringId;
        try
        {
            DestroyPartyAction.Apply(null, party);
            CoopSession.SyncedCaravanIds.Remove(partyId);
            DiagnosticLog2.Print("[CLIENT COMPANION] DestroyedInheritedHostAsset hero=" + heroId + " party=" + partyId + " reason=" + reason);
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Print("[CLIENT COMPANION] DestroyInheritedHostAssetFailed hero=" + heroId + " party=" + partyId +
                        " reason=" + reason + " ex=" + ex.GetType().Name + ":" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// On the host Value1 is local and Value2 remote; on the client the roles swap. Value0 is
    /// neither, and outside a session both checks are false.
    /// </summary>
    private static bool IsLocalPlayerSlot(LayerKind slot)
    {
        return CoopSession.IsHost && slot == LayerKind.Value1 ||
               CoopSession.IsClient && slot == LayerKind.Value2;
    }

    private static bool IsRemotePlayerSlot(LayerKind slot)
    {
        return CoopSession.IsHost && slot == LayerKind.Value2 ||
               CoopSession.IsClient && slot == LayerKind.Value1;
    }

    /// <summary>
    /// A blank name falls back to the current name or StringId, and a blank first name to the
    /// resolved name. Culture changes only when the id resolves. Body data is applied only when
    /// parsing succeeds. Age above 0 sets the birthday that many years back, so 27.5 means 27.5
    /// years ago. Equipment is applied with an empty banner code.
    /// </summary>
    internal static void ApplyCompanionSnapshot(
        Hero hero,
        string name,
        string firstName,
        bool isFemale,
        string cultureId,
        float age,
        string bodyPropertiesXml,
        string battleEquipmentCode,
        string civilianEquipmentCode)
    {
        var resolvedName = !string.IsNullOrWhiteSpace(name)
            ? name
            : hero.Name?.ToString() ?? hero.StringId;
        var resolvedFirstName = string.IsNullOrWhiteSpace(firstName) ? resolvedName : firstName;
        hero.SetName(new TextObject(resolvedName), new TextObject(resolvedFirstName));
        hero.IsFemale = isFemale;

        if (!string.IsNullOrWhiteSpace(cultureId))
        {
            var culture = MBObjectManager.Instance.GetObject<CultureObject>(cultureId);
            if (culture != null)
                hero.Culture = culture;
        }

        if (!string.IsNullOrWhiteSpace(bodyPropertiesXml) &&
            BodyProperties.FromString(bodyPropertiesXml, out var bodyProperties))
        {
            hero.StaticBodyProperties = bodyProperties.StaticProperties;
            hero.Weight = bodyProperties.DynamicProperties.Weight;
            hero.Build = bodyProperties.DynamicProperties.Build;
        }

        if (age > 0f)
            hero.SetBirthDay(CampaignTime.YearsFromNow(-age));

        CoopClientHeroDataBehavior.ApplyEquipmentAndBanner(
            hero,
            battleEquipmentCode ?? "",
            civilianEquipmentCode ?? "",
            "");
    }

    /// <summary>
    /// Reuses a living, reusable mirror for the key and re-applies its identity and snapshot.
    /// Otherwise it creates one from a template. resolutionPath ends as "empty", existing,
    /// missing-template or created.
    /// </summary>
    private static Hero ResolveOrCreateRemoteBattleCompanion(
        string originalHeroId,
        string name,
        string firstName,
        string templateId,
        bool isFemale,
        string cultureId,
        float age,
        string bodyPropertiesXml,
        string battleEquipmentCode,
        string civilianEquipmentCode,
        Clan remoteClan,
        out string resolutionPath)
    {
        resolutionPath = "empty";
        if (string.IsNullOrWhiteSpace(originalHeroId) || remoteClan == null)
            return null;

        if (_remoteBattleCompanionMirrorsByOriginalHeroId.TryGetValue(originalHeroId, out var existing) &&
            existing != null && existing.IsAlive && IsRemoteBattleCompanionReusable(existing, remoteClan))
        {
            ApplyRemoteBattleCompanionIdentity(existing, remoteClan);
            ApplyCompanionSnapshot(
                existing,
                name,
                firstName,
                isFemale,
                cultureId,
                age,
                bodyPropertiesXml,
                battleEquipmentCode,
                civilianEquipmentCode);
            resolutionPath = "remote-battle-companion-existing";
            return existing;
        }

        var template = PickRemoteBattleCompanionTemplate(templateId, isFemale, cultureId);
        if (template == null)
        {
            resolutionPath = "remote-battle-companion-missing-template";
            return null;
        }

        // The hero is created at age 30, and the snapshot then replaces that age when the stored
        // age is above 0. Race is copied from the template.
        var mirror = HeroCreator.CreateSpecialHero(template, null, null, null, 30);
        mirror.CharacterObject.Race = template.Race;
        mirror.ChangeState(Hero.CharacterStates.Active);
        ApplyRemoteBattleCompanionIdentity(mirror, remoteClan);
        ApplyCompanionSnapshot(
            mirror,
            name,
            firstName,
            isFemale,
            cultureId,
            age,
            bodyPropertiesXml,
            battleEquipmentCode,
            civilianEquipmentCode);
        // Registering replaces any earlier hero under the key, for example a dead or no longer
        // reusable one, which the table then no longer references.
        _remoteBattleCompanionMirrorsByOriginalHeroId[originalHeroId] = mirror;
        resolutionPath = "remote-battle-companion-created";
        DiagnosticLog2.Report("[HOST MERGE] RemoteCompanionMirrorCreated original=" + originalHeroId +
                    " mirror=" + mirror.StringId + " template=" + template.StringId +
                    " clan=" + remoteClan.StringId);
        return mirror;
    }

    /// <summary>
    /// Reverse lookup: first by reference, then by equal StringId, then through CompanionHeroGuard.
    /// A found but blank key gives false.
    /// </summary>
    internal static bool TryGetRemoteBattleCompanionOriginalHeroId(Hero mirrorHero, out string originalHeroId)
    {
        originalHeroId = "";
        if (mirrorHero == null)
            return false;

        foreach (var pair in _remoteBattleCompanionMirrorsByOriginalHeroId)
        {
            if (ReferenceEquals(pair.Value, mirrorHero))
            {
                originalHeroId = pair.Key;
                return !string.IsNullOrWhiteSpace(originalHeroId);
            }
        }

        var mirrorHeroId = mirrorHero.StringId ?? "";
        if (!string.IsNullOrWhiteSpace(mirrorHeroId))
        {
            foreach (var pair in _remoteBattleCompanionMirrorsByOriginalHeroId)
            {
                if (pair.Value?.StringId == mirrorHeroId)
                {
                    originalHeroId = pair.Key;
                    return !string.IsNullOrWhiteSpace(originalHeroId);
                }
            }
        }

        return CompanionHeroGuard.TryGetRemoteMirrorOriginalHeroId(mirrorHero, out originalHeroId);
    }

    /// <summary>
    /// Reusable only when the hero is not the main hero, has no positive count in the main party
    /// roster, is not tied to the player clan as companion or member, and is currently in
    /// remoteClan.
    /// </summary>
    private static bool IsRemoteBattleCompanionReusable(Hero hero, Clan remoteClan)
    {
        if (hero == null || remoteClan == null || hero == Hero.MainHero)
            return false;

        var main = MobileParty.MainParty;
        if (main?.MemberRoster?.GetTroopRoster().Any(e => ReferenceEquals(e.Character, hero.CharacterObject) && e.Number > 0) == true)
            return false;

        if (ReferenceEquals(hero.CompanionOf, Clan.PlayerClan) || ReferenceEquals(hero.Clan, Clan.PlayerClan))
            return false;

        return ReferenceEquals(hero.Clan, remoteClan);
    }

    /// <summary>
    /// Sets the clan first, then clears any companion link.
    /// </summary>
    private static void ApplyRemoteBattleCompanionIdentity(Hero hero, Clan remoteClan)
    {
        hero.Clan = remoteClan;
        if (hero.CompanionOf != null)
            hero.CompanionOf = null;
    }

    /// <summary>
    /// Choice order: the exact template id, then the first wanderer matching sex and culture
    /// (culture ignored when blank), then such a lord, then wanderer and lord matching sex only,
    /// then any wanderer or lord, then "looter". A female companion whose culture has no female
    /// wanderer gets the first female lord of that culture before any other wanderer.
    /// </summary>
    private static CharacterObject PickRemoteBattleCompanionTemplate(string templateId, bool isFemale, string cultureId)
    {
        if (!string.IsNullOrWhiteSpace(templateId))
        {
            var exact = MBObjectManager.Instance.GetObject<CharacterObject>(templateId);
            if (exact != null)
                return exact;
        }

        bool AcceptsSex(CharacterObject character)
        {
            return character != null &&
                   character.IsFemale == isFemale &&
                   (string.IsNullOrWhiteSpace(cultureId) ||
                    character.Culture?.StringId == cultureId);
        }

        return CharacterObject.FindFirst(e => e.Occupation == Occupation.Wanderer && AcceptsSex(e)) ??
               CharacterObject.FindFirst(e => e.Occupation == Occupation.Lord && AcceptsSex(e)) ??
               CharacterObject.FindFirst(e => e.Occupation == Occupation.Wanderer && e.IsFemale == isFemale) ??
               CharacterObject.FindFirst(e => e.Occupation == Occupation.Lord && e.IsFemale == isFemale) ??
               CharacterObject.FindFirst(e => e.Occupation == Occupation.Wanderer) ??
               CharacterObject.FindFirst(e => e.Occupation == Occupation.Lord) ??
               CharacterObject.Find("looter");
    }

    /// <summary>
    /// Removes from the ghost every mirror whose key is not desired, taken from both the local
    /// table and the CompanionHeroGuard snapshot. The shared set stops a hero present in both from
    /// being counted twice.
    /// </summary>
    private static int RemoveStaleRemoteBattleCompanionsFromGhost(MobileParty ghostParty, HashSet<string> desiredOriginalIds)
    {
        var removed = 0;
        var removedCharacters = new HashSet<CharacterObject>();
        foreach (var pair in _remoteBattleCompanionMirrorsByOriginalHeroId.ToArray())
        {
            if (desiredOriginalIds.Contains(pair.Key))
                continue;

            removed += RemoveRemoteCompanionMirrorFromGhost(ghostParty, pair.Value, removedCharacters);
        }

        foreach (var pair in CompanionHeroGuard.SnapshotRemoteMirrorsForAuthoritativeGhostCleanup())
        {
            if (desiredOriginalIds.Contains(pair.Key))
                continue;

            removed += RemoveRemoteCompanionMirrorFromGhost(ghostParty, pair.Value, removedCharacters);
        }

        return removed;
    }

    /// <summary>
    /// Removes all copies of the hero from the ghost and returns how many there were. A
    /// CompanionHeroGuard mirror that is now absent from the ghost is pruned afterwards.
    /// </summary>
    private static int RemoveRemoteCompanionMirrorFromGhost(
        MobileParty ghostParty,
        Hero hero,
        HashSet<CharacterObject> removedCharacters)
    {
        if (ghostParty == null || hero?.CharacterObject == null)
            return 0;

        if (!removedCharacters.Add(hero.CharacterObject))
            return 0;

        var count = ghostParty.MemberRoster.GetTroopCount(hero.CharacterObject);
        if (count <= 0)
            return 0;

        ghostParty.MemberRoster.AddToCounts(hero.CharacterObject, -count, false);
        if (CompanionHeroGuard.IsRemoteMirrorHero(hero) &&
            ghostParty.MemberRoster.GetTroopCount(hero.CharacterObject) <= 0)
        {
            CompanionHeroGuard.PruneRemoteMirrorAfterGhostRosterCleanup(hero, "remote-battle-stale");
        }
        return count;
    }

    /// <summary>
    /// CompanionHeroGuard is checked first, and the local table only when it is not empty.
    /// </summary>
    internal static bool IsRemoteCompanionMirrorHero(Hero hero)
    {
        if (hero == null)
            return false;

        if (CompanionHeroGuard.IsRemoteMirrorHero(hero))
            return true;

        if (_remoteBattleCompanionMirrorsByOriginalHeroId.Count == 0)
            return false;

        return TryGetRemoteBattleCompanionOriginalHeroId(hero, out _);
    }

    /// <summary>
    /// Removes every entry whose character belongs to the hero, wounded included, then deletes the
    /// zeroed entries.
    /// </summary>
    private static void RemoveHeroFromPartyRoster(MobileParty party, Hero hero)
    {
        var heroElements = party.MemberRoster.GetTroopRoster().ToList();
        foreach (var element in heroElements)
        {
            if (ReferenceEquals(element.Character?.HeroObject, hero))
                party.MemberRoster.AddToCounts(element.Character, -element.Number, false, -element.WoundedNumber);
        }

        party.MemberRoster.RemoveZeroCounts();
    }

    /// <summary>
    /// Client-side spouse restore. It links both heroes and unlinks old partners only when they
    /// point back. The spouse moves into the player clan only when it has no party, governs nothing
    /// and is not a prisoner. Unlike the host path, no dedup key is kept.
    /// </summary>
    private static void ApplyMarriageState(ClientPlayerStateDataPacket data, Hero hero)
    {
        var spouseHeroId = data.LiveSpouseHeroId ?? "";
        if (string.IsNullOrWhiteSpace(spouseHeroId))
            return;

        var spouse = Hero.Find(spouseHeroId) ??
                     Hero.AllAliveHeroes.FirstOrDefault(e =>
                         string.Equals(e.StringId, spouseHeroId, StringComparison.Ordinal));
        if (spouse == null || spouse == hero)
        {
            DiagnosticLog2.Print("[MARRIAGE] ClientPlayerStateSpouseRestoreSkipped spouse=" + spouseHeroId + " reason=missing-or-self");
            return;
        }

        var oldHeroSpouse = hero.Spouse?.StringId ?? "";
        var oldSpouseSpouse = spouse.Spouse?.StringId ?? "";
        var oldSpouseClan = spouse.Clan?.StringId ?? "";
        if (hero.Spouse != null && hero.Spouse != spouse && ReferenceEquals(hero.Spouse.Spouse, hero))
            hero.Spouse.Spouse = null;
        if (spouse.Spouse != null && spouse.Spouse != hero && ReferenceEquals(spouse.Spouse.Spouse, spouse))
            spouse.Spouse.Spouse = null;

        hero.Spouse = spouse;
        spouse.Spouse = hero;

        var movedToPlayerClan = Clan.PlayerClan != null &&
                                spouse.PartyBelongedTo == null &&
                                spouse.GovernorOf == null &&
                                spouse.PartyBelongedToAsPrisoner == null;
        if (movedToPlayerClan)
        {
            spouse.Clan = Clan.PlayerClan;
            spouse.UpdateHomeSettlement();
            hero.UpdateHomeSettlement();
        }
        DiagnosticLog2.Print("[MARRIAGE] ClientPlayerStateSpouseRestore spouse=" + spouse.StringId +
                    " oldHeroSpouse=" + oldHeroSpouse +
                    " oldSpouseSpouse=" + oldSpouseSpouse +
                    " oldSpouseClan=" + oldSpouseClan +
                    " newSpouseClan=" + spouse.Clan?.StringId + " " +
                    $"movedClan={(movedToPlayerClan ? 1 : 0)} hasParty={spouse.PartyBelongedTo != null} " +
                    $"isFugitive={spouse.IsFugitive}");
    }

    /// <summary>
    /// Skips when settlement ids are null. Unlisted owned workshops are cleared first, then listed
    /// ones are applied, and WorkshopRepair runs last.
    /// </summary>
    private static void ApplyOwnedWorkshopState(ClientPlayerStateDataPacket data, Hero hero)
    {
        if (data.OwnedWorkshopSettlementIds == null)
            return;

        var settlementIds = data.OwnedWorkshopSettlementIds;
        var indexes = data.OwnedWorkshopIndexes;
        var typeIds = data.OwnedWorkshopTypeIds;
        var capitals = data.OwnedWorkshopCapitals;
        // The bound is the minimum of the four arrays, with null counting as 0. A count of 0
        // yields an empty desired set, so every owned workshop is cleared.
        var count = Math.Min(settlementIds.Length,
            Math.Min(indexes?.Length ?? 0,
                Math.Min(typeIds?.Length ?? 0, capitals?.Length ?? 0)));

        var desiredWorkshops = BuildDesiredWorkshopKeySet(settlementIds, indexes, count);
        var cleared = ClearUnlistedOwnedWorkshops(hero, desiredWorkshops);
        var restored = 0;
        for (var i = 0; i < count; i++)
        {
            var settlementId = settlementIds[i];
            if (string.IsNullOrWhiteSpace(settlementId))
                continue;

            var settlement = Settlement.Find(settlementId);
            var workshops = settlement?.Town?.Workshops;
            var index = indexes[i];
            // The stored index must still fall inside the current town's workshop array.
            if (workshops == null || index < 0 || index >= workshops.Length)
            {
                DiagnosticLog2.LogToFile("[CLIENT WORKSHOP] Restore skipped settlement=" + settlementId + " index=" + index + " reason=missing-workshop");
                continue;
            }

            var workshop = workshops[index];
            WorkshopType workshopType = null;
            if (!string.IsNullOrWhiteSpace(typeIds[i]))
                workshopType = MBObjectManager.Instance.GetObject<WorkshopType>(typeIds[i]);
            // An unknown or blank type id falls back to the workshop's current type.
            workshopType ??= workshop.WorkshopType;
            if (workshopType == null)
            {
                DiagnosticLog2.LogToFile("[CLIENT WORKSHOP] Restore skipped settlement=" + settlementId + " index=" + index + " reason=missing-type");
                continue;
            }

            var capital = capitals[i];
            var previousOwner = workshop.Owner;
            try
            {
                // Ownership changes only when owner, type or capital differs, and then
                // OnWorkshopOwnerChanged fires with the previous owner. A workshop that already
                // matches still counts as restored.
                if (workshop.Owner != hero || workshop.WorkshopType != workshopType || workshop.Capital != capital)
                {
                    workshop.ChangeOwnerOfWorkshop(hero, workshopType, capital);
                    CampaignEventDispatcher.Instance.OnWorkshopOwnerChanged(workshop, previousOwner);
                }

                restored++;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogToFile("[CLIENT WORKSHOP] Restore failed settlement=" + settlementId + " index=" + index +
                            " ex=" + ex.GetType().Name + ":" + ex.Message);
            }
        }

        DiagnosticLog2.LogToFile("[CLIENT WORKSHOP] Restore owned workshops restored=" + restored + " cleared=" + cleared + " count=" + count);
        WorkshopRepair.RepairWorkshops("client-player-state-restore");
    }

    /// <summary>
    /// Blank settlement ids and negative indexes are left out of the key set.
    /// </summary>
    private static HashSet<string> BuildDesiredWorkshopKeySet(string[] settlementIds, int[] indexes, int count)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (indexes == null)
            return keys;

        for (var i = 0; i < count; i++)
        {
            var settlementId = settlementIds[i] ?? "";
            var index = indexes[i];
            if (!string.IsNullOrWhiteSpace(settlementId) && index >= 0)
                keys.Add(BuildWorkshopKey(settlementId, index));
        }

        return keys;
    }

    /// <summary>
    /// Each owned workshop missing from the desired set goes, through ApplyByDeath, to the first
    /// notable of its settlement who is not the hero. It is skipped when there is no such notable
    /// or no workshop type. Returns the number cleared.
    /// </summary>
    private static int ClearUnlistedOwnedWorkshops(Hero hero, HashSet<string> desiredWorkshops)
    {
        var cleared = 0;
        foreach (var workshop in hero.OwnedWorkshops?.ToList() ?? new List<Workshop>())
        {
            var settlement = workshop?.Settlement;
            var workshops = settlement?.Town?.Workshops;
            if (workshop == null || workshops == null)
                continue;

            var index = Array.IndexOf(workshops, workshop);
            if (index < 0)
                continue;

            var settlementId = settlement.StringId;
            if (desiredWorkshops.Contains(BuildWorkshopKey(settlementId, index)))
                continue;

            var replacement = settlement.Notables?.FirstOrDefault(e => e != null && e != hero);
            if (replacement == null || workshop.WorkshopType == null)
            {
                DiagnosticLog2.LogToFile("[CLIENT WORKSHOP] Restore clear skipped settlement=" + settlementId + " index=" + index +
                            " reason=missing-notable-or-type");
                continue;
            }

            try
            {
                ChangeOwnerOfWorkshopAction.ApplyByDeath(workshop, replacement);
                cleared++;
                DiagnosticLog2.LogToFile("[CLIENT WORKSHOP] Restore cleared unlisted workshop settlement=" + settlementId +
                            " index=" + index + " owner=" + replacement.StringId);
            }
            catch (Exception ex)
            {
                DiagnosticLog2.LogToFile("[CLIENT WORKSHOP] Restore clear failed settlement=" + settlementId + " index=" + index +
                            " ex=" + ex.GetType().Name + ":" + ex.Message);
            }
        }

        return cleared;
    }

    private static string BuildWorkshopKey(string settlementId, int index)
    {
        // Settlement "s1" with index 2 gives "s1#2". Invariant culture keeps the digits the same
        // in every locale.
        return settlementId + "#" + index.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every prisoner, heroes included, is removed, then the stored prisoners are added. Unknown
    /// ids are skipped, and the bound is the shortest of the three arrays.
    /// </summary>
    private static void ApplyPrisonerRoster(MobileParty party, ClientPlayerStateDataPacket data)
    {
        foreach (var element in party.PrisonRoster.GetTroopRoster().ToList())
        {
            if (element.Character != null)
                party.PrisonRoster.AddToCounts(element.Character, -element.Number, false, -element.WoundedNumber);
        }

        var count = Math.Min(
            data.PartyPrisonerTroopIds?.Length ?? 0,
            Math.Min(data.PartyPrisonerCounts?.Length ?? 0, data.PartyPrisonerWounded?.Length ?? 0));
        for (var i = 0; i < count; i++)
        {
            var character = MBObjectManager.Instance.GetObject<CharacterObject>(data.PartyPrisonerTroopIds[i]);
            if (character != null)
                party.PrisonRoster.AddToCounts(character, data.PartyPrisonerCounts[i], false, data.PartyPrisonerWounded[i]);
        }

        party.PrisonRoster.RemoveZeroCounts();
    }

    /// <summary>
    /// Clears the item roster, then adds each stored item whose id resolves. A blank modifier id
    /// becomes null.
    /// </summary>
    private static void ApplyItemRoster(MobileParty party, ClientPlayerStateDataPacket data)
    {
        party.ItemRoster.Clear();

        var count = Math.Min(
            data.PartyItemIds?.Length ?? 0,
            Math.Min(data.PartyItemCounts?.Length ?? 0, data.PartyItemModifierIds?.Length ?? 0));
        for (var i = 0; i < count; i++)
        {
            var item = MBObjectManager.Instance.GetObject<ItemObject>(data.PartyItemIds[i]);
            if (item == null)
                continue;

            var modifierId = data.PartyItemModifierIds[i];
            var modifier = string.IsNullOrWhiteSpace(modifierId)
                ? null
                : MBObjectManager.Instance.GetObject<ItemModifier>(modifierId);
            var element = new EquipmentElement(item, modifier);
            party.ItemRoster.AddToCounts(element, data.PartyItemCounts[i]);
        }
    }

    /// <summary>
    /// A known settlement id moves the party to that settlement's gate. Otherwise the party leaves
    /// any settlement and holds at the stored position, moved onto accessible ground when needed.
    /// </summary>
    private static void ApplyPartyLocation(MobileParty party, ClientPlayerStateDataPacket data)
    {
        Settlement settlement = null;
        if (!string.IsNullOrWhiteSpace(data.PartyCurrentSettlementId))
        {
            settlement = Settlement.Find(data.PartyCurrentSettlementId);
        }

        if (settlement != null)
        {
            MovePartyToSettlementGate(
                party,
                settlement,
                data.PartyPositionX,
                data.PartyPositionY);
            return;
        }

        if (party.CurrentSettlement != null)
        {
            try { LeaveSettlementAction.ApplyForParty(party); } catch { }
            party.CurrentSettlement = null;
        }

        var position = GetAccessiblePosition(data.PartyPositionX, data.PartyPositionY);
        party.Position = position;
        party.MoveTargetPoint = position;
        party.SetMoveModeHold();
        StaleSettlementCloser.CloseStaleSettlementState("[BT] Client player-state restore");
    }

    /// <summary>
    /// Uses the gate position when it is valid, otherwise the fallback coordinates.
    /// CurrentSettlement is cleared even if leaving raised an exception.
    /// </summary>
    private static void MovePartyToSettlementGate(
        MobileParty party,
        Settlement settlement,
        float fallbackX,
        float fallbackY)
    {
        if (party.CurrentSettlement != null)
        {
            try { LeaveSettlementAction.ApplyForParty(party); } catch { }
        }

        party.CurrentSettlement = null;
        var gatePosition = settlement.GatePosition;
        var position = gatePosition.IsValid()
            ? gatePosition
            : GetAccessiblePosition(fallbackX, fallbackY);
        party.Position = position;
        party.MoveTargetPoint = position;
        party.SetMoveModeHold();
        StaleSettlementCloser.CloseStaleSettlementState("[BT] Client player-state restore");
    }

    /// <summary>
    /// A point with no navigation face, or a negative face index, is replaced by an accessible
    /// point within radius 5. Without a map scene the raw point is returned.
    /// </summary>
    private static CampaignVec2 GetAccessiblePosition(float x, float y)
    {
        var position = new CampaignVec2(new Vec2(x, y), true);
        var mapScene = Campaign.Current?.MapSceneWrapper;
        var face = mapScene?.GetFaceIndex(ref position);
        if (!face.HasValue || face.Value.FaceIndex < 0)
            return mapScene?.GetAccessiblePointNearPosition(ref position, 5f) ?? position;

        return position;
    }

    /// <summary>
    /// Skill arrays are filled only when the hero has a developer. Attributes and every perk the
    /// hero has are always collected.
    /// </summary>
    private static void BuildLiveHeroState(
        Hero hero,
        out string[] skillIds,
        out int[] skillValues,
        out int[] skillXpProgress,
        out int[] skillFocuses,
        out string[] attrIds,
        out int[] attrValues,
        out string[] perkIds)
    {
        var skillList = new List<string>();
        var skillVal = new List<int>();
        var skillXp = new List<int>();
        var skillFoc = new List<int>();
        if (hero.HeroDeveloper != null)
        {
            foreach (var skill in Skills.All)
            {
                skillList.Add(skill.StringId);
                skillVal.Add(hero.GetSkillValue(skill));
                skillXp.Add(hero.HeroDeveloper.GetSkillXpProgress(skill));
                skillFoc.Add(hero.HeroDeveloper.GetFocus(skill));
            }
        }

        skillIds = skillList.ToArray();
        skillValues = skillVal.ToArray();
        skillXpProgress = skillXp.ToArray();
        skillFocuses = skillFoc.ToArray();

        var attrList = new List<string>();
        var attrVal = new List<int>();
        foreach (var attr in Attributes.All)
        {
            attrList.Add(attr.StringId);
            attrVal.Add(hero.GetAttributeValue(attr));
        }
        attrIds = attrList.ToArray();
        attrValues = attrVal.ToArray();

        var perkList = new List<string>();
        foreach (var perk in PerkObject.All)
        {
            if (hero.GetPerkValue(perk))
                perkList.Add(perk.StringId);
        }
        perkIds = perkList.ToArray();
    }

    /// <summary>
    /// Applies skills, skill XP and focus, then attributes, unspent points, perks and level.
    /// Without a developer nothing changes. The skill bound is the shortest of the four skill
    /// arrays.
    /// </summary>
    private static void ApplyLiveHeroState(ClientPlayerStateDataPacket data, Hero hero)
    {
        if (hero.HeroDeveloper == null)
            return;

        var skillCount = Math.Min(
            data.LiveSkillIds.Length,
            Math.Min(data.LiveSkillValues.Length, Math.Min(data.LiveSkillXpProgress.Length, data.LiveSkillFocuses.Length)));
        for (var i = 0; i < skillCount; i++)
        {
            var skill = MBObjectManager.Instance.GetObject<SkillObject>(data.LiveSkillIds[i]);
            if (skill == null)
                continue;

            var skillValue = Math.Max(0, data.LiveSkillValues[i]);
            hero.SetSkillValue(skill, skillValue);
            // With thresholds of 1000 for the stored value and 1100 for the next one, a progress
            // of 30 gives 1030. A progress of 250 is capped at 1100.
            var minXpForLevel = Campaign.Current.Models.CharacterDevelopmentModel.GetXpRequiredForSkillLevel(skillValue);
            var nextLevelXp = Campaign.Current.Models.CharacterDevelopmentModel.GetXpRequiredForSkillLevel(skillValue + 1);
            var xp = Math.Min(data.LiveSkillXpProgress[i] + minXpForLevel, nextLevelXp);
            SetSkillXpInternal(hero.HeroDeveloper, skill, xp);
            var currentFocus = hero.HeroDeveloper.GetFocus(skill);
            var targetFocus = data.LiveSkillFocuses[i];
            // Focus moves by the difference. With target 3 and current 1, 2 points are added; with
            // target 0 and current 2, 2 are removed.
            if (targetFocus > currentFocus)
                hero.HeroDeveloper.AddFocus(skill, targetFocus - currentFocus, false);
            else if (targetFocus < currentFocus)
                hero.HeroDeveloper.RemoveFocus(skill, currentFocus - targetFocus);
        }

        if (data.LiveAttributeIds != null && data.LiveAttributeValues != null)
        {
            var attrCount = Math.Min(data.LiveAttributeIds.Length, data.LiveAttributeValues.Length);
            for (var i = 0; i < attrCount; i++)
            {
                var attribute = MBObjectManager.Instance.GetObject<CharacterAttribute>(data.LiveAttributeIds[i]);
                if (attribute == null)
                    continue;

                // Attributes are changed by their difference. A stored 5 against a current 3 adds
                // 2, and a stored 2 against a current 3 adds -1.
                var delta = data.LiveAttributeValues[i] - hero.GetAttributeValue(attribute);
                if (delta != 0)
                    hero.HeroDeveloper.AddAttribute(attribute, delta, false);
            }
        }

        // Written after the focus and attribute changes, so the stored unspent points win over
        // whatever those calls left.
        hero.HeroDeveloper.UnspentAttributePoints = data.LiveUnspentAttributePoints;
        hero.HeroDeveloper.UnspentFocusPoints = data.LiveUnspentFocusPoints;

        if (data.LivePerkIds != null)
        {
            // All perks are cleared, then each resolvable stored perk is added. A null list leaves
            // perks as they are.
            hero.ClearPerks();
            foreach (var perkId in data.LivePerkIds)
            {
                var perk = MBObjectManager.Instance.GetObject<PerkObject>(perkId);
                if (perk != null)
                    hero.HeroDeveloper.AddPerk(perk);
            }
        }

        ApplyHeroLevelState(data, hero);
        DiagnosticLog2.Print($"[BT] Applied live hero state: skills={skillCount} attrs={data.LiveAttributeIds?.Length ?? 0} " +
                    $"perks={data.LivePerkIds?.Length ?? 0} level={hero.Level} totalXp={hero.HeroDeveloper.TotalXp}");
    }

    /// <summary>
    /// Walks levels 1..62 and stops at the first level whose next threshold is above totalXp or
    /// equals GetMaxSkillPoint. With thresholds of 100 for level 2 and 300 for level 3, a total of
    /// 250 gives 2. Without a model it gives 1.
    /// </summary>
    private static int CalculateHeroLevelFromTotalXp(int totalXp)
    {
        var model = Campaign.Current?.Models?.CharacterDevelopmentModel;
        if (model == null)
            return 1;

        var level = 1;
        const int MaxHeroLevel = 62;
        for (; level < MaxHeroLevel; level++)
        {
            var nextLevelXp = model.SkillsRequiredForLevel(level + 1);
            if (nextLevelXp == model.GetMaxSkillPoint() || totalXp < nextLevelXp)
                break;
        }

        return Math.Max(1, level);
    }

    /// <summary>
    /// Does nothing when both stored level and total XP are 0 or less. The stored level is
    /// preferred, else derived from XP, and clamped to 1..62. Total XP is the stored value or the
    /// threshold for that level, kept within the level's band.
    /// </summary>
    private static void ApplyHeroLevelState(ClientPlayerStateDataPacket data, Hero hero)
    {
        if (hero.HeroDeveloper == null)
            return;

        if (data.LiveHeroLevel <= 0 && data.LiveHeroTotalXp <= 0)
            return;

        const int MaxHeroLevel = 62;
        var level = data.LiveHeroLevel > 0
            ? data.LiveHeroLevel
            : CalculateHeroLevelFromTotalXp(data.LiveHeroTotalXp);
        level = MBMath.ClampInt(level, 1, MaxHeroLevel);

        var totalXp = data.LiveHeroTotalXp > 0
            ? data.LiveHeroTotalXp
            : Campaign.Current.Models.CharacterDevelopmentModel.SkillsRequiredForLevel(level);
        totalXp = ClampTotalXpForLevel(level, totalXp);

        hero.Level = level;
        SetHeroTotalXpInternal(hero.HeroDeveloper, totalXp);
    }

    /// <summary>
    /// With thresholds of 1000 for the level and 1500 for the next, 800 becomes 1000 and 1600
    /// becomes 1499. When the next threshold equals the maximum skill point, there is no upper
    /// clamp.
    /// </summary>
    private static int ClampTotalXpForLevel(int level, int totalXp)
    {
        var model = Campaign.Current?.Models?.CharacterDevelopmentModel;
        if (model == null)
            return Math.Max(0, totalXp);

        var currentLevelXp = model.SkillsRequiredForLevel(level);
        var nextLevelXp = model.SkillsRequiredForLevel(level + 1);
        var clamped = Math.Max(currentLevelXp, totalXp);
        if (nextLevelXp != model.GetMaxSkillPoint() && clamped >= nextLevelXp)
            clamped = nextLevelXp - 1;

        return Math.Max(0, clamped);
    }

    private static void ApplyHeroAppearanceState(ClientPlayerStateDataPacket data, Hero hero)
    {
        // Skipped only when all three codes are blank. Otherwise a blank code is passed as "".
        if (string.IsNullOrWhiteSpace(data.LiveBattleEquipmentCode) &&
            string.IsNullOrWhiteSpace(data.LiveCivilianEquipmentCode) &&
            string.IsNullOrWhiteSpace(data.LiveBannerCode))
        {
            return;
        }

        CoopClientHeroDataBehavior.ApplyEquipmentAndBanner(
            hero,
            data.LiveBattleEquipmentCode ?? "",
            data.LiveCivilianEquipmentCode ?? "",
            data.LiveBannerCode ?? "");
    }

    private static void SetSkillXpInternal(HeroDeveloper developer, SkillObject skill, float xp)
    {
        // Looks up the SetSkillXp(PropertyObject, float) overload, public or not. If it is
        // missing, the invoke is skipped.
        _setSkillXpMethod ??= typeof(HeroDeveloper).GetMethod(
            "SetSkillXp",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new[] { typeof(PropertyObject), typeof(float) },
            null);

        _setSkillXpMethod?.Invoke(developer, new object[] { skill, xp });
    }

    private static void SetHeroTotalXpInternal(HeroDeveloper developer, int totalXp)
    {
        // Writes HeroDeveloper._totalXp directly. A missing field or a failed write is logged and
        // leaves the XP as it was.
        _heroDeveloperTotalXpField ??= typeof(HeroDeveloper).GetField("_totalXp", BindingFlags.Instance | BindingFlags.NonPublic);
        if (_heroDeveloperTotalXpField == null)
        {
            DiagnosticLog2.Print("[BT] Applied live hero state total XP skipped: HeroDeveloper._totalXp field not found");
            return;
        }

        try
        {
            _heroDeveloperTotalXpField.SetValue(developer, totalXp);
        }
        catch (Exception ex)
        {
            DiagnosticLog2.Print("[BT] Applied live hero state total XP failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void EnsureClanReflectionCache()
    {
        // Resolves the private fields behind Clan tier and CurrentTotalStrength.
        _clanTierField ??= typeof(Clan).GetField("_tier", BindingFlags.Instance | BindingFlags.NonPublic);
        _clanCurrentStrengthField ??= typeof(Clan).GetField("<CurrentTotalStrength>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    /// <summary>
    /// Base64 of the full serialized packet, so any field change counts as a change, including
    /// small position moves.
    /// </summary>
    private static string ComputeStateSignature(ClientPlayerStateDataPacket data)
    {
        return Convert.ToBase64String(PacketSerializer.SerializeClientPlayerStateData(data));
    }

    private static string ShortSignature(string signature)
    {
        if (string.IsNullOrWhiteSpace(signature))
            return "";

        // The first 12 characters are enough to tell packets apart in logs.
        return signature.Length <= 12 ? signature : signature.Substring(0, 12);
    }

    /// <summary>
    /// Marker packet for an unsupported state. Rosters, items, workshops, companions and spouse are
    /// empty and there are no skills or gold, but encounter, army, captivity and siege fields
    /// describe the live state. It tolerates a null hero or party.
    /// </summary>
    private static ClientPlayerStateDataPacket CreateUnsupportedPacket()
    {
        var hero = Hero.MainHero;
        var party = MobileParty.MainParty;

        return new ClientPlayerStateDataPacket
        {
            UnsupportedDueToCaptivity = true,
            PartyCurrentSettlementId = "",
            PartyMemberTroopIds = Array.Empty<string>(),
            PartyMemberCounts = Array.Empty<int>(),
            PartyMemberWounded = Array.Empty<int>(),
            PartyMemberXpTroopIds = Array.Empty<string>(),
            PartyMemberXp = Array.Empty<int>(),
            PartyPrisonerTroopIds = Array.Empty<string>(),
            PartyPrisonerCounts = Array.Empty<int>(),
            PartyPrisonerWounded = Array.Empty<int>(),
            PartyItemIds = Array.Empty<string>(),
            PartyItemCounts = Array.Empty<int>(),
            PartyItemModifierIds = Array.Empty<string>(),
            OwnedWorkshopSettlementIds = Array.Empty<string>(),
            OwnedWorkshopIndexes = Array.Empty<int>(),
            OwnedWorkshopTypeIds = Array.Empty<string>(),
            OwnedWorkshopCapitals = Array.Empty<int>(),
            CompanionHeroIds = Array.Empty<string>(),
            CompanionNames = Array.Empty<string>(),
            CompanionFirstNames = Array.Empty<string>(),
            CompanionTemplateIds = Array.Empty<string>(),
            CompanionIsFemale = Array.Empty<bool>(),
            CompanionCultureIds = Array.Empty<string>(),
            CompanionAges = Array.Empty<float>(),
            CompanionBodyPropertiesXml = Array.Empty<string>(),
            CompanionBattleEquipmentCodes = Array.Empty<string>(),
            CompanionCivilianEquipmentCodes = Array.Empty<string>(),
            CompanionInMainParty = Array.Empty<bool>(),
            LiveSpouseHeroId = "",
            ActiveEncounter = PlayerEncounter.Current != null,
            ActiveEncounterId = PlayerEncounter.EncounterSettlement?.StringId ?? "",
            ActiveMapEvent = MapEvent.PlayerMapEvent != null || party?.MapEvent != null,
            ActiveMapEventId = MapEvent.PlayerMapEvent?.EventType.ToString() ??
                               party?.MapEvent?.EventType.ToString() ?? "",
            InArmy = party?.Army != null,
            ArmyLeaderPartyId = party?.Army?.LeaderParty?.StringId ?? "",
            IsPrisoner = hero?.IsPrisoner == true || hero?.PartyBelongedToAsPrisoner != null,
            PrisonerPartyId = ResolvePrisonerPartyId(hero),
            IsFugitive = hero?.IsFugitive ?? false,
            InSiegeOrRaid = party?.BesiegerCamp != null || party?.CurrentSettlement?.SiegeEvent != null ||
                            party?.CurrentSettlement?.IsUnderRaid == true,
            SiegeOrRaidSettlementId = party?.CurrentSettlement?.StringId ?? party?.BesiegerCamp?.SiegeEvent?.BesiegedSettlement?.StringId ?? ""
        };
    }

    private static string ResolvePrisonerPartyId(Hero hero)
    {
        // The captor's mobile party id, else the captor settlement's id, else "".
        return hero?.PartyBelongedToAsPrisoner?.MobileParty?.StringId ??
               hero?.PartyBelongedToAsPrisoner?.Settlement?.StringId ?? "";
    }

    private static void SendPlayerState(ClientPlayerStateDataPacket data)
    {
        // Nothing is sent when there is no client connection.
        CoopSession.Client?.SendRaw(PacketSerializer.SerializeClientPlayerStateData(data));
    }

    private static void ShowWarning(string message)
    {
        // Shows the message in red on screen and also writes it to the diagnostic log.
        InformationManager.DisplayMessage(new InformationMessage(message, Colors.Red));
        DiagnosticLog2.Report(message);
    }
}
