/*
 * Runs the co-op flow for caravans that a client asks the host to create and disband, plus the
 * finance reports the host sends for those caravans. On a client, a create request is checked
 * locally, the gold is paid to the home settlement at once, and a packet is sent. The host then
 * resolves an owner, a party template and a leader proxy hero, creates the caravan and broadcasts
 * a result, and a rejected result makes the client refund the gold. Disband uses a pending set on
 * the client and a notification back from the host. In ScopeKind.Value1 and Value2 modes the host
 * also sends finance packets for caravans whose metadata mode is LayerKind.Value2: hourly
 * snapshots, plus income and expense deltas limited to one per kind per caravan per campaign day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Marriage;
using BannerlordTogether.Network;
using BannerlordTogether.Packets;
using Diagnostics;
using TestCommands;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether
{
    /// <summary>
    /// Client is the caravan owner/merchant; host is the authoritative server.
    /// The client sends an intent and pays locally. The host creates the real
    /// world caravan under the client clan.
    /// </summary>
    public class ClientCaravanCreationBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Set by RegisterEvents, so it points at whichever instance registered events most
        /// recently.
        /// </summary>
        public static ClientCaravanCreationBehavior Instance { get; private set; }

        /// <summary>
        /// Shared request counter. It is pre-incremented before use, so the first request after a
        /// reset gets id 1.
        /// </summary>
        private static uint _nextRequestId;
        /// <summary>
        /// Client side: sync ids of disband requests sent and not yet answered by a host
        /// notification. A second disband attempt for the same caravan is not resent while its id
        /// is here.
        /// </summary>
        private static readonly HashSet<ulong> _pendingDisbandRequestSyncIds = new();
        /// <summary>
        /// Host side: proxy heroes keyed by the client's leader hero id, so later requests naming
        /// the same leader reuse one living proxy. This map is only in memory and is cleared by
        /// ResetRuntimeState.
        /// </summary>
        private static readonly Dictionary<string, Hero> LeaderProxiesByClientLeaderId = new();
        /// <summary>
        /// Holds keys of the form day|syncId|kind for finance deltas already broadcast. Pruning
        /// keeps only today's and yesterday's keys.
        /// </summary>
        private static readonly HashSet<string> SentDailyFinanceDeltaKeys = new();
        /// <summary>
        /// Snapshot text that goes through the save. The host rebuilds it on each save, and after a
        /// load it holds the saved value until it is applied.
        /// </summary>
        private string _persistedClientCaravanMetadata = "";
        /// <summary>
        /// Cleared on load and set once the snapshot has been applied or was found empty, so the
        /// apply runs at most once per load.
        /// </summary>
        private bool _persistentMetadataRestored;

        public override void RegisterEvents()
        {
            Instance = this;

            // Only the host subscribes to the per-tick and hourly events, so metadata restore and
            // finance snapshots never run on a client.
            if (CoopSession.IsHost)
            {
                CampaignEvents.TickEvent.AddNonSerializedListener(this, OnTick);
                CampaignEvents.HourlyTickEvent.AddNonSerializedListener(
                    this, () => OnHourlyTick());
            }
        }

        public override void SyncData(IDataStore dataStore)
        {
            // The host rebuilds the snapshot just before it is written. On a client the field is
            // written as it stands.
            if (dataStore.IsSaving && CoopSession.IsHost)
                _persistedClientCaravanMetadata = PartyLookup.BuildClientCaravanMetadataSnapshot();

            // Existing saves store the metadata under this key, so renaming it would lose their
            // caravan metadata.
            dataStore.SyncData("bt_client_caravan_metadata_v1", ref _persistedClientCaravanMetadata);

            if (dataStore.IsLoading)
                _persistentMetadataRestored = false;
        }

        /// <summary>
        /// Applies the saved snapshot once per load, on the host only. If the map scene is not
        /// ready yet it returns without setting the flag, so the next tick tries again.
        /// </summary>
        internal void RestorePersistentMetadataIfNeeded(string source)
        {
            if (_persistentMetadataRestored || !CoopSession.IsHost)
                return;

            // An empty or whitespace snapshot has nothing to apply, so it is marked done straight
            // away.
            if (string.IsNullOrWhiteSpace(_persistedClientCaravanMetadata)) { _persistentMetadataRestored = true; return; }
            // The flag is deliberately left unset here, so the restore is retried on a later tick.
            if (Campaign.Current?.MapSceneWrapper == null) return;

            PartyLookup.ApplyClientCaravanMetadataSnapshot(_persistedClientCaravanMetadata, source);
            _persistentMetadataRestored = true;
        }

        private void OnTick(float dt)
        {
            // Runs on every host tick but does nothing once the restore flag is set.
            RestorePersistentMetadataIfNeeded("host-tick");
        }

        /// <summary>
        /// Client-only gate. If ClanModeSyncBehavior has no instance, the mode falls back to
        /// ScopeKind.Value0, which is not a supported mode.
        /// </summary>
        internal static bool IsClientCaravanIntentSupported()
        {
            return CoopSession.IsClient
                && CoopSession.IsActive
                && IsSupportedClientCaravanMode(ClanModeSyncBehavior.Instance?.CurrentMode
                    ?? ScopeKind.Value0);
        }

        /// <summary>
        /// Client entry point for creating a caravan. It returns false with no side effects if the
        /// mode is unsupported, any context is missing, or gold is short. On success the gold is
        /// paid before the packet is sent, and the host's reject packet is what refunds it.
        /// </summary>
        internal static bool TrySendClientCaravanIntent(
            CharacterObject leader,
            Settlement settlement,
            PartyTemplateObject template,
            bool isElite,
            bool isNaval,
            int goldCost)
        {
            if (!IsClientCaravanIntentSupported())
                return false;

            if (leader?.HeroObject == null
                || settlement == null
                || template == null)
            {
                DiagnosticLog2.LogToFile("[CLIENT CARAVAN] IntentRejectedLocal " +
                          "reason=missing-context " +
                          $"leader={leader?.StringId ?? "none"} " +
                          $"settlement={settlement?.StringId ?? "none"} " +
                          $"template={template?.StringId ?? "none"}");
                return false;
            }

            // Hero.MainHero is the client's own hero in this process. Example: with 900 gold and a
            // cost of 1000 the request is rejected locally and nothing is sent.
            if (Hero.MainHero == null
                || Hero.MainHero.Gold < goldCost)
            {
                DiagnosticLog2.LogToFile($"[CLIENT CARAVAN] IntentRejectedLocal " +
                          $"reason=gold heroGold={Hero.MainHero?.Gold ?? 0} " +
                          $"cost={goldCost}");
                return false;
            }

            // The id travels in the request and comes back in the result, which lets the two be
            // matched in the logs.
            uint requestId = ++_nextRequestId;
            var packet = new ClientCaravanCreateRequestPacket
            {
                RequestId = requestId,
                HomeSettlementId = settlement.StringId,
                TemplateStringId = template.StringId,
                LeaderHeroId = leader.HeroObject.StringId,
                LeaderCharacterId = leader.StringId,
                LeaderName = leader.Name?.ToString()
                             ?? leader.HeroObject.Name?.ToString()
                             ?? leader.StringId,
                LeaderCultureId = leader.Culture?.StringId ?? "",
                LeaderIsFemale = leader.IsFemale,
                IsElite = isElite,
                IsNaval = isNaval,
                GoldCost = goldCost
            };

            // Keep local gold accounting immediate. The host is authoritative
            // for existence/position; if it rejects, the reject packet refunds.
            GiveGoldAction.ApplyForCharacterToSettlement(
                Hero.MainHero,
                settlement,
                goldCost,
                false);

            CoopSession.Client?.SendRaw(
                PacketSerializer.SerializeClientCaravanCreateRequest(packet));

            // The mode is read again here only for the log line.
            var mode = ClanModeSyncBehavior.Instance?.CurrentMode
                       ?? ScopeKind.Value0;
            DiagnosticLog2.LogToFile($"[CLIENT CARAVAN] ClientCaravanIntent " +
                      $"request={requestId} mode={mode} " +
                      $"leader={packet.LeaderHeroId} " +
                      $"leaderChar={packet.LeaderCharacterId} " +
                      $"home={packet.HomeSettlementId} " +
                      $"template={packet.TemplateStringId} " +
                      $"elite={isElite} naval={isNaval} cost={goldCost}");

            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Caravan request sent to host.",
                Colors.Cyan));
            return true;
        }

        /// <summary>
        /// Client-side disband intercept. It returns false when the request should not be routed to
        /// the host. It returns true once a request has been sent or is already pending for this
        /// caravan.
        /// </summary>
        internal static bool TryRequestClientCaravanDisband(
            MobileParty party,
            string reason)
        {
            // While this flag is set, every disband passes through without being routed to the
            // host.
            if (SuppressDisbandIntercept)
                return false;

            if (!IsClientCaravanIntentSupported())
                return false;

            if (party == null
                || !party.IsActive
                || !party.IsCaravan)
                return false;

            // Only parties registered as WorldPartyKind.Caravan qualify. The registry supplies the
            // sync id that the host uses to find the party.
            if (!WorldPartyRegistry.TryGetRegisteredParty(party, out var syncId, out var kind)
                || kind != WorldPartyKind.Caravan)
                return false;

            if (CoopSession.Client == null)
            {
                DiagnosticLog2.LogToFile("[CLIENT CARAVAN] ClientDisbandIntent " +
                          "result=not-sent reason=no-client " +
                          $"party={party.StringId} syncId={syncId} requestReason={reason}");
                return false;
            }

            var packet = new ClientCaravanDisbandRequestPacket
            {
                WorldPartySyncId = syncId,
                Reason = reason ?? ""
            };
            // If Add returns false, a request for this sync id is already pending. True is
            // returned without sending again, so repeated attempts produce one packet until the
            // host replies.
            if (!_pendingDisbandRequestSyncIds.Add(packet.WorldPartySyncId))
            {
                DiagnosticLog2.LogToFile("[CLIENT CARAVAN] ClientDisbandIntent " +
                          $"result=already-pending party={party.StringId} syncId={syncId} reason={reason}");
                return true;
            }

            CoopSession.Client.SendRaw(
                PacketSerializer.SerializeClientCaravanDisbandRequest(packet));
            DiagnosticLog2.LogToFile("[CLIENT CARAVAN] ClientDisbandIntent " +
                      $"result=sent party={party.StringId} syncId={syncId} reason={reason}");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Caravan disband request sent to host.",
                Colors.Cyan));
            return true;
        }

        /// <summary>
        /// Host handler for a client's create request. Each missing piece rejects with its own
        /// reason code, and Reject broadcasts a result that makes the client refund the gold. Any
        /// exception thrown inside the try block is also turned into a reject, with the exception
        /// type name as the reason.
        /// </summary>
        public void HandleClientCaravanCreateRequest(
            ClientCaravanCreateRequestPacket packet)
        {
            if (!CoopSession.IsHost) return;

            try
            {
                var mode = ClanModeSyncBehavior.Instance?.CurrentMode
                           ?? ScopeKind.Value0;
                // The mode is checked on the host as well, because the host's mode can differ from
                // what the client saw when it sent the request.
                if (!IsSupportedClientCaravanMode(mode))
                {
                    Reject(packet, $"mode-not-supported:{mode}");
                    return;
                }

                var settlement = Settlement.Find(packet.HomeSettlementId);
                if (settlement == null)
                {
                    Reject(packet, "settlement-missing");
                    return;
                }

                // The owner is the remote ghost hero or the remote clan leader. The path taken is
                // added to the reject reason so a failed lookup can be traced.
                var remoteOwner = ResolveRemoteClientOwner(
                    mode,
                    out var ownerResolutionPath);
                if (remoteOwner?.Clan == null)
                {
                    Reject(packet, "remote-owner-missing:" +
                                   ownerResolutionPath);
                    return;
                }

                // Uses the template id from the packet if it resolves, otherwise picks a random
                // caravan template from the settlement's culture.
                var template = ResolveTemplate(packet, settlement);
                if (template == null)
                {
                    Reject(packet, "template-missing");
                    return;
                }

                var nativeClan = ResolveClientCaravanNativeClan(
                    mode,
                    remoteOwner);
                if (nativeClan == null)
                {
                    Reject(packet, $"native-clan-missing:{mode}");
                    return;
                }

                // In ScopeKind.Value2 the proxy joins the clan returned by
                // RemoteClanSync.FindRemoteClan when one is found. In other modes it joins the
                // owner's clan.
                var leaderProxyClan = ResolveClientCaravanLeaderProxyClan(
                    mode,
                    remoteOwner.Clan);
                var leaderProxy = ResolveOrCreateLeaderProxy(packet, leaderProxyClan);
                if (leaderProxy == null)
                {
                    Reject(packet, "leader-missing");
                    return;
                }

                // Ownership details are recorded immediately before CreateCaravanParty, with no
                // other creation in between.
                PartyLookup.RecordClientCaravanOwnershipForNextCreate(
                    remoteOwner,
                    settlement.StringId,
                    packet.LeaderHeroId,
                    packet.RequestId,
                    packet.GoldCost);
                // The caravan is created with remoteOwner as owner and the proxy hero as leader.
                var caravan = CaravanPartyComponent.CreateCaravanParty(
                    remoteOwner,
                    settlement,
                    template,
                    false,
                    leaderProxy,
                    null,
                    packet.IsElite);

                // In ScopeKind.Value2 the caravan's ActualClan is overwritten with the owner's
                // clan.
                if (mode == ScopeKind.Value2 &&
                    nativeClan != null)
                {
                    caravan.ActualClan = nativeClan;
                }

                // The result of this call is discarded.
                PartyLookup.TryGetClientCaravanMetadata(
                    caravan,
                    out _);

                WorldPartySyncBehavior.Instance?.SendPartyUpsert(
                    caravan,
                    "client-caravan-create");

                // If the identity lookup fails, syncId stays 0 and the result below is still sent
                // as accepted.
                ulong syncId = 0;
                WorldPartyKind kind = WorldPartyKind.None;
                WorldPartySyncBehavior.TryGetWorldPartyIdentity(caravan, out syncId, out kind);

                // The result is broadcast to every client. Each client acts on it through
                // HandleClientCaravanCreateResult.
                CoopSession.Server?.BroadcastRawReliable(
                    PacketSerializer.SerializeClientCaravanCreateResult(
                        new ClientCaravanCreateResultPacket
                        {
                            RequestId = packet.RequestId,
                            Accepted = true,
                            WorldPartySyncId = syncId,
                            HomeSettlementId = settlement.StringId,
                            GoldCost = packet.GoldCost,
                            Reason = "created"
                        }));

                DiagnosticLog2.LogToFile($"[CLIENT CARAVAN] HostClientCaravanCreate " +
                          $"request={packet.RequestId} result=created " +
                          $"mode={mode} syncId={syncId} party={caravan.StringId} " +
                          $"owner={remoteOwner.StringId} remoteClan={remoteOwner.Clan.StringId} " +
                          $"nativeClan={nativeClan.StringId} actualClan={caravan.ActualClan?.StringId ?? "none"} " +
                          $"leaderProxy={leaderProxy.StringId} clientLeader={packet.LeaderHeroId} " +
                          $"home={settlement.StringId}");
                // Sends the first finance snapshot. It only goes out if the new caravan's metadata
                // mode is LayerKind.Value2.
                SendSeparateModeClientCaravanFinanceSnapshot(caravan, remoteOwner.Clan, "create");
            }
            catch (Exception e)
            {
                Reject(packet, "exception:" + e.GetType().Name);
                DiagnosticLog2.LogToFile($"[CLIENT CARAVAN] HostClientCaravanCreate " +
                          $"exception request={packet.RequestId} ex={e}");
            }
        }

        /// <summary>
        /// Client handler for a create result. An accepted result is only logged. A rejected result
        /// pays GoldCost from the home settlement back to MainHero; the refund is skipped if the
        /// settlement is not found or the cost is zero or less.
        /// </summary>
        public void HandleClientCaravanCreateResult(
            ClientCaravanCreateResultPacket packet)
        {
            if (!CoopSession.IsClient)
                return;

            if (packet.Accepted)
            {
                DiagnosticLog2.LogToFile($"[CLIENT CARAVAN] ClientCaravanAccepted " +
                          $"request={packet.RequestId} syncId={packet.WorldPartySyncId} " +
                          $"reason={packet.Reason}");
                return;
            }

            var settlement = Settlement.Find(packet.HomeSettlementId);
            if (settlement != null && Hero.MainHero != null && packet.GoldCost > 0)
            {
                GiveGoldAction.ApplyForSettlementToCharacter(
                    settlement,
                    Hero.MainHero,
                    packet.GoldCost,
                    false);
            }

            DiagnosticLog2.LogToFile($"[CLIENT CARAVAN] ClientCaravanRejected " +
                      $"request={packet.RequestId} reason={packet.Reason} " +
                      $"refunded={packet.GoldCost}");
            InformationManager.DisplayMessage(new InformationMessage(
                "[BT] Host could not create the caravan. Gold was refunded.",
                Colors.Yellow));
        }

        /// <summary>
        /// Host handler for a disband request. A notification is sent whatever the outcome, so the
        /// client's pending entry always gets cleared.
        /// </summary>
        public void HandleClientCaravanDisbandRequest(
            ClientCaravanDisbandRequestPacket packet)
        {
            if (!CoopSession.IsHost)
                return;

            TryDisbandHostClientCaravan(
                packet.WorldPartySyncId,
                packet.Reason,
                sendNotification: true,
                out _);
        }

        /// <summary>
        /// Same disband path, used for shared-clan cleanup, and it also broadcasts the
        /// notification.
        /// </summary>
        internal bool TryDisbandHostClientCaravanForSharedClanCleanup(
            ulong worldPartySyncId,
            string reason,
            out string resultReason)
        {
            return TryDisbandHostClientCaravan(
                worldPartySyncId,
                reason,
                sendNotification: true,
                out resultReason);
        }

        /// <summary>
        /// Resolves the sync id to a registry entry, then to a live party by StringId, and then
        /// checks that it is a client caravan. Each failure sets a "rejected:..." reason. On
        /// success the party is destroyed and the reason becomes "destroyed:" followed by the
        /// request reason.
        /// </summary>
        private bool TryDisbandHostClientCaravan(
            ulong worldPartySyncId,
            string reason,
            bool sendNotification,
            out string resultReason)
        {
            resultReason = "";
            if (!WorldPartyRegistry.TryGetEntry(worldPartySyncId, out var entry))
            {
                resultReason = "rejected:not-found";
                if (sendNotification)
                    SendDisbandNotification(worldPartySyncId, resultReason, "");
                DiagnosticLog2.LogToFile("[CLIENT CARAVAN] HostDisbandRequest " +
                          $"result=rejected reason=not-found syncId={worldPartySyncId} requestReason={reason}");
                return false;
            }

            if (entry.Kind != WorldPartyKind.Caravan)
            {
                resultReason = "rejected:not-caravan";
                if (sendNotification)
                    SendDisbandNotification(worldPartySyncId, resultReason, "");
                DiagnosticLog2.LogToFile("[CLIENT CARAVAN] HostDisbandRequest " +
                          $"result=rejected reason=not-caravan syncId={worldPartySyncId} " +
                          $"kind={entry.Kind} requestReason={reason}");
                return false;
            }

            // Linear scan of every mobile party, matching on the string id stored in the registry
            // entry.
            var party = MobileParty.All.FirstOrDefault(p =>
                p.StringId == entry.PartyId);
            if (party == null || !party.IsActive)
            {
                resultReason = "rejected:party-missing";
                if (sendNotification)
                    SendDisbandNotification(worldPartySyncId, resultReason, "");
                DiagnosticLog2.LogToFile("[CLIENT CARAVAN] HostDisbandRequest " +
                          $"result=rejected reason=party-missing syncId={worldPartySyncId} requestReason={reason}");
                return false;
            }

            if (!PartyLookup.IsClientCaravanParty(party))
            {
                resultReason = "rejected:not-client-caravan";
                if (sendNotification)
                    SendDisbandNotification(worldPartySyncId, resultReason, party.LeaderHero?.StringId ?? "");
                DiagnosticLog2.LogToFile("[CLIENT CARAVAN] HostDisbandRequest " +
                          $"result=rejected reason=not-client-caravan syncId={worldPartySyncId} " +
                          $"party={party.StringId} requestReason={reason}");
                return false;
            }

            DiagnosticLog2.LogToFile($"[CLIENT CARAVAN] HostDisbandRequest result=accepted syncId={worldPartySyncId} " +
                      $"party={party.StringId} reason={reason}");
            // The leader id is read before DestroyPartyAction runs, so the notification can carry
            // it.
            var leader = party.LeaderHero?.StringId ?? "";
            DestroyPartyAction.Apply(null, party);
            resultReason = "destroyed:" + reason;
            if (sendNotification)
                SendDisbandNotification(worldPartySyncId, resultReason, leader);
            return true;
        }

        /// <summary>
        /// Client handler for a disband notification. The pending id is removed for any outcome, so
        /// a later disband of the same caravan can be sent again. Only reasons starting with
        /// "rejected:" are shown to the player.
        /// </summary>
        public void HandleClientCaravanDisbandNotification(
            ClientCaravanDisbandNotificationPacket packet)
        {
            if (!CoopSession.IsClient)
                return;

            _pendingDisbandRequestSyncIds.Remove(packet.WorldPartySyncId);
            DiagnosticLog2.LogToFile($"[CLIENT CARAVAN] ClientDisbandNotification syncId={packet.WorldPartySyncId} " +
                      $"reason={packet.Reason} leader={packet.LeaderHeroId}");
            if (packet.Reason?.StartsWith("rejected:", StringComparison.Ordinal) == true)
            {
                InformationManager.DisplayMessage(
                    new InformationMessage(
                        "[BT] Host could not disband caravan: " + packet.Reason + ".",
                        Colors.Yellow));
            }
        }

        /// <summary>
        /// Accepts only positive income and passes it on as a positive delta.
        /// </summary>
        internal static void SendSeparateModeClientCaravanIncome(
            MobileParty party,
            Clan clan,
            int income,
            bool applyWithdrawals)
        {
            if (income <= 0)
                return;

            SendSeparateModeClientCaravanFinanceDelta(
                party,
                clan,
                income,
                applyWithdrawals,
                "income");
        }

        /// <summary>
        /// Accepts only negative expense. Zero or positive values are ignored.
        /// </summary>
        internal static void SendSeparateModeClientCaravanExpense(
            MobileParty party,
            Clan clan,
            int expense,
            bool applyWithdrawals)
        {
            if (expense >= 0)
                return;

            SendSeparateModeClientCaravanFinanceDelta(
                party,
                clan,
                expense,
                applyWithdrawals,
                "expense");
        }

        /// <summary>
        /// Marks today's expense slot for this caravan as used without sending a packet, so the
        /// daily fallback will not also send an expense for it today. The log line is written only
        /// the first time the slot is marked.
        /// </summary>
        internal static void MarkSeparateModeClientCaravanExpenseProcessed(
            MobileParty party,
            Clan clan,
            bool applyWithdrawals,
            string source)
        {
            if (!CoopSession.IsHost || !applyWithdrawals)
                return;

            if (!IsClientCaravanFinanceModeSupported())
                return;

            if (!PartyLookup.TryGetClientCaravanMetadata(
                    party,
                    out var metadata))
                return;

            if (metadata.GetMode() != LayerKind.Value2)
                return;

            if (!TryGetClientOwnedCaravanFinanceIdentity(
                    party,
                    out var syncId))
                return;

            if (TryMarkDailyFinanceDeltaSent(syncId, "expense"))
            {
                DiagnosticLog2.Expected(
                    $"[CLIENT CARAVAN] HostClientCaravanExpenseProcessed syncId={syncId} party={party.StringId} " +
                    $"source={source} clientLeader={metadata.GetClientLeaderHeroId()} " +
                    $"clan={clan?.StringId ?? "none"}");
            }
        }

        /// <summary>
        /// Shared gate for delta packets: host only, withdrawals applied, nonzero delta, supported
        /// mode, LayerKind.Value2 metadata, and a nonzero caravan sync id. After that, at most one
        /// income and one expense packet go out per caravan per campaign day.
        /// </summary>
        private static void SendSeparateModeClientCaravanFinanceDelta(
            MobileParty party,
            Clan clan,
            int delta,
            bool applyWithdrawals,
            string source)
        {
            if (!CoopSession.IsHost || !applyWithdrawals || delta == 0)
                return;

            if (!IsClientCaravanFinanceModeSupported())
                return;

            if (!PartyLookup.TryGetClientCaravanMetadata(
                    party,
                    out var metadata))
                return;

            if (metadata.GetMode() != LayerKind.Value2)
                return;

            if (!TryGetClientOwnedCaravanFinanceIdentity(
                    party,
                    out var syncId))
                return;

            // The kind comes from the sign of the delta, not from the source text, so both callers
            // share the same daily slots.
            string financeKind = delta > 0 ? "income" : "expense";
            if (!TryMarkDailyFinanceDeltaSent(syncId, financeKind))
            {
                DiagnosticLog2.Expected(
                    $"[CLIENT CARAVAN] HostClientCaravanFinanceDeltaSkipped syncId={syncId} party={party.StringId} " +
                    $"source={source} kind={financeKind} reason=duplicate-day");
                return;
            }

            CoopSession.Server?.BroadcastRawReliable(
                PacketSerializer.SerializeCaravanIncome(new CaravanIncomePacket
                {
                    Gold = delta,
                    WorldPartySyncId = syncId,
                    Income = delta > 0 ? delta : 0,
                    Expense = delta < 0 ? delta : 0,
                    OwnerIncome = Math.Max(0, CalculateOwnerIncome(party)),
                    Wage = Math.Max(0, party.TotalWage),
                    IsSnapshot = false
                }));

            DiagnosticLog2.Expected(
                $"[CLIENT CARAVAN] HostClientCaravanFinanceDelta syncId={syncId} party={party.StringId} " +
                $"source={source} delta={delta} wage={Math.Max(0, party.TotalWage)} " +
                $"clientLeader={metadata.GetClientLeaderHeroId()} clan={clan?.StringId ?? "none"}");
        }

        /// <summary>
        /// Host daily fallback for the given clan's active caravans with LayerKind.Value2 metadata.
        /// For each caravan it fills today's unused income and expense slots itself, changing
        /// PartyTradeGold as it does so. The party list is copied before the loop starts.
        /// </summary>
        internal static void SendSeparateModeClientCaravanDailyFinanceFallback(
            Clan clan,
            string source)
        {
            if (!CoopSession.IsHost
                || CoopSession.Server == null
                || Campaign.Current == null
                || clan == null)
                return;

            if (!IsClientCaravanFinanceModeSupported())
                return;

            foreach (var party in Campaign.Current.MobileParties.ToList())
            {
                if (party?.IsActive != true || !party.IsCaravan || party.ActualClan != clan)
                    continue;

                if (!PartyLookup.TryGetClientCaravanMetadata(party, out var metadata)
                    || metadata.GetMode() != LayerKind.Value2
                    || !TryGetClientOwnedCaravanFinanceIdentity(party, out var syncId))
                    continue;

                if (!HasDailyFinanceDeltaSent(syncId, "income"))
                {
                    // Example: with 15000 trade gold the income is 500, and trade gold drops to
                    // 14500 before the delta is sent.
                    int income = CalculateDailyIncome(party, clan);
                    if (income > 0)
                    {
                        party.PartyTradeGold -= income;
                        SendSeparateModeClientCaravanFinanceDelta(
                            party,
                            clan,
                            income,
                            true,
                            source + "-fallback-income");
                    }
                }

                if (!HasDailyFinanceDeltaSent(syncId, "expense"))
                {
                    int wage = Math.Max(0, party.TotalWage);
                    // This call changes trade gold itself: it pays the wage and tops the party
                    // back up to the threshold, returning the top-up as a negative amount.
                    int expense = ApplyDailyExpenseFallback(party, wage);
                    if (expense < 0)
                    {
                        SendSeparateModeClientCaravanFinanceDelta(
                            party,
                            clan,
                            expense,
                            true,
                            source + "-fallback-expense");
                    }
                    else
                    {
                        // If no top-up was needed, the expense slot is still marked so that later
                        // calls today skip it.
                        TryMarkDailyFinanceDeltaSent(syncId, "expense");
                    }
                }
            }
        }

        /// <summary>
        /// Broadcasts projected daily figures with Gold 0 and IsSnapshot true. Nothing on the party
        /// is changed here. Unlike the delta path, the identity kind is not checked.
        /// </summary>
        internal static void SendSeparateModeClientCaravanFinanceSnapshot(
            MobileParty party,
            Clan clan,
            string source)
        {
            if (!CoopSession.IsHost || CoopSession.Server == null)
                return;

            if (!IsClientCaravanFinanceModeSupported())
                return;

            if (!PartyLookup.TryGetClientCaravanMetadata(
                    party,
                    out var metadata))
                return;

            if (metadata.GetMode() != LayerKind.Value2)
                return;

            if (!WorldPartySyncBehavior.TryGetWorldPartyIdentity(party, out var syncId, out var _))
                return;

            int wage = Math.Max(0, party.TotalWage);
            int income = CalculateDailyIncome(party, clan);
            int expense = CalculateDailyExpense(party, wage);
            int ownerIncome = CalculateOwnerIncome(party);

            CoopSession.Server.BroadcastRawReliable(
                PacketSerializer.SerializeCaravanIncome(new CaravanIncomePacket
                {
                    Gold = 0,
                    WorldPartySyncId = syncId,
                    Income = Math.Max(0, income),
                    Expense = Math.Min(0, expense),
                    OwnerIncome = Math.Max(0, ownerIncome),
                    Wage = wage,
                    IsSnapshot = true
                }));

            DiagnosticLog2.Expected(
                $"[CLIENT CARAVAN] HostClientCaravanFinanceSnapshot syncId={syncId} party={party.StringId} " +
                $"source={source} income={income} expense={expense} ownerIncome={ownerIncome} " +
                $"wage={wage} tradeGold={party.PartyTradeGold} " +
                $"clientLeader={metadata.GetClientLeaderHeroId()}");
        }

        /// <summary>
        /// Each hour, sends a snapshot for every caravan with LayerKind.Value2 metadata, using the
        /// party's ActualClan as the clan.
        /// </summary>
        private static void OnHourlyTick()
        {
            if (!CoopSession.IsHost || Campaign.Current == null)
                return;

            if (!IsClientCaravanFinanceModeSupported())
                return;

            foreach (var party in Campaign.Current.MobileParties.ToList())
            {
                if (PartyLookup.TryGetClientCaravanMetadata(
                        party,
                        out var metadata)
                    && metadata.GetMode() == LayerKind.Value2)
                {
                    SendSeparateModeClientCaravanFinanceSnapshot(
                        party,
                        party.ActualClan,
                        "hourly");
                }
            }
        }

        /// <summary>
        /// Projects daily income: zero for an inactive party, a party led by the clan leader, one
        /// that is not a lord party, garrison or caravan, or one with at most 10000 trade gold.
        /// Otherwise it is a tenth of the excess, using integer division. Example: 12345 gives 234,
        /// and 10009 gives 0.
        /// </summary>
        private static int CalculateDailyIncome(MobileParty party, Clan clan)
        {
            if (party == null || !party.IsActive)
                return 0;

            if (clan != null && party.LeaderHero == clan.Leader)
                return 0;

            if (!(party.IsLordParty || party.IsGarrison || party.IsCaravan))
                return 0;

            if (party.PartyTradeGold <= 10000)
                return 0;

            return (party.PartyTradeGold - 10000) / 10;
        }

        /// <summary>
        /// Projects the negative top-up needed after paying wages. The threshold comes from the
        /// clan finance model, or is 5000 when there is no campaign. Example: 5200 gold, a wage of
        /// 400 and a threshold of 5000 give 4800, so the result is -200.
        /// </summary>
        private static int CalculateDailyExpense(MobileParty party, int wage)
        {
            if (party == null || !party.IsActive || wage <= 0)
                return 0;

            int minGold = Campaign.Current?.Models.ClanFinanceModel.PartyGoldLowerThreshold ?? 5000;
            int projectedGold = party.PartyTradeGold - wage;
            if (projectedGold >= minGold)
                return 0;

            return -(minGold - projectedGold);
        }

        /// <summary>
        /// Same arithmetic as CalculateDailyExpense, but it changes the party. With the same
        /// numbers (5200, 400, 5000) gold goes to 4800, then back up to 5000, and -200 is returned.
        /// If gold stays at or above the threshold, the wage is still deducted and 0 is returned.
        /// </summary>
        private static int ApplyDailyExpenseFallback(MobileParty party, int wage)
        {
            if (party == null || !party.IsActive || wage <= 0)
                return 0;

            party.PartyTradeGold -= wage;

            int minGold = Campaign.Current?.Models.ClanFinanceModel.PartyGoldLowerThreshold ?? 5000;
            if (party.PartyTradeGold >= minGold)
                return 0;

            int replenishment = minGold - party.PartyTradeGold;
            party.PartyTradeGold += replenishment;
            return -replenishment;
        }

        /// <summary>
        /// True only when the party has a nonzero sync id registered with the Caravan kind.
        /// </summary>
        private static bool TryGetClientOwnedCaravanFinanceIdentity(
            MobileParty party,
            out ulong syncId)
        {
            syncId = 0;
            if (!WorldPartySyncBehavior.TryGetWorldPartyIdentity(party, out syncId, out var kind))
                return false;

            return kind == WorldPartyKind.Caravan && syncId != 0;
        }

        /// <summary>
        /// Read-only check, after pruning, of whether today's slot for this caravan and kind is
        /// already used. A sync id of 0 always reads as unused.
        /// </summary>
        private static bool HasDailyFinanceDeltaSent(ulong syncId, string kind)
        {
            if (syncId == 0)
                return false;

            PruneOldDailyFinanceDeltaKeys();
            return SentDailyFinanceDeltaKeys.Contains(
                BuildDailyFinanceDeltaKey(syncId, kind));
        }

        /// <summary>
        /// Claims today's slot. It returns true only for the first claim of a given day, sync id
        /// and kind. A sync id of 0 is never claimed.
        /// </summary>
        private static bool TryMarkDailyFinanceDeltaSent(ulong syncId, string kind)
        {
            if (syncId == 0)
                return false;

            PruneOldDailyFinanceDeltaKeys();
            return SentDailyFinanceDeltaKeys.Add(
                BuildDailyFinanceDeltaKey(syncId, kind));
        }

        private static string BuildDailyFinanceDeltaKey(ulong syncId, string kind)
        {
            // The day comes first so that pruning can parse it up to the first '|'.
            return $"{GetCurrentCampaignDay()}|{syncId}|{kind}";
        }

        private static int GetCurrentCampaignDay()
        {
            // Whole campaign days, rounded down.
            return (int)Math.Floor(CampaignTime.Now.ToDays);
        }

        /// <summary>
        /// Removes keys that cannot be parsed or whose day is outside [today-1, today]. Example:
        /// when today is 120, keys for days 119 and 120 are kept and 118 is removed. A key for a
        /// later day, such as 121, is also removed.
        /// </summary>
        private static void PruneOldDailyFinanceDeltaKeys()
        {
            int today = GetCurrentCampaignDay();
            foreach (var key in SentDailyFinanceDeltaKeys.Where(k =>
            {
                int separator = k.IndexOf('|');
                return separator <= 0
                    || !int.TryParse(k.Substring(0, separator), out int day)
                    || day < today - 1 || day > today;
            }).ToList())
            {
                SentDailyFinanceDeltaKeys.Remove(key);
            }
        }

        /// <summary>
        /// Asks the clan finance model for the owner's share. Non-caravans and inactive parties
        /// give 0, and any exception from the model is logged and also gives 0.
        /// </summary>
        private static int CalculateOwnerIncome(MobileParty party)
        {
            if (party == null || !party.IsActive || !party.IsCaravan)
                return 0;

            try
            {
                return Campaign.Current?.Models.ClanFinanceModel.CalculateOwnerIncomeFromCaravan(party) ?? 0;
            }
            catch (Exception e)
            {
                DiagnosticLog2.Expected($"[CLIENT CARAVAN] HostClientCaravanOwnerIncomeSnapshot " +
                          $"error party={party.StringId} ex={e.GetType().Name}:{e.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Broadcasts a rejection that carries the original home settlement id and gold cost. These
        /// are exactly what the client uses to refund.
        /// </summary>
        private static void Reject(ClientCaravanCreateRequestPacket packet,
            string reason)
        {
            CoopSession.Server?.BroadcastRawReliable(
                PacketSerializer.SerializeClientCaravanCreateResult(
                    new ClientCaravanCreateResultPacket
                    {
                        RequestId = packet.RequestId,
                        Accepted = false,
                        WorldPartySyncId = 0,
                        HomeSettlementId = packet.HomeSettlementId,
                        GoldCost = packet.GoldCost,
                        Reason = reason
                    }));
            DiagnosticLog2.LogToFile($"[CLIENT CARAVAN] HostClientCaravanCreate " +
                      $"request={packet.RequestId} result=rejected reason={reason} " +
                      $"leader={packet.LeaderHeroId} home={packet.HomeSettlementId}");
        }

        /// <summary>
        /// A null leader id is sent as an empty string.
        /// </summary>
        private static void SendDisbandNotification(
            ulong syncId,
            string reason,
            string leaderHeroId)
        {
            CoopSession.Server?.BroadcastRawReliable(
                PacketSerializer.SerializeClientCaravanDisbandNotification(
                    new ClientCaravanDisbandNotificationPacket
                    {
                        WorldPartySyncId = syncId,
                        Reason = reason,
                        LeaderHeroId = leaderHeroId ?? ""
                    }));
        }

        /// <summary>
        /// Only ScopeKind.Value1 and ScopeKind.Value2 allow client caravans. Value0, the fallback
        /// used when no mode is known, does not.
        /// </summary>
        private static bool IsSupportedClientCaravanMode(ScopeKind mode)
        {
            return mode == ScopeKind.Value1
                || mode == ScopeKind.Value2;
        }

        /// <summary>
        /// Reads the current mode, or Value0 when there is no instance, and applies the same rule
        /// as for create requests.
        /// </summary>
        private static bool IsClientCaravanFinanceModeSupported()
        {
            var mode = ClanModeSyncBehavior.Instance?.CurrentMode
                ?? ScopeKind.Value0;
            return IsSupportedClientCaravanMode(mode);
        }

        /// <summary>
        /// Returns the owner's clan whatever the mode.
        /// </summary>
        private static Clan ResolveClientCaravanNativeClan(
            ScopeKind mode,
            Hero owner)
        {
            // The Hero.MainHero shortcut is not correct on this host
            // process because MainHero is the host's own hero.
            return owner.Clan;
        }

        /// <summary>
        /// In ScopeKind.Value2 it prefers the remote clan from RemoteClanSync and falls back to the
        /// owner's clan.
        /// </summary>
        private static Clan ResolveClientCaravanLeaderProxyClan(
            ScopeKind mode,
            Clan ownerClan)
        {
            if (mode == ScopeKind.Value2)
            {
                return RemoteClanSync.FindRemoteClan()
                       ?? ownerClan;
            }

            return ownerClan;
        }

        /// <summary>
        /// Tries the remote ghost hero first, in any mode. In ScopeKind.Value2 there is no further
        /// fallback. Other modes fall back to the remote clan's leader. The path taken is reported
        /// for reject reasons.
        /// </summary>
        private static Hero ResolveRemoteClientOwner(
            ScopeKind mode,
            out string resolutionPath)
        {
            var ghost = CoopCampaignBehavior.Instance?.RemoteGhostHero;
            if (ghost?.Clan != null)
            {
                resolutionPath = "remote-ghost";
                return ghost;
            }

            if (mode == ScopeKind.Value2)
            {
                resolutionPath = "shared-remote-ghost-missing";
                return null;
            }

            var remoteClan = RemoteClanSync.FindRemoteClan();
            if (remoteClan?.Leader != null)
            {
                resolutionPath = "remote-clan-leader";
                return remoteClan.Leader;
            }

            resolutionPath = "remote-clan-leader-missing";
            return null;
        }

        /// <summary>
        /// Uses a direct object lookup by the requested template id. If the id is empty or unknown,
        /// it falls back to a random template for the settlement's culture with the packet's elite
        /// and naval flags.
        /// </summary>
        private static PartyTemplateObject ResolveTemplate(
            ClientCaravanCreateRequestPacket packet,
            Settlement settlement)
        {
            if (!string.IsNullOrEmpty(packet.TemplateStringId))
            {
                var direct = MBObjectManager.Instance
                    .GetObject<PartyTemplateObject>(packet.TemplateStringId);
                if (direct != null) return direct;
            }

            return Helpers.CaravanHelper.GetRandomCaravanTemplate(
                settlement.Culture,
                packet.IsElite,
                !packet.IsNaval);
        }

        /// <summary>
        /// Reuses a living cached proxy and moves it into the given clan on each request. Otherwise
        /// it creates a special hero from the resolved template, makes it active, and gives it the
        /// client's leader name. A request with an empty LeaderHeroId is never cached, so each such
        /// request creates a new proxy.
        /// </summary>
        private static Hero ResolveOrCreateLeaderProxy(
            ClientCaravanCreateRequestPacket packet,
            Clan remoteClan)
        {
            if (!string.IsNullOrEmpty(packet.LeaderHeroId) &&
                LeaderProxiesByClientLeaderId.TryGetValue(
                    packet.LeaderHeroId,
                    out var existing) &&
                existing != null &&
                !existing.IsDead)
            {
                // The clan is set again on every reuse, because a later request can resolve a
                // different clan.
                existing.Clan = remoteClan;
                return existing;
            }

            var template = ResolveLeaderTemplate(packet);
            if (template == null)
                return null;

            var hero = HeroCreator.CreateSpecialHero(template,
                null, // birthSettlement
                null,
                null,
                30);
            // The race is copied from the template onto the new hero's character object.
            hero.CharacterObject.Race = template.Race;
            hero.ChangeState(Hero.CharacterStates.Active);
            hero.Clan = remoteClan;
            hero.SetName(
                new TextObject(packet.LeaderName),
                new TextObject(packet.LeaderName));

            if (!string.IsNullOrEmpty(packet.LeaderHeroId))
                LeaderProxiesByClientLeaderId[packet.LeaderHeroId] = hero;

            DiagnosticLog2.LogToFile($"[CLIENT CARAVAN] CreatedLeaderProxy " +
                      $"proxy={hero.StringId} clientLeader={packet.LeaderHeroId} " +
                      $"template={template.StringId} clan={remoteClan.StringId}");
            return hero;
        }

        /// <summary>
        /// Fallback chain from most to least specific. It tries the exact character id, then a lord
        /// of the same sex and culture (any culture if none was sent), a lord of the same sex, a
        /// bandit of the same sex, any lord, any bandit, and finally the "looter" character. It can
        /// still return null, which the caller rejects as leader-missing.
        /// </summary>
        private static CharacterObject ResolveLeaderTemplate(
            ClientCaravanCreateRequestPacket packet)
        {
            if (!string.IsNullOrEmpty(packet.LeaderCharacterId))
            {
                var direct = CharacterObject.Find(packet.LeaderCharacterId);
                if (direct != null)
                    return direct;
            }

            return CharacterObject.FindFirst(c =>
                       c.Occupation == Occupation.Lord
                       && c.IsFemale == packet.LeaderIsFemale
                       && (string.IsNullOrEmpty(packet.LeaderCultureId)
                           || c.Culture?.StringId == packet.LeaderCultureId))
                   ?? CharacterObject.FindFirst(c =>
                       c.Occupation == Occupation.Lord
                       && c.IsFemale == packet.LeaderIsFemale)
                   ?? CharacterObject.FindFirst(c =>
                       c.Occupation == Occupation.Bandit
                       && c.IsFemale == packet.LeaderIsFemale)
                   ?? CharacterObject.FindFirst(c => c.Occupation == Occupation.Lord)
                   ?? CharacterObject.FindFirst(c => c.Occupation == Occupation.Bandit)
                   ?? CharacterObject.Find("looter");
        }

        /// <summary>
        /// Clears all static state, which would otherwise last across behavior instances. That
        /// state is the request counter, pending disbands, the proxy cache, the daily finance keys
        /// and the disband suppression flag.
        /// </summary>
        internal static void ResetRuntimeState()
        {
            _nextRequestId = 0;
            _pendingDisbandRequestSyncIds.Clear();
            LeaderProxiesByClientLeaderId.Clear();
            SentDailyFinanceDeltaKeys.Clear();
            SuppressDisbandIntercept = false;
        }

        /// <summary>
        /// Set true while native spare-overflow disband is running so the
        /// Prefix does not misroute those splits through the BT client intent.
        /// </summary>
        internal static bool SuppressDisbandIntercept { get; set; }
    }
}
