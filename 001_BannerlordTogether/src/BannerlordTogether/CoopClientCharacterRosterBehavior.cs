/*
 * Keeps a campaign's client character roster in memory and saves it as one Base64 string under a
 * fixed key. The roster is loaded lazily on first use: it is decoded from the saved string or, if
 * that fails, built from the data held by the older hero-data and player-state behaviors. Each
 * successful change re-encodes the roster through PersistRoster, so the saved string tracks the
 * in-memory roster before the next save. Writes made while no slot is active first select
 * "slot-0".
 */
using System;
using System.Collections.Generic;
using Authority;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;
using SandBox.View.Map;
using Steamworks;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.Core;
using TaleWorlds.GauntletUI;
using TaleWorlds.GauntletUI.PrefabSystem;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;
using HarmonyLib;
using UIKeyHelper = TaleWorlds.InputSystem.Key;
using UIInputKey = TaleWorlds.InputSystem.InputKey;

namespace BannerlordTogether
{
    public class CoopClientCharacterRosterBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Key under which SyncData reads and writes the encoded roster string.
        /// </summary>
        private const string SaveKey = "bt_client_character_roster_v1";
        /// <summary>
        /// Only this string goes to the data store, so it must be re-encoded from _roster whenever
        /// _roster changes.
        /// </summary>
        private string _rosterBase64 = "";
        /// <summary>
        /// Decoded cache; it is null until EnsureRoster first runs and again after each SyncData.
        /// </summary>
        private ClientRoster _roster;

        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
            // SyncData runs for both save and load, so any in-memory roster is encoded first so
            // that pending changes reach the store.
            if (_roster != null)
            {
                _rosterBase64 = RosterSaveCodec.EncodeSaveRoster(_roster);
            }

