/*
 * Keeps host and client in step around battles and encounter holds. It releases encounter holds
 * and tells the peer, and on the host it broadcasts changes in which party holds which hero. On a
 * client it tracks battles the host owns: evidence timestamps, registration, party manifests, a
 * frozen local MapEvent that shows the battle, and troop rosters. It also keeps a client-side
 * cache of host AI event evidence, keyed by party id with a leader-hero index, pruned by age and
 * replaced by each newer batch. ApplyClientRemoteHostBattleManifest feeds
 * TryEnsureClientRemoteHostBattlePresentationMapEvent, whose stored MapEvents
 * IsClientRemoteHostBattlePresentationParticipant later checks when rosters are applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Patches;
using Diagnostics;
using HarmonyLib;
using Steamworks;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
                /// <summary>
                /// Clears the hold without first checking _encounterHoldActive, unlike
                /// ForceReleaseEncounterHold. It releases held parties at once even while a map
                /// event is active, and it also discards the stored party refs.
                /// </summary>
                private void SuppressPostSiegeEncounterHoldTrue(string source, string reason, MenuGuardState facts)
        {
            // The out values are used only in the log line; the method's return value is ignored.
            HasRecentLocalSettlementBattleCompletion(out var recentSettlement, out var recentBattleId);
            DiagnosticLog.LogToFile($"[POST-SIEGE MENU GUARD] SuppressEncounterHoldTrue reason={reason} battleId={recentBattleId} settlement={ValueOrNone(recentSettlement)} {facts}");

            _encounterHoldActive = false;
            if (_hasEncounterHoldRefs && MobileParty.MainParty != null)
            {
                // This must run before the refs are cleared below, because the inactive packet
                // carries the same party list the hold was opened with.
                SendEncounterHold(new EncounterHoldPacket
                {
                    IsActive = false,
                    PlayerPartyId = MobileParty.MainParty.StringId,
                    Parties = _encounterHoldRefs,
                });
            }
            _encounterHoldRefs = Array.Empty<BattlePartyRef>();
            _hasEncounterHoldRefs = false;
            ReleaseLocalEncounterHeldParties($"post-siege-menu-guard:{source}");
            // Resetting the deadline to DateTime.MinValue drops any release that an earlier
            // deferral had scheduled.
            _localEncounterHeldReleaseAtUtc = DateTime.MinValue;
        }


        /// <summary>
        /// Does nothing unless a hold is active. If the main party has no map event, held parties
        /// are released now, and a client also starts its peace grace. If a map event is active,
        /// the release is deferred instead. The inactive packet is sent in both cases, and the
        /// stored refs are kept.
        /// </summary>
        internal void ForceReleaseEncounterHold(string source)
        {
            if (!_encounterHoldActive) return;
            _encounterHoldActive = false;
            // Read once before logging and branching, so both use the same snapshot of the main
            // party's MapEvent.
            var mapEventActive = MobileParty.MainParty?.MapEvent != null;
            DiagnosticLog.LogToFile($"[{(CoopSession.IsHost ? "HOST" : "CLIENT")}] ForceReleaseEncounterHold source={source} mapEvent={(mapEventActive ? "active" : "null")}");
            // Release hold only when the map event is gone.
            if (!mapEventActive)
            {
                ReleaseLocalEncounterHeldParties($"force-release:{source}");
                _localEncounterHeldReleaseAtUtc = DateTime.MinValue;
                if (CoopSession.IsClient)
                    BeginClientEncounterPeaceGrace($"force-release:{source}");
            }
            else if (_localEncounterHeldPartyIds.Count > 0)
            {
                // With a battle already running, the release is pushed 2 seconds out. A call at
                // 12:00:00 sets the deadline to 12:00:02. If no parties are held locally, nothing
                // is scheduled.
                _localEncounterHeldReleaseAtUtc = DateTime.UtcNow.AddSeconds(2.0);
                DiagnosticLog.LogToFile("  LocalEncounterHold: defer release (force-release battle-start grace)");
            }
            // Unlike SuppressPostSiegeEncounterHoldTrue, _encounterHoldRefs and
            // _hasEncounterHoldRefs are left as they are after this send.
            if (_hasEncounterHoldRefs && MobileParty.MainParty != null)
            {
                SendEncounterHold(new EncounterHoldPacket
                {
                    IsActive = false,
                    PlayerPartyId = MobileParty.MainParty.StringId,
                    Parties = _encounterHoldRefs,
                });
            }
        }


        /// <summary>
        /// Host-only: detects captivity changes for heroes held as prisoners by active
        /// non-player, non-ghost parties and broadcasts a HeroCaptivityPacket so clients
        /// mirror the same hero state.
        /// </summary>
        private void SyncHeroCaptivityDeltas(float dt)
        {
            // Runs only on the host of an active session. Clients receive the resulting packets
            // and do not compute them.
            if (!CoopSession.IsActive || !CoopSession.IsHost) return;
            _heroCaptivitySyncTimer += dt;
            if (_heroCaptivitySyncTimer < HeroCaptivitySyncInterval) return;
            // The timer goes back to zero instead of subtracting the interval, so any overshoot is
            // lost. For example, 1.3 accumulated against an interval of 1.0 starts the next wait
            // from 0, not 0.3.
            _heroCaptivitySyncTimer = 0f;
            if (Campaign.Current == null) return;

            // The snapshot is rebuilt from scratch each tick. Only prison rosters of mobile
            // parties are scanned. If one hero showed up in two rosters, the party visited last
            // would win.
            var current = new Dictionary<string, BattlePartyRef>(); // heroId -> captor ref
            foreach (var party in TaleWorlds.CampaignSystem.Campaign.Current.MobileParties)
            {
                if (!party.IsActive) continue;
                // The main party and ghost parties are skipped, so prisoners in them never appear
                // in the snapshot.
                if (ReferenceEquals(party, MobileParty.MainParty)) continue;
                if (CoopSession.GhostPartyIds.Contains(party.StringId)) continue;
                foreach (var element in party.PrisonRoster.GetTroopRoster())
                {
                    // Roster entries with a count of zero or less are ignored, as are non-hero
                    // troops, the main hero and dead heroes.
                    if (element.Number <= 0) continue;
                    var hero = element.Character?.HeroObject;
                    if (hero == null) continue;
                    if (ReferenceEquals(hero, Hero.MainHero)) continue;
                    if (hero.IsDead) continue;
                    current[hero.StringId] = BuildPartyRef(party);
                }
            }

            // Captured / captor change
            foreach (var kvp in current)
            {
                // A packet goes out when the hero is new to the snapshot, or when the captor's
                // PartyId differs from the one stored last tick under an ordinal comparison. An
                // unchanged captor sends nothing.
                if (!_heroCaptorById.TryGetValue(kvp.Key, out var prevCaptor)
                    || !string.Equals(prevCaptor, kvp.Value.PartyId, StringComparison.Ordinal))
                {
                    SendHeroCaptivity(new HeroCaptivityPacket
                    {
                        HeroId = kvp.Key,
                        IsPrisoner = true,
                        CaptorParty = kvp.Value,
                    });
                }
            }
            // Released / escaped
            foreach (var heroId in new List<string>(_heroCaptorById.Keys))
            {
                if (!current.ContainsKey(heroId))
                {
                    SendHeroCaptivity(new HeroCaptivityPacket
                    {
                        HeroId = heroId,
                        IsPrisoner = false,
                        CaptorParty = default,
                    });
                }
            }
            // The map is replaced wholesale and stores only the captor party id, so the next tick
            // compares against exactly this snapshot.
            _heroCaptorById.Clear();
            foreach (var kvp in current) _heroCaptorById[kvp.Key] = kvp.Value.PartyId;
        }


        /// <summary>
        /// Client-only; battle id 0 is ignored. The first sighting creates a record with start and
        /// end both set to the observation time. Later sightings move endTime forward and replace
        /// the label, unless refreshExisting is false, in which case the first record is left as it
        /// is.
        /// </summary>
        private void NoteClientRemoteBattleEvidence(uint battleId, string source, DateTime? observedAtUtc = null, bool refreshExisting = true)
        {
            if (!CoopSession.IsClient || battleId == 0) return;

            // Callers can pass their own timestamp, as ApplyClientRemoteHostBattleManifest does,
            // so several records share one instant.
            var now = observedAtUtc ?? DateTime.UtcNow;
            if (!_clientRemoteBattleEvidenceById.TryGetValue(battleId, out var evidence))
            {
                evidence = new ClientRemoteBattleEvidence
                {
                    startTime = now,
                    endTime = now,
                    label = source ?? string.Empty,
                };
                _clientRemoteBattleEvidenceById[battleId] = evidence;
                return;
            }

            if (!refreshExisting)
                return;

            evidence.endTime = now;
            evidence.label = source ?? string.Empty;
        }


        /// <summary>
        /// Records a battle start: membership, battle type, side party ids and authority flags. It
        /// then resolves every party ref and keeps any that fail to resolve as a pending record.
        /// </summary>
        private void RegisterLocalBattle(BattleStartPacket packet)
        {
            BattleMembership.EnsureBattle(packet.BattleId);
            _battleTypesById[packet.BattleId] = packet.BattleType;
            StoreBattleSidePartyIds(packet.BattleId, packet.AttackerParties, packet.DefenderParties);
            // A client that was waiting on a merged field battle with this same id resets the
            // remote hold release for it.
            if (CoopSession.IsClient && _clientMergedFieldBattleWaitId == packet.BattleId)
            {
                ResetClientMergedFieldBattleRemoteHoldRelease();
            }

            var unresolved = new List<BattlePartyRef>();
            // On the host this is true only for packets not marked host authority. That same flag
            // is what both ResolvePartyRefs calls receive.
            var hostAuthoritativeBattle = CoopSession.IsHost && !packet.IsHostAuthority;
            if (hostAuthoritativeBattle)
            {
                _remoteAuthorityBattles.Add(packet.BattleId);
            }

            // On a client, only host-authority packets count as remote-authority battles and
            // produce battle evidence.
            if (CoopSession.IsClient && packet.IsHostAuthority)
            {
                _remoteAuthorityBattles.Add(packet.BattleId);
            }

            if (CoopSession.IsClient && packet.IsHostAuthority)
            {
                NoteClientRemoteBattleEvidence(packet.BattleId, "battle-start");
            }

            if (packet.IsPlayerInvolved)
            {
                _playerInvolvedRemoteBattles.Add(packet.BattleId);
            }

            ResolvePartyRefs(packet.AttackerParties, packet.BattleId, unresolved, hostAuthoritativeBattle);
            ResolvePartyRefs(packet.DefenderParties, packet.BattleId, unresolved, hostAuthoritativeBattle);

            if (CoopSession.IsClient && packet.IsHostAuthority)
            {
                DiagnosticLog.LogToFile($"[CLIENT BATTLE TRACK] RemoteBattleRegistered battleId={packet.BattleId} " +
                          $"type={DescribeBattleStartType(packet.BattleType)} playerInvolved={packet.IsPlayerInvolved} " +
                          $"attackers={packet.AttackerParties?.Length ?? 0} defenders={packet.DefenderParties?.Length ?? 0} " +
                          $"trackedParties={BattleMembership.GetPartiesOf(packet.BattleId).Count()} unresolved={unresolved.Count}");
            }

            if (unresolved.Count > 0)
            {
                // Any earlier pending record for this battle id is replaced. Its timestamp is set
                // 10 seconds ahead, so a start registered at 12:00:00 carries 12:00:10.
                _pending[packet.BattleId] = new PendingBattleRecord
                {
                    Parties = unresolved,
                    Timestamp = DateTime.UtcNow.AddSeconds(10),
                };
            }
        }


        /// <summary>
        /// True when a client receives a host-authority, non-player start packet for a battle
        /// already registered as remote-authority, i.e. a repeat manifest for a known AI battle.
        /// </summary>
        private bool IsClientRemoteAiBattleManifestRefresh(BattleStartPacket packet)
        {
            return CoopSession.IsClient &&
                   packet.IsHostAuthority &&
                   !packet.IsPlayerInvolved &&
                   _remoteAuthorityBattles.Contains(packet.BattleId);
        }


        /// <summary>
        /// Client-only, and only for host-authority packets. Battles already finalized are dropped.
        /// Each resolved, active, non-main party gets a manifest entry, a settlement-leave check, a
        /// position snap and battle membership. Entries for this battle that were not refreshed in
        /// this pass are then removed.
        /// </summary>
        private void ApplyClientRemoteHostBattleManifest(BattleStartPacket packet, string source)
        {
            if (!CoopSession.IsClient || !packet.IsHostAuthority)
                return;

            if (_finalizedRemoteBattles.Contains(packet.BattleId))
            {
                DiagnosticLog.LogToFile($"[CLIENT AI BATTLE MANIFEST] Drop finalized battleId={packet.BattleId} source={source}");
                return;
            }

            // A ref is kept if it has a party id or a leader hero id. If no ref qualifies, nothing
            // is stored, not even the side party ids.
            var refs = (packet.AttackerParties ?? Array.Empty<BattlePartyRef>())
                .Concat(packet.DefenderParties ?? Array.Empty<BattlePartyRef>())
                .Where(r => !string.IsNullOrEmpty(r.PartyId) || !string.IsNullOrEmpty(r.LeaderHeroId))
                .ToArray();
            if (refs.Length == 0)
                return;

            StoreBattleSidePartyIds(packet.BattleId, packet.AttackerParties, packet.DefenderParties);
            // One timestamp is shared by the evidence note and every manifest entry written in
            // this pass. The stale sweep below depends on that.
            var observedAt = DateTime.UtcNow;
            NoteClientRemoteBattleEvidence(packet.BattleId, $"manifest:{source}", observedAt);
            var snapped = 0;
            var failed = 0;
            foreach (var r in refs)
            {
                var party = DiagnoseBattleRef(r).Witness;
                if (party == null || ReferenceEquals(party, MobileParty.MainParty) || !party.IsActive)
                    continue;

                // Keyed by party id, so a party seen in a later manifest for another battle has
                // its earlier entry overwritten.
                _clientRemoteHostBattleManifestByPartyId[party.StringId] = new BattleManifest
                {
                    Name = party.StringId,
                    Id = packet.BattleId,
                    Kind = packet.BattleType,
                    Stance = r.BattleSide,
                    IsHost = packet.IsPlayerInvolved,
                    Tag = packet.SettlementId ?? string.Empty,
                    Time = observedAt,
                };

                TryLeaveStaleSettlementForRemoteFieldBattleParticipant(
                    party,
                    packet.BattleId,
                    packet.BattleType,
                    packet.SettlementId ?? string.Empty,
                    source);

                // The snapped and failed counts are used only in the verbose log. Membership is
                // added whether or not the snap worked.
                if (TrySnapPartyPosition(party, r, source, forceBattleManifest: true))
                    snapped++;
                else
                    failed++;

                BattleMembership.AddParty(packet.BattleId, party);
            }

            // Runs after manifests and membership are updated, so the presentation MapEvent sees
            // the parties of this pass.
            TryEnsureClientRemoteHostBattlePresentationMapEvent(packet, source);

            // Drops entries of this battle whose Time differs from this pass. If battle 7 listed
            // parties A and B at t1 and now lists only A at t2, B still carries t1 and is removed.
            // Entries of other battles are not touched.
            foreach (var stalePartyId in _clientRemoteHostBattleManifestByPartyId.Where(kv =>
                         kv.Value.Id == packet.BattleId &&
                         kv.Value.Time != observedAt).Select(kv => kv.Key).ToList())
            {
                _clientRemoteHostBattleManifestByPartyId.Remove(stalePartyId);
            }

            if (DiagnosticLog.IsVerbose())
            {
                DiagnosticLog.LogVerbose($"[CLIENT AI BATTLE MANIFEST] Applied battleId={packet.BattleId} source={source} " +
                          $"refs={refs.Length} snapped={snapped} failed={failed} playerInvolved={packet.IsPlayerInvolved}");
            }
        }


        /// <summary>
        /// False for a null or empty id. Evidence exactly at the maximum age still counts as fresh.
        /// </summary>
        private bool HasFreshClientHostAiEventEvidence(string partyId, DateTime now)
        {
            return !string.IsNullOrEmpty(partyId) &&
                   _clientHostAiEventEvidenceByPartyId.TryGetValue(partyId, out var info) &&
                   now - info.Time <= ClientHostAiEventEvidenceMaxAge;
        }


        /// <summary>
        /// Each accepted batch is a full snapshot: parties missing from it lose their evidence,
        /// even when that evidence is young.
        /// </summary>
        internal void ApplyHostAiEventEvidenceBatch(HostAiEventEvidenceBatch packet)
        {
            if (!CoopSession.IsClient)
                return;

            // Rejected batches change nothing, not even the stored sequence.
            if (BandTable.IsStaleSequence(packet.SequenceNumber, _lastAppliedHostAiEventEvidenceSequence))
            {
                if (DiagnosticLog.IsVerbose())
                    DiagnosticLog.LogVerbose($"[CLIENT AI EVENT EVIDENCE] Rejected seq={packet.SequenceNumber} " +
                              $"lastSeq={_lastAppliedHostAiEventEvidenceSequence} reason=stale");
                return;
            }

            var now = DateTime.UtcNow;
            // The sequence is recorded before the entries are processed. A batch with no entries
            // is still accepted and clears all evidence through the sweep below.
            _lastAppliedHostAiEventEvidenceSequence = packet.SequenceNumber;
            PruneClientHostAiEventEvidence(now);

            var incomingPartyIds = new HashSet<string>(StringComparer.Ordinal);
            var applied = 0;
            foreach (var entry in packet.Entries ?? Array.Empty<HostAiEventEvidenceEntry>())
            {
                if (string.IsNullOrEmpty(entry.PartyId))
                    continue;

                incomingPartyIds.Add(entry.PartyId);
                // Time is the client's receive time, not a host time, so ages are measured from
                // arrival. A party id repeated in one batch keeps its last entry but is counted
                // twice in applied.
                _clientHostAiEventEvidenceByPartyId[entry.PartyId] = new AiEventRecord
                {
                    Evidence = entry,
                    Time = now,
                    Id = packet.SequenceNumber,
                };
                // The leader index maps a hero to the party id of the last entry naming that hero.
                if (!string.IsNullOrEmpty(entry.LeaderHeroId))
                    _clientHostAiEventEvidencePartyIdByLeaderHeroId[entry.LeaderHeroId] = entry.PartyId;
                applied++;
            }

            // Removes parties that are cached but absent from this batch. The keys are copied
            // first because the dictionary is changed inside the loop.
            foreach (var staleClientPartyId in _clientHostAiEventEvidenceByPartyId.Keys
                         .Where(partyId => !incomingPartyIds.Contains(partyId))
                         .ToList())
            {
                _clientHostAiEventEvidenceByPartyId.Remove(staleClientPartyId);
            }

            // Drops hero index entries whose party no longer has evidence, so the fallback lookup
            // cannot reach a removed party.
            foreach (var heroEvidence in _clientHostAiEventEvidencePartyIdByLeaderHeroId.ToList())
            {
                if (!_clientHostAiEventEvidenceByPartyId.ContainsKey(heroEvidence.Value))
                    _clientHostAiEventEvidencePartyIdByLeaderHeroId.Remove(heroEvidence.Key);
            }

            if (DiagnosticLog.IsVerbose())
            {
                DiagnosticLog.LogVerbose($"[CLIENT AI EVENT EVIDENCE] Applied seq={packet.SequenceNumber} count={applied}");
            }
        }


        /// <summary>
        /// Removes evidence older than the maximum age; an entry exactly at the limit stays. It
        /// then removes hero index entries that point at removed parties.
        /// </summary>
        private void PruneClientHostAiEventEvidence(DateTime now)
        {
            foreach (var stalePartyId in _clientHostAiEventEvidenceByPartyId
                         .Where(kv => now - kv.Value.Time > ClientHostAiEventEvidenceMaxAge)
                         .Select(kv => kv.Key)
                         .ToList())
            {
                _clientHostAiEventEvidenceByPartyId.Remove(stalePartyId);
            }

            foreach (var heroEvidence in _clientHostAiEventEvidencePartyIdByLeaderHeroId.ToList())
            {
                if (!_clientHostAiEventEvidenceByPartyId.ContainsKey(heroEvidence.Value))
                    _clientHostAiEventEvidencePartyIdByLeaderHeroId.Remove(heroEvidence.Key);
            }
        }


        /// <summary>
        /// Looks up by the party's own id first and falls back to its leader hero. The evidence is
        /// written to the out value even when the age check then returns false.
        /// </summary>
        internal bool TryGetFreshHostAiEventEvidence(
            MobileParty party,
            out HostAiEventEvidenceEntry evidence,
            out double ageSeconds)
        {
            evidence = default;
            ageSeconds = 0.0;
            if (!CoopSession.IsClient || party == null)
                return false;

            // The prune reads UtcNow once and the age is measured with a later UtcNow, so the
            // return value repeats the age check rather than trusting the prune alone.
            PruneClientHostAiEventEvidence(DateTime.UtcNow);
            if (!string.IsNullOrEmpty(party.StringId) &&
                _clientHostAiEventEvidenceByPartyId.TryGetValue(party.StringId, out var partyEvidence))
            {
                ageSeconds = (DateTime.UtcNow - partyEvidence.Time).TotalSeconds;
                evidence = partyEvidence.Evidence;
                return ageSeconds <= ClientHostAiEventEvidenceMaxAge.TotalSeconds;
            }

            // Fall back to the leader-hero index when the party id itself has no evidence.
            var leaderHeroId = PartyIdResolver.ResolveLeaderHeroId(party);
            if (!string.IsNullOrEmpty(leaderHeroId) &&
                _clientHostAiEventEvidencePartyIdByLeaderHeroId.TryGetValue(leaderHeroId, out var evidencePartyId) &&
                _clientHostAiEventEvidenceByPartyId.TryGetValue(evidencePartyId, out partyEvidence))
            {
                ageSeconds = (DateTime.UtcNow - partyEvidence.Time).TotalSeconds;
                evidence = partyEvidence.Evidence;
                return ageSeconds <= ClientHostAiEventEvidenceMaxAge.TotalSeconds;
            }

            return false;
        }


        /// <summary>
        /// Returns an empty string when there is no fresh evidence. Otherwise it builds a one-line
        /// summary for display or logging.
        /// </summary>
        internal string GetHostAiEventEvidenceSummary(MobileParty party)
        {
            if (!TryGetFreshHostAiEventEvidence(party, out var evidence, out var ageSeconds))
                return string.Empty;

            // A type value that is not a defined BattleTypes member is shown as its number, e.g.
            // 99 gives "99". An undefined side is shown as "unknown".
            var eventType = Enum.IsDefined(typeof(MapEvent.BattleTypes), (int)evidence.EventType)
                ? ((MapEvent.BattleTypes)evidence.EventType).ToString()
                : evidence.EventType.ToString();
            var side = Enum.IsDefined(typeof(BattleSideEnum), (int)evidence.Side)
                ? ((BattleSideEnum)evidence.Side).ToString()
                : "unknown";
            var settlement = string.IsNullOrWhiteSpace(evidence.SettlementId)
                ? "none"
                : evidence.SettlementId;
            // Only the battle id is formatted with the invariant culture; the F1 fields below use
            // the current culture. An age of 2.345 seconds prints as 2.3.
            var battleId = evidence.BattleId == 0
                ? "none"
                : evidence.BattleId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return $"{eventType};side={side};settlement={settlement};battleId={battleId};age={ageSeconds:F1};" +
                   $"hostDist={evidence.DistanceToHostPlayer:F1};clientDist={evidence.DistanceToClientPlayer:F1}";
        }


        /// <summary>
        /// Returns true to report that a contact with a party that has fresh raid evidence has been
        /// handled. The log and the on-screen message are throttled, but the return value is not.
        /// </summary>
        internal bool TryHandleClientHostAiEventEvidenceContact(MobileParty other)
        {
            if (!CoopSession.IsClient || other == null || ReferenceEquals(other, MobileParty.MainParty))
                return false;
            if (!TryGetFreshHostAiEventEvidence(other, out var evidence, out var ageSeconds))
                return false;

            // Only raid evidence (event type 2) is handled here.
            if (evidence.EventType != 2)
                return false;

            var settlementEvidence = Settlement.Find(evidence.SettlementId ?? string.Empty);
            // The display name falls back to the settlement id when no settlement is found, and to
            // a fixed text when the id is null.
            var settlement = settlementEvidence?.Name?.ToString() ?? evidence.SettlementId ?? "unknown settlement";
            var contactKey = $"raid-contact|{other.StringId}";
            // The throttle is per party and uses a strict 3-second gap. A contact at 0 s logs, one
            // at 2 s is silent, and one at 3.5 s logs again.
            if (!_clientHostAiEventContactLogUtc.TryGetValue(contactKey, out var lastLoggedAt) ||
                DateTime.UtcNow - lastLoggedAt > TimeSpan.FromSeconds(3))
            {
                _clientHostAiEventContactLogUtc[contactKey] = DateTime.UtcNow;
                DiagnosticLog.LogToFile($"[CLIENT AI RAID EVIDENCE] Manifest click route blocked-free-party party={other.StringId} " +
                          $"settlement={evidence.SettlementId} ageSec={ageSeconds:F1} side={evidence.Side} " +
                          "reason=host-authored-raid-native-client-map-event-absent");
                InformationManager.DisplayMessage(new InformationMessage(
                    $"[BT RAID] {other.Name} is raiding {settlement} on the host.",
                    Colors.Yellow));
            }

            return true;
        }


        /// <summary>
        /// Client-only. It applies to host-authority, non-player battles of BattleType 1 with a
        /// nonzero id, and only while the player has no MapEvent, encounter or mission. It either
        /// refreshes an existing frozen MapEvent or creates one from the first party on each side,
        /// then freezes it with finalizing disallowed.
        /// </summary>
        private void TryEnsureClientRemoteHostBattlePresentationMapEvent(BattleStartPacket packet, string source)
        {
            if (!CoopSession.IsClient ||
                !packet.IsHostAuthority ||
                packet.IsPlayerInvolved ||
                packet.BattleType != 1 ||
                packet.BattleId == 0 ||
                MobileParty.MainParty?.MapEvent != null ||
                PlayerEncounter.Current != null ||
                Mission.Current != null)
            {
                return;
            }

            // A null PartyId falls back to the leader hero id. An empty PartyId does not fall
            // back; it is dropped by the filter. Repeated ids are collapsed.
            var attackerIds = (packet.AttackerParties ?? Array.Empty<BattlePartyRef>())
                .Select(r => r.PartyId ?? r.LeaderHeroId)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            var defenderIds = (packet.DefenderParties ?? Array.Empty<BattlePartyRef>())
                .Select(r => r.PartyId ?? r.LeaderHeroId)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (attackerIds.Length == 0 || defenderIds.Length == 0)
                return;

            // A stored MapEvent that is still unfinalized is reused: its sides are reattached and
            // it is frozen again, and no new battle is started.
            if (_clientRemoteHostBattlePresentationMapEvents.TryGetValue(packet.BattleId, out var existingMapEvent) &&
                existingMapEvent != null &&
                !existingMapEvent.IsFinalized)
            {
                AttachClientTakeoverSideParties(packet.BattleId, existingMapEvent.AttackerSide, attackerIds, "attacker-presentation-refresh");
                AttachClientTakeoverSideParties(packet.BattleId, existingMapEvent.DefenderSide, defenderIds, "defender-presentation-refresh");
                FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Add(existingMapEvent);
                FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(existingMapEvent, false);
                TrackClientLocalTakeoverMapEventParticipants(packet.BattleId, existingMapEvent, "client-remote-host-battle-presentation-refresh");
                if (DiagnosticLog.IsVerbose())
                {
                    DiagnosticLog.LogVerbose($"[CLIENT AI BATTLE PRESENTATION] Refreshed frozen native MapEvent battleId={packet.BattleId} " +
                              $"source={source} mapEvent={existingMapEvent.StringId} attackers={string.Join(",", attackerIds)} defenders={string.Join(",", defenderIds)}");
                }
                return;
            }

            // Only the first id on each side is used to find or start the battle. The other
            // parties join through AttachClientTakeoverSideParties.
            var attacker = FindMobilePartyById(attackerIds[0]);
            var defender = FindMobilePartyById(defenderIds[0]);
            if (attacker?.Party == null || defender?.Party == null || !attacker.IsActive || !defender.IsActive)
                return;

            // If either party is already in a MapEvent, that event is adopted instead of starting
            // a new battle.
            var mapEvent = attacker.MapEvent ?? defender.MapEvent;
            if (mapEvent == null)
            {
                try
                {
                    // The flag is set only for the length of ApplyStartBattle, and the finally
                    // block clears it even when the call throws.
                    _isInitiatingClientBattle = true;
                    StartBattleAction.ApplyStartBattle(attacker, defender);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.LogToFile($"[CLIENT AI BATTLE PRESENTATION] Create failed battleId={packet.BattleId} " +
                              $"source={source} attacker={attacker.StringId} defender={defender.StringId} ex={ex.GetBaseException().Message}");
                    return;
                }
                finally
                {
                    _isInitiatingClientBattle = false;
                }
                // ApplyStartBattle returns nothing, so the new MapEvent is read back from the two
                // parties.
                mapEvent = attacker.MapEvent ?? defender.MapEvent;
            }
            if (mapEvent == null || mapEvent.IsFinalized)
                return;

            AttachClientTakeoverSideParties(packet.BattleId, mapEvent.AttackerSide, attackerIds, "attacker-presentation");
            AttachClientTakeoverSideParties(packet.BattleId, mapEvent.DefenderSide, defenderIds, "defender-presentation");
            // These mappings are what the refresh branch above and
            // IsClientRemoteHostBattlePresentationParticipant look up by battle id.
            _battleIds[mapEvent] = packet.BattleId;
            _clientRemoteHostBattlePresentationMapEvents[packet.BattleId] = mapEvent;
            FreezeJoinBattleMapEventPatch.ClientFrozenMapEvents.Add(mapEvent);
            FreezeJoinBattleMapEventPatch.SetClientFrozenMapEventFinalizeAllowed(mapEvent, false);
            TrackClientLocalTakeoverMapEventParticipants(packet.BattleId, mapEvent, "client-remote-host-battle-presentation");

            if (DiagnosticLog.IsVerbose())
            {
                DiagnosticLog.LogVerbose($"[CLIENT AI BATTLE PRESENTATION] Frozen native MapEvent battleId={packet.BattleId} " +
                          $"source={source} mapEvent={mapEvent.StringId} attackers={string.Join(",", attackerIds)} defenders={string.Join(",", defenderIds)}");
            }
        }


        /// <summary>
        /// Client-only and host-authority only. Applies each ref's troop snapshot to its resolved
        /// party and skips refs with no troop types, ghost parties, the main party and inactive
        /// parties. Failures are logged with their reason.
        /// </summary>
        private void ApplyHostBattleStartParticipantRosters(BattleStartPacket packet)
        {
            if (!CoopSession.IsClient || !packet.IsHostAuthority)
                return;

            var allRefs = (packet.AttackerParties ?? Array.Empty<BattlePartyRef>())
                .Concat(packet.DefenderParties ?? Array.Empty<BattlePartyRef>());
            foreach (var r in allRefs)
            {
                if (r.TroopTypeIds == null || r.TroopTypeIds.Length == 0)
                    continue;

                // A null PartyId is checked as an empty string, so the ghost lookup never gets
                // null.
                if (CoopSession.GhostPartyIds.Contains(r.PartyId ?? string.Empty))
                    continue;

                var party = DiagnoseBattleRef(r).Witness;
                if (party == null || ReferenceEquals(party, MobileParty.MainParty) || !party.IsActive)
                    continue;

                // A party already in a local battle keeps its roster, unless that battle is this
                // battle's own presentation MapEvent.
                if (party.MapEvent != null || party.Party?.MapEventSide != null)
                {
                    if (!IsClientRemoteHostBattlePresentationParticipant(packet.BattleId, party))
                    {
                        if (DiagnosticLog.IsVerbose())
                        {
                            DiagnosticLog.LogVerbose($"[CLIENT BATTLE SNAPSHOT] Skip roster apply battleId={packet.BattleId} " +
                                      $"party={party.StringId} reason=local-map-event-active");
                        }
                        continue;
                    }
                }

                if (!TryApplyBattleStartRosterSnapshot(party, r, packet.BattleId, out var applyReason))
                    DiagnosticLog.LogToFile($"[CLIENT BATTLE SNAPSHOT] Roster apply failed battleId={packet.BattleId} " +
                              $"party={party.StringId} reason={applyReason}");
            }
        }

        /// <summary>
        /// True only when the party's MapEvent, taken directly or through its MapEventSide, is the
        /// very same object as the stored unfinalized presentation MapEvent for this battle id.
        /// </summary>
        private bool IsClientRemoteHostBattlePresentationParticipant(uint battleId, MobileParty party)
        {
            if (!CoopSession.IsClient || party == null)
                return false;

            if (!_clientRemoteHostBattlePresentationMapEvents.TryGetValue(battleId, out var mapEvent) ||
                mapEvent == null ||
                mapEvent.IsFinalized)
            {
                return false;
            }

            var partyMapEvent = party.MapEvent ?? party.Party?.MapEventSide?.MapEvent;
            return ReferenceEquals(partyMapEvent, mapEvent);
        }

    }
}
