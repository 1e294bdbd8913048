/*
 * Mirrors the local player's workshop and caravan changes to co-op peers and applies the changes
 * peers send back. Campaign event listeners and the internal Notify methods turn local changes
 * into serialized packets. The host broadcasts those packets, while a client sends them to the
 * server. The public Handle methods apply incoming packets to the local campaign. While a remote
 * change is being applied, the shared _suppressSync flag makes the listeners return early, so that
 * change is not sent again. Every path first asks ShouldSuppressGenericSync, which lets generic
 * sync through only when no session is active or the clan mode is ScopeKind.Value2.
 */
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    /// <summary>
    /// Synchronizes world-level ownership data between co-op players:
    /// - Workshop ownership, type and warehouse changes
    /// - Caravan spawns/disbands for the local player's caravans only
    /// </summary>
    public class WorkshopCaravanSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set to true only for the duration of applying a remote packet, and reset in a finally
        /// block. Any campaign event that the local apply raises (owner change, party created or
        /// destroyed) then returns at its first check instead of re-sending the change to peers.
        /// </summary>
        private bool _suppressSync;

        /// <summary>
        /// Assigned in RegisterEvents, so it stays null until the campaign has registered this
        /// behavior.
        /// </summary>
        public static WorkshopCaravanSyncBehavior Instance { get; private set; }

        /// <summary>
        /// True only when ClanModeSyncBehavior exists and reports ScopeKind.Value1. A missing
        /// behavior counts as false.
        /// </summary>
        private static bool IsSeparateMode()
        {
            var bhv = ClanModeSyncBehavior.Instance;
            return bhv != null && bhv.CurrentMode == ScopeKind.Value1;
        }

        /// <summary>
        /// Returns false when no co-op session is active, or when the mode is Value2. In any other
        /// case it logs the surface and detail and returns true. If ClanModeSyncBehavior.Instance
        /// is null, the mode falls back to Value0, so in an active session every generic sync is
        /// suppressed.
        /// </summary>
        private static bool ShouldSuppressGenericSync(string surface, string detail = "")
        {
            if (!CoopSession.IsActive) return false;
            ScopeKind mode = ClanModeSyncBehavior.Instance?.CurrentMode ?? ScopeKind.Value0;
            if (mode == ScopeKind.Value2) return false;
            DiagnosticLog2.Log($"SuppressedGenericWorkshopCaravanSync surface={surface} mode={mode}" +
                (string.IsNullOrEmpty(detail) ? "" : " " + detail));
            return true;
        }

        /// <summary>
        /// Second gate used by the caravan paths. It suppresses only when a session is active, the
        /// mode is exactly Value2, and the caravan belongs to the local main hero. A null
        /// ClanModeSyncBehavior never suppresses here.
        /// </summary>
        private static bool ShouldSuppressSharedModeGenericCaravan(
            CaravanPartyComponent comp,
            string surface,
            string partyId)
        {
            if (!CoopSession.IsActive) return false;
            var bhv = ClanModeSyncBehavior.Instance;
            if (bhv == null || bhv.CurrentMode != ScopeKind.Value2) return false;
            if (comp.Owner != Hero.MainHero) return false;

            DiagnosticLog2.Log($"SuppressedGenericSharedModeCaravanSync surface={surface} " +
                          $"party={partyId} owner={comp.Owner?.StringId ?? "none"}");
            return true;
        }

        /// <summary>
        /// Publishes the singleton before subscribing, so later lookups through Instance find this
        /// object. The listeners are non-serialized, so they must be added again on every load,
        /// which this override does.
        /// </summary>
        public override void RegisterEvents()
        {
            Instance = this;
            CampaignEvents.WorkshopOwnerChangedEvent.AddNonSerializedListener(
                this, OnWorkshopOwnerChanged);
            CampaignEvents.WorkshopTypeChangedEvent.AddNonSerializedListener(
                this, OnWorkshopTypeChanged);
            CampaignEvents.MobilePartyCreated.AddNonSerializedListener(
                this, OnPartyCreated);
            CampaignEvents.MobilePartyDestroyed.AddNonSerializedListener(
                this, OnPartyDestroyed);
        }

        // ---- Workshop sync ----

        private void OnWorkshopOwnerChanged(Workshop ws, Hero oldOwner)
        {
            // Every listener wraps its body in try/catch and only logs exceptions, so a failed
            // send never breaks the game's event dispatch.
            try
            {
                if (_suppressSync) return;
                // An owner change matters when the local hero either gains or loses the workshop.
                // A change between two other heroes is not sent.
                if (ws.Owner != Hero.MainHero && oldOwner != Hero.MainHero) return;
                if (ShouldSuppressGenericSync("workshop-owner",
                        $"settlement={ws.Settlement?.StringId ?? "none"}")) return;

                SendWorkshopPacket(ws);
            }
            catch (Exception ex) { DiagnosticLog2.Log("OnWorkshopOwnerChanged error: " + ex.Message); }
        }

        private void OnWorkshopTypeChanged(Workshop ws)
        {
            try
            {
                if (_suppressSync) return;
                // A type change is only sent by the current owner. Unlike the owner event, there
                // is no previous-owner case here.
                if (ws.Owner != Hero.MainHero) return;
                if (ShouldSuppressGenericSync("workshop-type",
                        $"settlement={ws.Settlement?.StringId ?? "none"}")) return;

                SendWorkshopPacket(ws);
            }
            catch (Exception ex) { DiagnosticLog2.Log("OnWorkshopTypeChanged error: " + ex.Message); }
        }

        private void SendWorkshopPacket(Workshop ws)
        {
            // Checked here as well as by callers, because OnWorkshopOwnerChanged reaches this
            // method without its own session check.
            if (!CoopSession.IsActive) return;

            // A workshop is identified on the wire by its settlement plus its position in that
            // town's Workshops array. For example, the second workshop of a three-workshop town
            // gives idx 1, and the receiver reads Workshops[1]. If the workshop is not in the
            // array, IndexOf yields -1, and HandleWorkshopPacket rejects that index as out of
            // range.
            int idx = Array.IndexOf(ws.Settlement.Town.Workshops, ws);
            byte[] data = PacketSerializer.SerializeWorkshopPacket(CreateWorkshopPacket(ws, idx));

            // Same routing as every outgoing packet in this class: the host fans the packet out to
            // all peers, and a client sends it only to the server.
            if (CoopSession.IsHost)
                CoopSession.Server?.BroadcastRawReliable(data);
            else
                CoopSession.Client?.SendRaw(data);
        }

        /// <summary>
        /// Entry point for code that changes a workshop's warehouse settings directly. It reuses
        /// the full workshop packet, because that packet already carries the input flag and the
        /// stock ratio. A null workshop fails the owner check, as long as MainHero is set.
        /// </summary>
        internal void NotifyLocalWorkshopWarehousePolicyChanged(Workshop ws, string reason)
        {
            try
            {
                if (_suppressSync) return;
                if (ws?.Owner != Hero.MainHero) return;
                if (ShouldSuppressGenericSync("workshop-warehouse-policy",
                        $"reason={reason} settlement={ws.Settlement?.StringId ?? "none"}")) return;

                SendWorkshopPacket(ws);
                DiagnosticLog2.Log($"WarehousePolicyChanged role={(CoopSession.IsHost ? "host" : "client")} " +
                              $"reason={reason} settlement={ws.Settlement?.StringId ?? "none"}");
            }
            catch (Exception ex) { DiagnosticLog2.Log("NotifyLocalWorkshopWarehousePolicyChanged error: " + ex.Message); }
        }

        /// <summary>
        /// Sends the entire warehouse roster of a settlement as a snapshot, not as a delta. The
        /// receiver clears its roster and refills it from these stacks.
        /// </summary>
        internal void NotifyLocalWorkshopWarehouseRosterChanged(Settlement settlement, string reason)
        {
            try
            {
                if (_suppressSync) return;
                if (!CoopSession.IsActive) return;
                if (settlement == null) return;
                if (ShouldSuppressGenericSync("workshop-warehouse-roster",
                        $"reason={reason} settlement={settlement.StringId}")) return;
                // Only checked after the mode gate, so the suppression log entry is still written
                // for settlements where the local hero owns nothing.
                if (!HasMainHeroOwnedWorkshop(settlement)) return;

                // The roster is reached through reflection. If the private storage cannot be read,
                // the change is logged and dropped rather than thrown.
                if (!TryGetWarehouseRoster(settlement, out var roster, out string error))
                {
                    DiagnosticLog2.Log($"WarehouseRosterChanged skipped: settlement={settlement.StringId} reason={reason} error={error}");
                    return;
                }

                var pkt = new WorkshopWarehouseRosterPacket
                {
                    SettlementStringId = settlement.StringId,
                    ItemStacks = TradeStackHelpers.ToItemStacks(roster)
                };
                byte[] data = PacketSerializer.SerializeWorkshopWarehouseRoster(pkt);

                if (CoopSession.IsHost)
                    CoopSession.Server?.BroadcastRawReliable(data);
                else
                    CoopSession.Client?.SendRaw(data);

                DiagnosticLog2.Log($"WarehouseRosterChanged role={(CoopSession.IsHost ? "host" : "client")} " +
                              $"reason={reason} " +
                              $"settlement={settlement.StringId} stacks={pkt.ItemStacks.Length}");
            }
            catch (Exception ex) { DiagnosticLog2.Log("NotifyLocalWorkshopWarehouseRosterChanged error: " + ex.Message); }
        }

        /// <summary>
        /// Builds the wire form of one workshop. A missing type or owner becomes an empty string.
        /// When the warehouse behavior is absent, the input flag becomes false and the ratio
        /// becomes 0.
        /// </summary>
        private static WorkshopPacket CreateWorkshopPacket(Workshop ws, int index)
        {
            var warehouseBehavior = Campaign.Current?
                .GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
            return new WorkshopPacket
            {
                SettlementStringId = ws.Settlement.StringId,
                WorkshopIndex = index,
                WorkshopTypeStringId = ws.WorkshopType?.StringId ?? "",
                OwnerHeroStringId = ws.Owner?.StringId ?? "",
                Capital = ws.Capital,
                WarehouseInputActive = warehouseBehavior?.IsGettingInputsFromWarehouse(ws) == true,
                WarehouseStockRatio = warehouseBehavior?.GetStockProductionInWarehouseRatio(ws) ?? 0f
            };
        }

        // ---- Caravan sync ----

        private void OnPartyCreated(MobileParty party)
        {
            try
            {
                if (_suppressSync) return;
                // Cheap checks come first, so the cast and the ownership test only run for
                // caravans.
                if (!party.IsCaravan) return;

                var comp = party.PartyComponent as CaravanPartyComponent;
                if (comp == null) return;

                // Only caravans owned by the local main hero are announced. Every peer reports its
                // own caravans.
                if (comp.Owner != Hero.MainHero) return;
                if (!CoopSession.IsActive) return;
                if (ShouldSuppressGenericSync("caravan-created", $"party={party.StringId}")) return;
                if (ShouldSuppressSharedModeGenericCaravan(comp,
                        "caravan-created", party.StringId)) return;

                // The packet carries no party id. Receivers match or create caravans by owner plus
                // home settlement, and pick a land or naval template from IsNaval.
                var cpkt = new CaravanSpawnPacket
                {
                    OwnerHeroStringId     = comp.Owner.StringId,
                    HomeSettlementStringId = comp.HomeSettlement?.StringId ?? "",
                    IsElite               = comp.IsElite,
                    IsNaval               = party.HasNavalNavigationCapability,
                };
                byte[] data = PacketSerializer.SerializeCaravanSpawn(cpkt);

                if (CoopSession.IsHost)
                    CoopSession.Server?.BroadcastRawReliable(data);
                else
                    CoopSession.Client?.SendRaw(data);
            }
            catch (Exception ex) { DiagnosticLog2.Log("OnPartyCreated error: " + ex.Message); }
        }

        /// <summary>
        /// Mirrors OnPartyCreated for removal. The disband packet identifies the caravan only by
        /// owner and home settlement, so on the receiving side the first caravan matching that pair
        /// is destroyed.
        /// </summary>
        private void OnPartyDestroyed(MobileParty party, PartyBase destroyer)
        {
            try
            {
                if (_suppressSync) return;
                if (!party.IsCaravan) return;

                var comp = party.PartyComponent as CaravanPartyComponent;
                if (comp == null) return;

                if (comp.Owner != Hero.MainHero) return;
                if (!CoopSession.IsActive) return;
                if (ShouldSuppressGenericSync("caravan-destroyed", $"party={party.StringId}")) return;
                if (ShouldSuppressSharedModeGenericCaravan(comp,
                        "caravan-destroyed", party.StringId)) return;

                var cpkt = new CaravanDisbandPacket
                {
                    OwnerHeroStringId     = comp.Owner.StringId,
                    HomeSettlementStringId = comp.HomeSettlement?.StringId ?? "",
                };
                byte[] data = PacketSerializer.SerializeCaravanDisband(cpkt);

                if (CoopSession.IsHost)
                    CoopSession.Server?.BroadcastRawReliable(data);
                else
                    CoopSession.Client?.SendRaw(data);
            }
            catch (Exception ex) { DiagnosticLog2.Log("OnPartyDestroyed error: " + ex.Message); }
        }

        // ---- Incoming packet handling ----

        public void HandleWorkshopPacket(WorkshopPacket pkt)
        {
            // Incoming packets go through the same mode gate as outgoing ones. In a suppressed
            // mode, received workshop state is ignored rather than applied.
            if (ShouldSuppressGenericSync("workshop-packet",
                    $"settlement={pkt.SettlementStringId} idx={pkt.WorkshopIndex}")) return;

            var settlement = Settlement.Find(pkt.SettlementStringId);
            if (settlement?.Town == null) return;
            // Guards against a sender index of -1 (workshop not found) or against towns whose
            // workshop count differs between peers.
            if (pkt.WorkshopIndex < 0 || pkt.WorkshopIndex >= settlement.Town.Workshops.Length)
            {
                DiagnosticLog2.Log($"WorkshopIndex out of range: idx={pkt.WorkshopIndex} " +
                              $"max={settlement.Town.Workshops.Length} " +
                              $"settlement={settlement.StringId}");
                return;
            }
            var ws = settlement.Town.Workshops[pkt.WorkshopIndex];

            // The type lookup may yield null for an empty or unknown id. In that case the existing
            // workshop type is kept when the owner is changed below.
            var wsType = MBObjectManager.Instance.GetObject<WorkshopType>(pkt.WorkshopTypeStringId);
            // An empty owner id means the sender's workshop had no owner. Such packets are not
            // applied.
            if (string.IsNullOrEmpty(pkt.OwnerHeroStringId)) return;
            Hero ownerHero = HeroResolver.ResolveHero(pkt.OwnerHeroStringId, out _);
            // A hero that cannot be resolved, or that is a human player's character, is mapped to
            // the local main hero. So a workshop owned by any player becomes owned by this
            // machine's player character.
            if (ownerHero == null || ownerHero.IsHumanPlayerCharacter)
                ownerHero = Hero.MainHero;
            _suppressSync = true;
            try
            {
                // Owner, type and capital together decide whether ChangeOwnerOfWorkshop is needed.
                // The warehouse policy is compared separately, so a policy-only change skips the
                // owner change.
                bool alreadyOwned = ws.Owner == ownerHero
                    && ws.WorkshopType == wsType
                    && ws.Capital == pkt.Capital;
                bool warehousePolicyMatches = WorkshopWarehousePolicyMatches(ws, pkt);
                // Returning inside the try still runs the finally block, so _suppressSync is
                // cleared on this path too.
                if (alreadyOwned && warehousePolicyMatches)
                    return;

                var oldOwner = ws.Owner;
                if (!alreadyOwned)
                {
                    ws.ChangeOwnerOfWorkshop(ownerHero,
                        wsType ?? ws.WorkshopType,
                        pkt.Capital);
                    // Raises the owner-changed event by hand so other campaign behaviors react to
                    // the change. Because _suppressSync is true, this class's own listener ignores
                    // it and does not send it back.
                    CampaignEventDispatcher.Instance.OnWorkshopOwnerChanged(ws, oldOwner);
                }
                ApplyWorkshopWarehousePolicy(ws, pkt);
                // Runs the workshop repair routine only when the local player ended up as the
                // owner.
                if (ownerHero == Hero.MainHero)
                    WorkshopRepair.RepairWorkshops("workshop-packet");
            }
            catch (Exception ex) { DiagnosticLog2.Log("Workshop sync error: " + ex.Message); }
            finally { _suppressSync = false; }
        }

        /// <summary>
        /// Replaces the local warehouse roster of a settlement with the received snapshot. This is
        /// only done when the local hero owns a workshop there.
        /// </summary>
        public void HandleWorkshopWarehouseRoster(WorkshopWarehouseRosterPacket pkt)
        {
            if (ShouldSuppressGenericSync("workshop-warehouse-roster-packet",
                    $"settlement={pkt.SettlementStringId}")) return;

            var settlement = Settlement.Find(pkt.SettlementStringId);
            if (settlement?.Town == null) return;
            if (!HasMainHeroOwnedWorkshop(settlement))
            {
                DiagnosticLog2.Log("Warehouse roster packet ignored: no local player workshop at settlement=" + pkt.SettlementStringId);
                return;
            }
            if (!TryGetWarehouseRoster(settlement, out var roster, out string error))
            {
                DiagnosticLog2.Log($"Warehouse roster packet ignored: settlement={pkt.SettlementStringId} error={error}");
                return;
            }

            _suppressSync = true;
            try
            {
                // Clearing before adding makes the result an exact copy of the sender's stacks.
                // Without it, received items would be added on top of existing ones.
                roster.Clear();
                TradeStackHelpers.AddItems(roster, pkt.ItemStacks);
                DiagnosticLog2.Log($"Warehouse roster packet applied: settlement={pkt.SettlementStringId} stacks={(pkt.ItemStacks?.Length ?? 0)}");
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("Warehouse roster sync error: " + ex.Message);
            }
            finally
            {
                _suppressSync = false;
            }
        }

        /// <summary>
        /// Compares the local warehouse settings against the packet. The ratio uses a 0.001
        /// tolerance for float noise, so for example local 0.5 and received 0.5005 count as equal.
        /// Without the warehouse behavior it reports a match, so only owner, type and capital
        /// decide.
        /// </summary>
        private static bool WorkshopWarehousePolicyMatches(Workshop ws, WorkshopPacket pkt)
        {
            var behavior = Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
            if (behavior == null)
                return true;
            return behavior.IsGettingInputsFromWarehouse(ws) == pkt.WarehouseInputActive &&
                   Math.Abs(behavior.GetStockProductionInWarehouseRatio(ws) - pkt.WarehouseStockRatio) <= 0.001f;
        }

        /// <summary>
        /// Writes both warehouse settings unconditionally. It is a no-op when the warehouse
        /// behavior is not registered.
        /// </summary>
        private static void ApplyWorkshopWarehousePolicy(Workshop ws, WorkshopPacket pkt)
        {
            var behavior = Campaign.Current?.GetCampaignBehavior<IWorkshopWarehouseCampaignBehavior>();
            if (behavior == null)
                return;
            behavior.SetIsGettingInputsFromWarehouse(ws, pkt.WarehouseInputActive);
            behavior.SetStockProductionInWarehouseRatio(ws, pkt.WarehouseStockRatio);
        }

        /// <summary>
        /// True if any workshop in the settlement's town is owned by the local main hero. Villages,
        /// castles or an unset MainHero give false.
        /// </summary>
        private static bool HasMainHeroOwnedWorkshop(Settlement settlement)
        {
            if (settlement?.Town?.Workshops == null || Hero.MainHero == null)
                return false;
            return settlement.Town.Workshops.Any(d => d.Owner == Hero.MainHero);
        }

        /// <summary>
        /// Linear search of the settlement-to-roster pairs by reference equality on the Settlement.
        /// Pairs with a null roster are skipped, and the error text names the settlement that had
        /// none.
        /// </summary>
        private static bool TryGetWarehouseRoster(Settlement settlement, out ItemRoster roster, out string error)
        {
            roster = null;
            error = "";
            if (!TryGetWarehouseRosterEntries(out var entries, out error))
                return false;

            foreach (var entry in entries)
            {
                if (entry.Key == settlement && entry.Value != null)
                {
                    roster = entry.Value;
                    return true;
                }
            }

            error = "no warehouse roster for settlement '" + settlement.StringId + "'";
            return false;
        }

        /// <summary>
        /// Reverse lookup from a roster object back to its settlement, for callers that only hold
        /// the ItemRoster. The match is by reference, not by contents.
        /// </summary>
        internal static bool TryFindWarehouseSettlement(ItemRoster roster, out Settlement settlement, out string error)
        {
            settlement = null;
            error = "";
            if (roster == null)
            {
                error = "warehouse roster is null";
                return false;
            }
            if (!TryGetWarehouseRosterEntries(out var entries, out error))
                return false;

            foreach (var entry in entries)
            {
                if (entry.Value == roster && entry.Key != null)
                {
                    settlement = entry.Key;
                    return true;
                }
            }

            error = "warehouse roster settlement not found";
            return false;
        }

        /// <summary>
        /// Reads WorkshopsCampaignBehavior's private per-settlement roster storage through
        /// reflection. Each failure step returns a distinct error string. If the field is missing,
        /// or is not an array of Settlement/ItemRoster pairs, the 'as' cast yields null and the
        /// lookup fails softly.
        /// </summary>
        private static bool TryGetWarehouseRosterEntries(out KeyValuePair<Settlement, ItemRoster>[] entries, out string error)
        {
            entries = null;
            error = "";
            var wsBehavior = Campaign.Current?.GetCampaignBehavior<WorkshopsCampaignBehavior>();
            if (wsBehavior == null)
            {
                error = "WorkshopsCampaignBehavior not active";
                return false;
            }

            FieldInfo rosterField = typeof(WorkshopsCampaignBehavior).GetField("_warehouseRosterPerSettlement",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (rosterField == null)
            {
                error = "WorkshopsCampaignBehavior._warehouseRosterPerSettlement not found";
                return false;
            }

            entries = rosterField.GetValue(wsBehavior) as KeyValuePair<Settlement, ItemRoster>[];
            if (entries == null)
            {
                error = "warehouse roster storage unavailable";
                return false;
            }
            return true;
        }

        public void HandleCaravanSpawn(CaravanSpawnPacket pkt)
        {
            // Spawn packets come both from live creation and from full sync. So this handler has
            // to tolerate caravans that already exist locally.
            if (ShouldSuppressGenericSync("caravan-spawn-packet",
                    $"owner={pkt.OwnerHeroStringId} home={pkt.HomeSettlementStringId}")) return;

            DiagnosticLog2.Log($"HandleCaravanSpawn: owner={pkt.OwnerHeroStringId} settlement={pkt.HomeSettlementStringId}");

            Hero ownerHero = HeroResolver.ResolveHero(pkt.OwnerHeroStringId, out _);
            if (ownerHero == null || ownerHero.IsHumanPlayerCharacter)
                ownerHero = Hero.MainHero;

            // An empty or unknown home settlement id yields null. The packet is then dropped,
            // since a caravan cannot be created without a home.
            var settlement = Settlement.Find(pkt.HomeSettlementStringId);
            if (settlement == null)
            {
                DiagnosticLog2.Log("HandleCaravanSpawn: settlement not found, skipping");
                return;
            }

            // Check if local player already has a caravan with this owner+home
            var existing = System.Linq.Enumerable.FirstOrDefault(
                Campaign.Current.MobileParties, p =>
                    p.IsCaravan &&
                    (p.PartyComponent as CaravanPartyComponent)?.Owner?.StringId == ownerHero.StringId &&
                    (p.PartyComponent as CaravanPartyComponent)?.HomeSettlement?.StringId == settlement.StringId);
            // Instead of creating a duplicate, an existing caravan with the same owner and home is
            // only recorded in SyncedCaravanIds. This makes repeated full syncs idempotent for
            // matching pairs.
            if (existing != null)
            {
                DiagnosticLog2.Log($"HandleCaravanSpawn: found existing caravan {existing.StringId}, registering in SyncedCaravanIds");
                CoopSession.SyncedCaravanIds.Add(existing.StringId);
                return;
            }

            // Get naval or land template
            var templates = pkt.IsElite ? ownerHero.Culture.EliteCaravanPartyTemplates : ownerHero.Culture.CaravanPartyTemplates;
            // Prefers a template whose ShipHulls emptiness matches IsNaval, and otherwise falls
            // back to the first template. For example, with templates [land A, naval B], a naval
            // packet picks B and a land packet picks A. If only A exists, a naval packet still
            // gets A.
            var template = System.Linq.Enumerable.FirstOrDefault(templates, t =>
                (System.Linq.Enumerable.Any(t.ShipHulls) == pkt.IsNaval)) ?? System.Linq.Enumerable.FirstOrDefault(templates);
            if (template == null)
            {
                DiagnosticLog2.Log($"CaravanSpawn: no template found for culture owner={ownerHero.StringId}");
                return;
            }

            // Creating the party raises a party-created event. The flag keeps OnPartyCreated from
            // announcing this received caravan back to peers.
            _suppressSync = true;
            try
            {
                // Leader and roster are left null, and the elite flag comes from the packet.
                var caravan = CaravanPartyComponent.CreateCaravanParty(ownerHero, settlement, template, initialSpawn: false, caravanLeader: null, itemRoster: null, isElite: pkt.IsElite);
                CoopSession.SyncedCaravanIds.Add(caravan.StringId);
                DiagnosticLog2.Log($"HandleCaravanSpawn: created synced caravan {caravan.StringId}, SyncedCaravanIds.Count={CoopSession.SyncedCaravanIds.Count}");
            }
            catch (Exception ex) { DiagnosticLog2.Log("Caravan spawn error: " + ex.Message); }
            finally { _suppressSync = false; }
        }

        /// <summary>
        /// Finds the first local caravan with the packet's owner and home. If none matches, nothing
        /// happens, so a duplicate or late disband packet is harmless.
        /// </summary>
        public void HandleCaravanDisband(CaravanDisbandPacket pkt)
        {
            if (ShouldSuppressGenericSync("caravan-disband-packet",
                    $"owner={pkt.OwnerHeroStringId} home={pkt.HomeSettlementStringId}")) return;

            Hero ownerHero = HeroResolver.ResolveHero(pkt.OwnerHeroStringId, out _);
            if (ownerHero == null || ownerHero.IsHumanPlayerCharacter)
                ownerHero = Hero.MainHero;

            var party = System.Linq.Enumerable.FirstOrDefault(
                Campaign.Current.MobileParties, p =>
                    p.IsCaravan &&
                    (p.PartyComponent as CaravanPartyComponent)?.Owner?.StringId == ownerHero?.StringId &&
                    (p.PartyComponent as CaravanPartyComponent)?.HomeSettlement?.StringId == pkt.HomeSettlementStringId);

            if (party == null) return;

            // The id is removed from SyncedCaravanIds before destruction, so it is gone even if
            // DestroyPartyAction throws.
            CoopSession.SyncedCaravanIds.Remove(party.StringId);
            _suppressSync = true;
            // The destroyer is null because no local party caused the disband. The flag stops
            // OnPartyDestroyed from re-sending it.
            try { TaleWorlds.CampaignSystem.Actions.DestroyPartyAction.Apply(null, party); }
            catch (Exception ex) { DiagnosticLog2.Log("Caravan disband error: " + ex.Message); }
            finally { _suppressSync = false; }
        }

        /// <summary>Broadcast the host's workshop and caravan state to all peers.</summary>
        public void SendFullSync()
        {
            // Only the host sends full syncs. A client calling this does nothing.
            if (!CoopSession.IsHost) return;
            if (ShouldSuppressGenericSync("full-sync")) return;
            // Collects every workshop owned by the host's main hero along with its array index.
            // All of them go out in one full-sync packet instead of one packet per workshop.
            var packets = new System.Collections.Generic.List<WorkshopPacket>();
            foreach (var settlement in Settlement.All)
            {
                if (settlement.Town == null) continue;
                for (int i = 0; i < settlement.Town.Workshops.Length; ++i)
                {
                    var ws = settlement.Town.Workshops[i];
                    if (ws.Owner == Hero.MainHero)
                        packets.Add(CreateWorkshopPacket(ws, i));
                }
            }
            if (packets.Count > 0)
            {
                var wpkt = new WorkshopFullSyncPacket { Workshops = packets.ToArray() };
                byte[] data = PacketSerializer.SerializeWorkshopFullSync(wpkt);
                CoopSession.Server?.BroadcastRawReliable(data);
                // After the workshop packet, each listed settlement's warehouse roster is sent as
                // well. This runs once per entry, so a town where the host owns two workshops has
                // its roster sent twice.
                foreach (var p in packets)
                {
                    var s = Settlement.Find(p.SettlementStringId);
                    if (s != null)
                        NotifyLocalWorkshopWarehouseRosterChanged(s, "full-sync");
                }
            }

            // Send all caravan snapshots via spawn packets
            foreach (var party in Campaign.Current.MobileParties)
            {
                var comp = party.PartyComponent as CaravanPartyComponent;
                if (comp == null) continue;
                if (comp.Owner != Hero.MainHero) continue;
                if (ShouldSuppressSharedModeGenericCaravan(comp,
                        "full-sync-caravan", party.StringId)) continue;
                var cpkt = new CaravanSpawnPacket
                {
                    OwnerHeroStringId     = comp.Owner.StringId,
                    HomeSettlementStringId = comp.HomeSettlement?.StringId ?? "",
                    IsElite               = comp.IsElite,
                    IsNaval               = party.HasNavalNavigationCapability,
                };
                byte[] cdata = PacketSerializer.SerializeCaravanSpawn(cpkt);
                CoopSession.Server?.BroadcastRawReliable(cdata);
            }
        }

        /// <summary>
        /// Same content as SendFullSync's workshop and caravan parts, but sent to a single peer. It
        /// uses the send variant that bypasses the battle gate, and it logs how many caravan
        /// packets the server accepted.
        /// </summary>
        public void SendFullSyncToPeerBypassBattleGate(int peerId, string reason)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null) return;
            if (ShouldSuppressGenericSync("spectator-full-sync")) return;

            var packets = new System.Collections.Generic.List<WorkshopPacket>();
            foreach (var settlement in Settlement.All)
            {
                if (settlement.Town == null) continue;
                for (int i = 0; i < settlement.Town.Workshops.Length; ++i)
                {
                    var ws = settlement.Town.Workshops[i];
                    if (ws.Owner == Hero.MainHero)
                        packets.Add(CreateWorkshopPacket(ws, i));
                }
            }

            if (packets.Count > 0)
            {
                var wpkt = new WorkshopFullSyncPacket { Workshops = packets.ToArray() };
                // The send call reports per packet whether it went out. For workshops, that result
                // is only logged.
                bool sent = CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(
                    peerId,
                    PacketSerializer.SerializeWorkshopFullSync(wpkt));
                DiagnosticLog2.Log($"[BT SPECTATOR SYNC] Workshop full sync targetPeer={peerId} sent={sent} " +
                              $"count={packets.Count} reason={reason}");
            }

            int caravanSent = 0;
            foreach (var party in Campaign.Current.MobileParties)
            {
                var comp = party.PartyComponent as CaravanPartyComponent;
                if (comp == null) continue;
                if (comp.Owner != Hero.MainHero) continue;
                if (ShouldSuppressSharedModeGenericCaravan(comp,
                        "spectator-full-sync-caravan", party.StringId)) continue;
                var cpkt = new CaravanSpawnPacket
                {
                    OwnerHeroStringId = comp.Owner.StringId,
                    HomeSettlementStringId = comp.HomeSettlement?.StringId ?? "",
                    IsElite = comp.IsElite,
                    IsNaval = party.HasNavalNavigationCapability,
                };
                if (CoopSession.Server.SendToPeerReliableOrderedBypassBattleGate(
                        peerId,
                        PacketSerializer.SerializeCaravanSpawn(cpkt)))
                {
                    // Counts only the caravan packets the server accepted for this peer.
                    caravanSent++;
                }
            }

            DiagnosticLog2.Log($"[BT SPECTATOR SYNC] Caravan full sync targetPeer={peerId} sent={caravanSent} " +
                          $"reason={reason}");
        }

        /// <summary>
        /// Applies a caravan finance packet. When IsSeparateMode is true, only a client processes
        /// it.
        /// </summary>
        public void HandleCaravanIncome(CaravanIncomePacket pkt)
        {
            if (IsSeparateMode() && !CoopSession.IsClient) return;
            DiagnosticLog2.Log($"HandleCaravanFinance: received delta={pkt.Gold} syncId={pkt.WorldPartySyncId} " +
                          $"income={pkt.Income} expense={pkt.Expense} ownerIncome={pkt.OwnerIncome} " +
                          $"wage={pkt.Wage} snapshot={(pkt.IsSnapshot ? 1 : 0)} " +
                          $"MainHero={Hero.MainHero?.StringId}");

            // On a client, any packet bound to a world party id goes to the finance cache, and
            // gold is not touched here.
            if (CoopSession.IsClient && pkt.WorldPartySyncId != 0UL)
            {
                CaravanFinanceCache.ApplyCaravanFinance(pkt);
                return;
            }

            // Packets without a party id are dropped on every role.
            if (pkt.WorldPartySyncId == 0UL)
            {
                DiagnosticLog2.Log("[FINANCE] Ignored bare caravan income packet; owner-local caravan split is disabled");
                return;
            }

            // What remains is a packet with a party id received while not a client. A nonzero
            // amount is added straight to the main hero's gold. For example, Gold=150 with sync id
            // 42 on the host adds 150 gold.
            if (pkt.Gold == 0 || Hero.MainHero == null) return;
            Hero.MainHero.ChangeHeroGold(pkt.Gold);
        }

        /// <summary>
        /// Nothing is saved with the campaign. Workshop and caravan state is rebuilt from live
        /// packets and full syncs on each session.
        /// </summary>
        public override void SyncData(IDataStore dataStore) { }
    }
}