            dataStore.SyncData(SaveKey, ref _rosterBase64);
            // Dropping the cache makes the next access decode the string the store just synced,
            // which on load is the loaded value.
            _roster = null;
        }

        internal string ActiveSlotId => EnsureRoster().ActiveSlotId;

        internal SlotSummary[] ListSummaries(
            IReadOnlyDictionary<string, int> locksBySlotId = null)
        {
            return EnsureRoster().ListSummaries(locksBySlotId);
        }

        internal bool TrySelectActiveSlot(
            string slotId,
            IReadOnlyDictionary<string, int> locksBySlotId,
            int requestingPeerId,
            out string reason)
        {
            // ClientRoster applies the lock map and requesting peer; the roster is re-encoded only
            // when selection succeeds.
            var selected = EnsureRoster().TrySelectActiveSlot(slotId, locksBySlotId, requestingPeerId, out reason);
            if (selected)
            {
                PersistRoster();
            }

            return selected;
        }

        internal bool TryMarkPendingCreation(string slotId)
        {
            var marked = EnsureRoster().TryMarkPendingCreation(slotId);
            if (marked)
            {
                PersistRoster();
            }

            return marked;
        }

        internal bool TryClearPendingCreation(string slotId)
        {
            var cleared = EnsureRoster().TryClearPendingCreation(slotId);
            if (cleared)
            {
                PersistRoster();
            }

            return cleared;
        }

        internal bool HasActiveHeroData()
        {
            return TryGetActiveSlot(out var slot) && slot.HasHeroData();
        }

        internal bool TryGetActiveHeroData(out HeroCreationDataPacket data)
        {
            data = default(HeroCreationDataPacket);
            // A blank or whitespace-only payload counts as no hero data.
            if (!TryGetActiveSlot(out var slot) || string.IsNullOrWhiteSpace(slot.HeroData))
            {
                return false;
            }

            // Decode failures are logged and reported as false instead of thrown, so a corrupt
            // slot reads as having no hero.
            try
            {
                data = PacketSerializer.DeserializeHeroCreationData(Convert.FromBase64String(slot.HeroData));
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Print($"[CLIENT ROSTER] Hero decode failed slot={slot.SlotId} len={slot.HeroData.Length} " +
                    $"error={ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        internal void SetActiveHeroData(HeroCreationDataPacket data)
        {
            var roster = EnsureRoster();
            // Picks a slot to write to even when none has been chosen yet.
            var slotId = EnsureActiveSlotForWrite(roster);
            if (roster.TrySetHeroData(slotId, data))
            {
                PersistRoster();
            }
        }

        internal bool HasUsableActivePlayerState()
        {
            return TryGetActivePlayerState(out _);
        }

        internal bool TryGetActivePlayerState(out ClientPlayerStateDataPacket data)
        {
            data = default(ClientPlayerStateDataPacket);
            if (!TryGetActiveSlot(out var slot))
            {
                return false;
            }

            // TryRestoreUsable decides whether the stored state can be used; state that fails its
            // checks is reported as false.
            return PlayerStateRestorer.TryRestoreUsable(slot.PlayerState, out data);
        }

        internal bool TryGetActivePlayerStateForPreflight(out ClientPlayerStateDataPacket data)
        {
            data = default(ClientPlayerStateDataPacket);
            if (!TryGetActiveSlot(out var slot))
            {
                return false;
            }

            // The preflight variant also receives the slot's unsafe state alongside the normal
            // one.
            return PlayerStateRestorer.TryRestorePreflight(
                slot.PlayerState,
                slot.UnsafePlayerState,
                out data);
        }

        internal bool IsActiveRestoreSuppressed()
        {
            return TryGetActiveSlot(out var slot) && slot.RestoreSuppressed;
        }

        internal void SetActivePlayerState(ClientPlayerStateDataPacket data)
        {
            var roster = EnsureRoster();
            var slotId = EnsureActiveSlotForWrite(roster);
            if (roster.TrySetPlayerState(slotId, data))
            {
                PersistRoster();
            }
        }

        internal void MarkActiveRestoreSuppressed()
        {
            var roster = EnsureRoster();
            var slotId = EnsureActiveSlotForWrite(roster);
            // The flag is set directly on the slot object, so PersistRoster is needed to carry the
            // change into the saved string.
            if (roster.TryGetSlot(slotId, out var slot))
            {
                slot.RestoreSuppressed = true;
                PersistRoster();
            }
        }

        private bool TryGetActiveSlot(out RosterSlot slot)
        {
            return EnsureRoster().TryGetActiveSlot(out slot);
        }

        private ClientRoster EnsureRoster()
        {
            if (_roster != null)
            {
                return _roster;
            }

            // A decodable saved roster takes priority over any legacy data.
            if (RosterSaveCodec.TryDecodeRoster(_rosterBase64, out var roster))
            {
                _roster = roster;
                return _roster;
            }

            // Campaign.Current or either behavior may be missing; the ?? "" and == true checks
            // turn that into empty strings and false.
            var legacyHeroBehavior = Campaign.Current?.GetCampaignBehavior<CoopClientHeroDataBehavior>();
            var legacyStateBehavior = Campaign.Current?.GetCampaignBehavior<CoopClientPlayerStateBehavior>();
            _roster = ClientRoster.FromLegacy(
                legacyHeroBehavior?.LegacyHeroDataBase64 ?? "",
                legacyStateBehavior?.LegacyPlayerStateBase64 ?? "",
                legacyStateBehavior?.LegacyUnsafePlayerStateBase64 ?? "",
                legacyStateBehavior?.LegacyRestoreSuppressedForCurrentCapture == true);
            // Encoding the migrated roster at once means later loads decode it instead of
            // importing the legacy data again.
            PersistRoster();
            return _roster;
        }

        private static string EnsureActiveSlotForWrite(ClientRoster roster)
        {
            if (!string.IsNullOrWhiteSpace(roster.ActiveSlotId))
            {
                return roster.ActiveSlotId;
            }

            // Fallback selection of "slot-0" with no locks and requester -1; the result and reason
            // are discarded, so the returned id can still be blank if selection fails.
            roster.TrySelectActiveSlot(
                "slot-0",
                locksBySlotId: null,
                requesterId: -1,
                out _);
            return roster.ActiveSlotId;
        }

        private void PersistRoster()
        {
            // If the roster was never loaded, the existing string is left unchanged.
            if (_roster != null)
            {
                _rosterBase64 = RosterSaveCodec.EncodeSaveRoster(_roster);
            }
        }
    }
}
