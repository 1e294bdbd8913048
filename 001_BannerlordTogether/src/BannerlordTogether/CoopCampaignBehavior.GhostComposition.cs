/*
 * Mirrors the local player's party to other peers as a "ghost". It builds a composition packet
 * from the main party's member roster and a hero-stats packet from the main hero, then sends each
 * through whichever of the server or client exists; the host also passes each to PacketDispatcher
 * locally. The signature of the last sent composition, together with first-sent flags and timers,
 * decides when a flush resends. Captivity clears that state and sends a despawn. Host auto-wait on
 * settlement enter and leave, conversation and map-readiness checks, a hotkey battle-staging
 * helper, envelope dequeue and save sync of the ghost hero id sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Authority;
using BannerlordTogether.Diagnostics;
using BannerlordTogether.Network;
using Diagnostics;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace BannerlordTogether
{
    public partial class CoopCampaignBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Picks one eligible lord party and the largest bandit party, moves both next to the main
        /// party, holds the bandit and orders the lord to engage it. It returns false with a yellow
        /// message when the campaign is not loaded or no candidate exists, and with a red message
        /// when an exception is thrown.
        /// </summary>
        internal bool TryStageCtrlAHotkeyAiBattle(
            out string message,
            out Color color,
            out MobileParty stagedLord,
            out MobileParty stagedBandit,
            bool deterministicFirst = false
        )
        {
            // Cleared before the try so that every failure path, including the catch, leaves both
            // out parties null.
            stagedLord = null;
            stagedBandit = null;
            try
            {
                // Every out value is assigned on each return path, so callers can show the message
                // and colour regardless of the result.
                if (Campaign.Current == null || MobileParty.MainParty == null)
                {
                    message = "[BT] Ctrl+A: campaign not loaded";
                    color = TaleWorlds.Library.Colors.Yellow;
                    return false;
                }

                var mainPos = MobileParty.MainParty.Position.ToVec2();

                // Eligible lords are active parties with a leader hero that are neither ghost
                // parties (matched by StringId) nor the player's group leader party. They are
                // ordered by head count ascending, then by ordinal StringId, so the list order is
                // stable between presses.
                var lords = Campaign.Current.MobileParties
                    .Where(party =>
                        party.LeaderHero != null
                        && party.IsActive
                        && !CoopSession.GhostPartyIds.Contains(party.StringId)
                        && !party.IsPlayerGroupLeaderParty()
                    )
                    .OrderBy(party => party.MemberRoster.TotalManCount) // smallest first
                    .ThenBy(party => party.StringId, StringComparer.Ordinal)
                    .ToList();
                // Only one bandit party is chosen: the active one with the most men, with ties
                // broken by ordinal StringId.
                var bandits = Campaign.Current.MobileParties
                    .Where(party =>
                        party.IsBandit
                        && party.IsActive
                        && !party.IsPlayerGroupLeaderParty()
                    )
                    .OrderByDescending(party => party.MemberRoster.TotalManCount)
                    .ThenBy(party => party.StringId, StringComparer.Ordinal)
                    .FirstOrDefault();

                // Lords are checked before bandits, so when both are missing the message names
                // only the lord case.
                if (lords.Count == 0)
                {
                    message = "[BT] Ctrl+A: no active solo lord party found on map";
                    color = TaleWorlds.Library.Colors.Yellow;
                    return false;
                }
                if (bandits == null)
                {
                    message = "[BT] Ctrl+A: no active bandit party found on map";
                    color = TaleWorlds.Library.Colors.Yellow;
                    return false;
                }

                // Repeated keypresses cycle through the eligible lords.
                var lordIndex = deterministicFirst ? 0 : _aHotkeyLordIndex % lords.Count;
                // With three eligible lords and the counter at 4, the index is 4 % 3 = 1, which is
                // the second-smallest party. With deterministicFirst set, the smallest lord is
                // always chosen.
                var lord = lords[lordIndex];
                // The counter advances only on the cycling path, so a deterministic call does not
                // shift the next manual press.
                if (!deterministicFirst)
                {
                    _aHotkeyLordIndex++;
                }

                // Slightly offset the bandit so engagement starts cleanly.
                var banditPos = new Vec2(mainPos.X + 4f, mainPos.Y);
                // Both parties sit 4 units east of the player on X; the lord is a further 0.3 up
                // on Y, so the two are never placed on exactly the same point.
                var lordPos = new Vec2(mainPos.X + 4f, mainPos.Y + 0.3f);

                bandits.Position = new CampaignVec2(banditPos, true);
                lord.Position = new CampaignVec2(lordPos, true);

                // Holding the bandit keeps it at the staged point while the lord approaches using
                // the game's own engage order across all navigation types.
                bandits.SetMoveModeHold();
                lord.SetMoveEngageParty(
                    bandits,
                    MobileParty.NavigationType.All);

                // Marking the visuals dirty makes both moved parties redraw at their new
                // positions.
                bandits.Party?.SetVisualAsDirty();
                lord.Party?.SetVisualAsDirty();

                stagedLord = lord;
                stagedBandit = bandits;
                // The success message shows each party's name with its head count, for example
                // "Lord (12) -> Bandits (20)".
                message =
                    $"[BT] Ctrl+A: {lord.Name} ({lord.MemberRoster.TotalManCount}) -> " +
                    $"{bandits.Name} ({bandits.MemberRoster.TotalManCount}), native engage";
                color = TaleWorlds.Library.Colors.Green;
                return true;
            }
            catch (Exception ex)
            {
                message = "[BT] Ctrl+A error: " + ex.Message;
                color = TaleWorlds.Library.Colors.Red;
                return false;
            }
        }
        /// <summary>
        /// Reports a conversation as live when the conversation context is anything other than
        /// Default, or when the conversation manager reports an active flow or a conversation in
        /// progress. A missing campaign counts as no conversation.
        /// </summary>
        private static bool IsLocalConversationActive()
        {
            var campaign = TaleWorlds.CampaignSystem.Campaign.Current;
            if (campaign == null)
            {
                return false;
            }

            if (campaign.CurrentConversationContext != TaleWorlds.CampaignSystem.ConversationContext.Default)
            {
                return true;
            }

            try
            {
                if (campaign.ConversationManager?.IsConversationFlowActive ?? false)
                {
                    return true;
                }

                if (campaign.ConversationManager?.IsConversationInProgress ?? false)
                {
                    return true;
                }
            }
            catch
            {
                // If the campaign UI is mid-transition, assume the conversation is still live.
                return true;
            }

            return false;
        }

        /// <summary>
        /// The map counts as ready only when the active game state is a MapState that the user has
        /// not disabled and the map screen exists and reports IsReady. A null state manager fails
        /// the pattern check and returns false without dereferencing it.
        /// </summary>
        private static bool IsCampaignMapReady()
        {
            var gameState = TaleWorlds.Core.GameStateManager.Current;
            if (gameState?.ActiveState is not MapState || gameState.ActiveStateDisabledByUser)
            {
                return false;
            }

            return SandBox.View.Map.MapScreen.Instance?.IsReady ?? false;
        }

        /// <summary>
        /// Runs only on a host whose session is Ready, with a campaign loaded and a remote ghost
        /// hero present. It hands that hero and a reason tag to CoopClientPlayerStateBehavior; if
        /// that behavior is not registered, the null-conditional call does nothing.
        /// </summary>
        private void TryRestoreHostRemoteSpouseState()
        {
            if (!CoopSession.IsHost ||
                CoopSession.State != CoopSessionState.Ready ||
                TaleWorlds.CampaignSystem.Campaign.Current == null ||
                RemoteGhostHero == null)
            {
                return;
            }

            TaleWorlds.CampaignSystem.Campaign.Current
                .GetCampaignBehavior<CoopClientPlayerStateBehavior>()
                ?.TryRestoreHostRemoteSpouseState(RemoteGhostHero, "coop-campaign-ready-tick");
        }

        /// <summary>
        /// Edge-triggered on _ghostDespawnedForCaptivity. On the first call that finds the main
        /// hero a prisoner, it logs, resets the composition and hero-stats send state, and sends a
        /// single despawn. Later prisoner calls return at once. On the first call after release, it
        /// logs and resets the same state without sending anything.
        /// </summary>
        private void HandleCaptivityGhostDespawn()
        {
            if (Hero.MainHero?.IsPrisoner == true)
            {
                if (!_ghostDespawnedForCaptivity)
                {
                    DiagnosticLog2.Info(
                        "[GHOST COMPOSITION] CaptivityDespawn enter " +
                        BuildLocalGhostCompositionRosterSummary());
                    DiagnosticLog2.Trace(
                        "[TRACE IGNORE] HandleCaptivityGhostDespawn prisoner-enter main=" +
                        PartyDiagnostics.DescribeParty(MobileParty.MainParty) +
                        " ctx=" + PartyDiagnostics.DescribeMainPartyState());
                    _ghostDespawnedForCaptivity = true;
                    _ghostCompositionFirstSent = false;
                    _ghostCompositionTimer = 0f;
                    _ghostCompositionChangeTimer = 0f;
                    // Clearing the signature together with the first-sent flag makes the next
                    // flush send whatever the contents are. The flag is what forces the send for
                    // an empty party, whose built signature is also empty and so would not count
                    // as changed.
                    _lastGhostCompositionSignature = "";
                    _heroStatsFirstSent = false;
                    _heroStatsTimer = 0f;
                    // The despawn goes out only once per captivity because the flag was set just
                    // above.
                    SendPlayerDespawn();
                }
                return;
            }

            if (_ghostDespawnedForCaptivity)
            {
                DiagnosticLog2.Info(
                    "[GHOST COMPOSITION] CaptivityDespawn exit " +
                    BuildLocalGhostCompositionRosterSummary());
                DiagnosticLog2.Trace(
                    "[TRACE IGNORE] HandleCaptivityGhostDespawn prisoner-exit main=" +
                    PartyDiagnostics.DescribeParty(MobileParty.MainParty) +
                    " ctx=" + PartyDiagnostics.DescribeMainPartyState());
                // Nothing is sent on release. The reset flags and timers make the next flush treat
                // the ghost as never sent, so a fresh composition goes out.
                _ghostDespawnedForCaptivity = false;
                _ghostCompositionFirstSent = false;
                _ghostCompositionTimer = 0f;
                _ghostCompositionChangeTimer = 0f;
                _lastGhostCompositionSignature = "";
                _heroStatsFirstSent = false;
                _heroStatsTimer = 0f;
            }
        }

        /// <summary>
        /// Verbose-only trace of the main party. It runs only while that party is ignored, the main
        /// hero is a prisoner, or an encounter exists, and it logs at most once every two seconds.
        /// </summary>
        private void EmitVerboseMainPartyIgnoreState()
        {
            if (!CoopSession.EnableVerboseLogging)
            {
                return;
            }

            var mainParty = MobileParty.MainParty;
            if (mainParty == null)
            {
                return;
            }

            var shouldTrace = mainParty.ShouldBeIgnored ||
                              Hero.MainHero?.IsPrisoner == true ||
                              PlayerEncounter.Current != null;
            if (!shouldTrace)
            {
                return;
            }

            if (DateTime.UtcNow < _nextVerboseMainPartyIgnoreLogUtc)
            {
                return;
            }

            // The deadline moves before the log is written. A trace at time t suppresses every
            // call until t plus two seconds of UTC time.
            _nextVerboseMainPartyIgnoreLogUtc = DateTime.UtcNow.AddSeconds(2);
            DiagnosticLog2.Trace(
                "[TRACE IGNORE] MainParty state " +
                PartyDiagnostics.DescribeParty(mainParty) +
                " ctx=" + PartyDiagnostics.DescribeMainPartyState());
        }

        /// <summary>
        /// A host broadcasts the despawn reliably and a client sends it to its server. A session
        /// that is neither sends nothing. On the host the despawn is also ingested locally through
        /// PacketDispatcher with the sender's name as the source tag.
        /// </summary>
        private static void SendPlayerDespawn()
        {
            var despawnPacket = PacketSerializer.SerializePlayerDespawn();
            DiagnosticLog.Write("[NET] Send PlayerDespawn");
            if (CoopSession.IsHost)
            {
                CoopSession.Server?.BroadcastRawReliable(despawnPacket);
            }
            else if (CoopSession.IsClient)
            {
                CoopSession.Client?.SendRaw(despawnPacket);
            }

            if (CoopSession.IsHost)
            {
                PacketDispatcher.GetInstance().IngestPlayerDespawn("SendPlayerDespawn");
            }
        }

        /// <summary>
        /// Builds a one-line diagnostic of the main party and captivity. The captor id is the
        /// captor's mobile party id, else its settlement id, else empty. isPrisoner is set when
        /// either the prisoner flag or a captor party is present. A missing main party yields
        /// "none" and zeros.
        /// </summary>
        private static string BuildLocalGhostCompositionRosterSummary()
        {
            var mainParty = MobileParty.MainParty;
            var mainHero = Hero.MainHero;
            var captorId = mainHero?.PartyBelongedToAsPrisoner?.MobileParty?.StringId
                ?? mainHero?.PartyBelongedToAsPrisoner?.Settlement?.StringId
                ?? "";
            var captorState = mainHero?.PartyBelongedToAsPrisoner?.MobileParty != null
                ? PartyDiagnostics.DescribeParty(mainHero.PartyBelongedToAsPrisoner.MobileParty)
                : "party=null";
            var isPrisoner = mainHero?.IsPrisoner == true || mainHero?.PartyBelongedToAsPrisoner != null;
            return
                $"party={mainParty?.StringId ?? "none"} " +
                $"active={(mainParty?.IsActive == true ? 1 : 0)} " +
                $"leader={mainParty?.LeaderHero?.StringId ?? "none"} " +
                $"mapEvent={mainParty?.MapEvent?.StringId ?? "none"} " +
                $"members={mainParty?.MemberRoster?.TotalManCount ?? 0} " +
                $"regularMembers={CountRosterCharacters(mainParty?.MemberRoster, false, false)} " +
                $"regularWounded={CountRosterCharacters(mainParty?.MemberRoster, false, true)} " +
                $"heroMembers={CountRosterCharacters(mainParty?.MemberRoster, true, false)} " +
                $"prisoners={mainParty?.PrisonRoster?.TotalManCount ?? 0} " +
                $"nonHeroPrisoners={CountRosterCharacters(mainParty?.PrisonRoster, false, false)} " +
                $"heroPrisoners={CountRosterCharacters(mainParty?.PrisonRoster, true, false)} " +
                $"isPrisoner={(isPrisoner ? 1 : 0)} captor={captorId} captorState=[{captorState}]";
        }

        /// <summary>
        /// Sums Number, or WoundedNumber when woundedOnly is set, over elements whose IsHero equals
        /// includeHeroes. A null roster or a null character contributes zero. Example: ten regulars
        /// with two wounded plus one hero give 10 for (false,false), 2 for (false,true) and 1 for
        /// (true,false).
        /// </summary>
        private static int CountRosterCharacters(
            TaleWorlds.CampaignSystem.Roster.TroopRoster roster,
            bool includeHeroes,
            bool woundedOnly)
        {
            if (roster == null)
            {
                return 0;
            }

            var total = 0;
            foreach (var element in roster.GetTroopRoster())
            {
                if (element.Character == null || element.Character.IsHero != includeHeroes)
                {
                    continue;
                }

                total += woundedOnly ? element.WoundedNumber : element.Number;
            }

            return total;
        }

        /// <summary>
        /// Does nothing until the session is ready and while a single-player native battle is
        /// running. It sends when nothing has been sent yet, when the signature changed, or when
        /// forced. Each send resets both timers and stores the new signature as the last sent.
        /// </summary>
        internal void FlushLocalGhostComposition(string reason, bool forceIfUnchanged = false)
        {
            if (!CoopSession.IsSessionReady || CoopSession.InSpNativeBattle)
            {
                return;
            }

            // changed is false both when the signature matches the last one sent and when there is
            // no main party.
            var changed = TryBuildGhostComposition(out var ghostPacket, out var ghostSignature);
            if (!_ghostCompositionFirstSent || changed || forceIfUnchanged)
            {
                _ghostCompositionTimer = 0f;
                _ghostCompositionChangeTimer = 0f;
                _ghostCompositionFirstSent = true;
                _lastGhostCompositionSignature = ghostSignature;
                SendGhostComposition(ghostPacket);
                DiagnosticLog2.Debug(
                    $"[GHOST COMPOSITION] Flush reason={reason} changed={changed} " +
                    $"forced={forceIfUnchanged} troops={ghostPacket.TroopCounts?.Sum() ?? 0} " +
                    $"companions={ghostPacket.CompanionHeroIds?.Length ?? 0}");
            }
        }

        /// <summary>
        /// Uses two passes over the member roster. The first counts troop and hero entries to size
        /// parallel arrays; the second fills them and a signature part per entry. The main hero and
        /// entries with zero Number are excluded in both passes. It returns true when the joined
        /// signature differs from the stored one, but leaves storing it to the caller.
        /// </summary>
        private bool TryBuildGhostComposition(out GhostCompositionPacket packet, out string signature)
        {
            packet = default;
            signature = "";

            var party = MobileParty.MainParty;
            if (party == null)
            {
                return false;
            }

            var mainHero = Hero.MainHero?.CharacterObject;
            var members = party.MemberRoster.GetTroopRoster();
            var troopCount = 0;
            var heroCount = 0;
            foreach (var item in members)
            {
                // These conditions are the inverse of the skip test in the second pass, so the
                // fill indexes cannot run past the array sizes counted here.
                if (item.Character != null && item.Character != mainHero && item.Number > 0)
                {
                    if (item.Character.IsHero)
                    {
                        heroCount++;
                    }
                    else
                    {
                        troopCount++;
                    }
                }
            }

            var troopTypeIds = new string[troopCount];
            var troopCounts = new int[troopCount];
            var troopWounded = new int[troopCount];
            var companionHeroIds = new string[heroCount];
            var companionNames = new string[heroCount];
            var companionFirstNames = new string[heroCount];
            var companionTemplateIds = new string[heroCount];
            var companionIsFemale = new bool[heroCount];
            var companionCultureIds = new string[heroCount];
            var companionAges = new float[heroCount];
            var companionBodyPropertiesXml = new string[heroCount];
            var companionBattleEquipmentCodes = new string[heroCount];
            var companionCivilianEquipmentCodes = new string[heroCount];
            var companionWounded = new int[heroCount];
            // One slot per counted entry, whether troop or hero, in roster order.
            var signatureParts = new string[troopCount + heroCount];
            var troopIndex = 0;
            var companionIndex = 0;
            var signatureIndex = 0;
            foreach (var item in members)
            {
                if (item.Character == null || item.Character == mainHero || item.Number <= 0)
                {
                    continue;
                }

                if (item.Character.IsHero)
                {
                    var hero = item.Character.HeroObject;
                    // A hero entry with no HeroObject was counted in the first pass but is skipped
                    // here, which can leave companion slots unfilled. Troop entries have no such
                    // skip, so only the companion arrays may need shrinking.
                    if (hero == null)
                    {
                        continue;
                    }

                    // The id is the CompanionMirror key when one exists, else the hero's StringId,
                    // else the character's StringId, else empty.
                    var companionId = CompanionMirror.TryFindMirrorKey(hero, out var mirrorKey)
                        ? mirrorKey
                        : hero.StringId ?? item.Character.StringId ?? "";
                    companionHeroIds[companionIndex] = companionId;
                    companionNames[companionIndex] = hero.Name?.ToString() ?? "";
                    companionFirstNames[companionIndex] = hero.FirstName?.ToString() ?? hero.Name?.ToString() ?? "";
                    companionTemplateIds[companionIndex] = hero.Template?.StringId ?? "";
                    companionIsFemale[companionIndex] = hero.IsFemale;
                    companionCultureIds[companionIndex] = hero.Culture?.StringId ?? "";
                    companionAges[companionIndex] = hero.Age;
                    companionBodyPropertiesXml[companionIndex] = hero.BodyProperties.ToString();
                    companionBattleEquipmentCodes[companionIndex] = hero.BattleEquipment?.CalculateEquipmentCode() ?? "";
                    companionCivilianEquipmentCodes[companionIndex] = hero.CivilianEquipment?.CalculateEquipmentCode() ?? "";
                    // A companion's wound state is sent as 0 or 1 rather than a count.
                    companionWounded[companionIndex] = item.WoundedNumber > 0 ? 1 : 0;
                    // Every companion field sent is part of the signature, so any change to one of
                    // them triggers a resend. Ages are formatted to two decimals: 24.001 and
                    // 24.004 both give "24.00" and count as unchanged, while 24.01 differs.
                    signatureParts[signatureIndex++] =
                        "hero:" + companionId + ":" + companionNames[companionIndex] + ":" + companionFirstNames[companionIndex] + ":" +
                        companionTemplateIds[companionIndex] + ":" + companionIsFemale[companionIndex] + ":" +
                        companionCultureIds[companionIndex] + ":" + companionAges[companionIndex].ToString("F2") + ":" +
                        companionBodyPropertiesXml[companionIndex] + ":" + companionBattleEquipmentCodes[companionIndex] + ":" +
                        companionCivilianEquipmentCodes[companionIndex] + ":" + companionWounded[companionIndex];
                    companionIndex++;
                    continue;
                }

                troopTypeIds[troopIndex] = item.Character.StringId;
                troopCounts[troopIndex] = item.Number;
                troopWounded[troopIndex] = item.WoundedNumber;
                // A troop part is id, count and wounded joined by colons, for example
                // "recruit:12:3"; a change to either number triggers a resend.
                signatureParts[signatureIndex++] = item.Character.StringId + ":" + item.Number + ":" + item.WoundedNumber;
                troopIndex++;
            }

            // Shrinking every companion array to the filled count keeps them equal in length and
            // free of null slots left by skipped heroes.
            if (companionIndex != heroCount)
            {
                Array.Resize(ref companionHeroIds, companionIndex);
                Array.Resize(ref companionNames, companionIndex);
                Array.Resize(ref companionFirstNames, companionIndex);
                Array.Resize(ref companionTemplateIds, companionIndex);
                Array.Resize(ref companionIsFemale, companionIndex);
                Array.Resize(ref companionCultureIds, companionIndex);
                Array.Resize(ref companionAges, companionIndex);
                Array.Resize(ref companionBodyPropertiesXml, companionIndex);
                Array.Resize(ref companionBattleEquipmentCodes, companionIndex);
                Array.Resize(ref companionCivilianEquipmentCodes, companionIndex);
                Array.Resize(ref companionWounded, companionIndex);
            }

            packet = new GhostCompositionPacket
            {
                TroopTypeIds = troopTypeIds,
                TroopCounts = troopCounts,
                TroopWounded = troopWounded,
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
                CompanionWounded = companionWounded
            };
            // Take drops the unused trailing slots that skipped heroes leave behind. Parts follow
            // roster order, so reordering the same troops also changes the signature.
            signature = string.Join("|", signatureParts.Take(signatureIndex));
            return !string.Equals(signature, _lastGhostCompositionSignature, StringComparison.Ordinal);
        }

        /// <summary>
        /// The packet goes through whichever of Server and Client is non-null; on the host it is
        /// also ingested locally through PacketDispatcher.
        /// </summary>
        private static void SendGhostComposition(GhostCompositionPacket packet)
        {
            CoopSession.Server?.BroadcastGhostComposition(packet);
            CoopSession.Client?.SendGhostComposition(packet);
            if (CoopSession.IsHost)
            {
                PacketDispatcher.GetInstance().IngestGhostComposition(packet);
            }
        }

        /// <summary>
        /// Fails only when there is no main hero. Skills are read only if a HeroDeveloper exists
        /// and are otherwise sent as empty arrays. Every attribute is always included, but only the
        /// perks the hero has. Ids and values are kept as index-aligned lists.
        /// </summary>
        private static bool TryBuildGhostHeroStats(out GhostHeroStatsPacket packet)
        {
            packet = default;
            var hero = Hero.MainHero;
            if (hero == null)
            {
                return false;
            }

            var skillIds = new List<string>();
            var skillValues = new List<int>();
            if (hero.HeroDeveloper != null)
            {
                foreach (var skill in Skills.All)
                {
                    skillIds.Add(skill.StringId);
                    skillValues.Add(hero.GetSkillValue(skill));
                }
            }

            var attributeIds = new List<string>();
            var attributeValues = new List<int>();
            foreach (var attribute in Attributes.All)
            {
                attributeIds.Add(attribute.StringId);
                attributeValues.Add(hero.GetAttributeValue(attribute));
            }

            var perkIds = new List<string>();
            foreach (var perk in PerkObject.All)
            {
                if (hero.GetPerkValue(perk))
                {
                    perkIds.Add(perk.StringId);
                }
            }

            packet = new GhostHeroStatsPacket
            {
                SkillIds = skillIds.ToArray(),
                SkillValues = skillValues.ToArray(),
                AttributeIds = attributeIds.ToArray(),
                AttributeValues = attributeValues.ToArray(),
                PerkIds = perkIds.ToArray()
            };
            return true;
        }

        private static void SendGhostHeroStats(GhostHeroStatsPacket packet, string reason)
        {
            // Logs the array lengths plus four sample skills before sending, which makes a packet
            // with no skills easy to spot.
            DiagnosticLog.Write(
                $"[Ghost] SendHeroStats reason={reason} " +
                $"skills={packet.SkillIds?.Length ?? 0} attrs={packet.AttributeIds?.Length ?? 0} " +
                $"perks={packet.PerkIds?.Length ?? 0} " +
                DescribeGhostHeroStats(packet));
            CoopSession.Server?.BroadcastGhostHeroStats(packet);
            CoopSession.Client?.SendGhostHeroStats(packet);
            if (CoopSession.IsHost)
            {
                PacketDispatcher.GetInstance().IngestGhostHeroStats(packet);
            }
        }

        /// <summary>
        /// Each sample skill is -1 when absent from the packet, so a hero without a HeroDeveloper
        /// logs riding=-1 and the same for the other three.
        /// </summary>
        private static string DescribeGhostHeroStats(GhostHeroStatsPacket packet)
        {
            var riding = GetPacketSkillValue(packet, DefaultSkills.Riding.StringId);
            var athletics = GetPacketSkillValue(packet, DefaultSkills.Athletics.StringId);
            var oneHanded = GetPacketSkillValue(packet, DefaultSkills.OneHanded.StringId);
            var steward = GetPacketSkillValue(packet, DefaultSkills.Steward.StringId);
            return $"riding={riding} athletics={athletics} one_handed={oneHanded} steward={steward}";
        }

        /// <summary>
        /// A linear scan over the shorter of the id and value arrays, so mismatched or null arrays
        /// never index out of range. It returns -1 when the id is not found.
        /// </summary>
        private static int GetPacketSkillValue(GhostHeroStatsPacket packet, string skillId)
        {
            var count = Math.Min(packet.SkillIds?.Length ?? 0, packet.SkillValues?.Length ?? 0);
            for (var i = 0; i < count; i++)
            {
                if (string.Equals(packet.SkillIds[i], skillId, StringComparison.Ordinal))
                {
                    return packet.SkillValues[i];
                }
            }

            return -1;
        }

        /// <summary>
        /// A host reads from the server queue and a client from the client queue; the host check
        /// runs first. With no live endpoint it returns false and a default envelope.
        /// </summary>
        private bool TryDequeueIncoming(out NetworkEnvelope envelope)
        {
            if (CoopSession.IsHost && CoopSession.Server != null)
            {
                return CoopSession.Server.TryDequeueEnvelope(out envelope);
            }

            if (CoopSession.IsClient && CoopSession.Client != null)
            {
                return CoopSession.Client.TryDequeueEnvelope(out envelope);
            }

            envelope = default;
            return false;
        }


        /// <summary>
        /// Only the ghost hero's string id is persisted, under the "GhostHeroStringId" key.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            dataStore.SyncData("GhostHeroStringId", ref _savedGhostHeroStringId);
        }

        /// <summary>
        /// Reacts only to the main party entering a non-null settlement. A client asks
        /// SiegeSyncBehavior for a merged defense of that settlement and stops. A host only raises
        /// the auto-wait flag that TryApplyAutoWait reads; any other role does nothing.
        /// </summary>
        private void OnSettlementEntered(MobileParty party, Settlement settlement, Hero hero)
        {
            if (party != MobileParty.MainParty)
            {
                return;
            }

            if (settlement == null)
            {
                return;
            }

            if (CoopSession.IsClient)
            {
                SiegeSyncBehavior.Instance?.TryRequestMergedDefenseForSettlement(
                    settlement,
                    "settlement-entered");
                return;
            }

            if (!CoopSession.IsHost)
            {
                return;
            }

            _autoWaitActive = true;
        }

        /// <summary>
        /// Host-only and only for the main party. It clears the auto-wait flag, stops the
        /// encounter's player waiting, and ends any wait that is running in the current menu.
        /// </summary>
        private void OnSettlementLeft(MobileParty party, Settlement settlement)
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            if (party != MobileParty.MainParty)
            {
                return;
            }

            _autoWaitActive = false;
            if (PlayerEncounter.Current != null)
            {
                PlayerEncounter.Current.IsPlayerWaiting = false;
            }

            var currentMenu = Campaign.Current?.CurrentMenuContext?.GameMenu;
            if (currentMenu != null && currentMenu.IsWaitActive)
            {
                currentMenu.EndWait();
            }
        }

        /// <summary>
        /// Runs only on a host while auto-wait is on. When the current menu resolves to a siege
        /// settlement, waiting is turned off and the call returns. Otherwise it marks the player as
        /// waiting, then either switches menus or, if no switch happened, starts the menu wait if
        /// it is not already running.
        /// </summary>
        private void TryApplyAutoWait()
        {
            if (!CoopSession.IsHost)
            {
                return;
            }

            if (!_autoWaitActive)
            {
                return;
            }

            var menuId = Campaign.Current?.CurrentMenuContext?.GameMenu?.StringId;
            if (SiegeContext.TryResolveSiegeSettlement(menuId, out var suspendedSettlement))
            {
                if (PlayerEncounter.Current != null)
                {
                    PlayerEncounter.Current.IsPlayerWaiting = false;
                }

                DiagnosticLog2.Trace(
                    "[AUTO WAIT] Host siege-flow suspension menu=" + (menuId ?? "none") +
                    " settlement=" + (suspendedSettlement?.StringId ?? "none"));
                return;
            }

            if (PlayerEncounter.Current != null)
            {
                PlayerEncounter.Current.IsPlayerWaiting = true;
            }

            // A menu switch ends this call, so StartWait is never applied to a menu that is being
            // replaced.
            if (TryApplyAutoWaitInterruptTransition())
            {
                return;
            }

            var currentMenu = Campaign.Current?.CurrentMenuContext?.GameMenu;
            if (currentMenu != null && !currentMenu.IsWaitActive)
            {
                currentMenu.StartWait();
            }
        }

        /// <summary>
        /// Switches to the encounter model's generic state menu when that id is non-empty and
        /// differs from the current menu id, and returns true. If the current menu already is the
        /// target, it returns false and the caller starts waiting there.
        /// </summary>
        private bool TryApplyAutoWaitInterruptTransition()
        {
            var campaign = Campaign.Current;
            var menuContext = campaign?.CurrentMenuContext;
            var currentMenuId = menuContext?.GameMenu?.StringId;
            if (campaign == null || menuContext?.GameMenu == null || string.IsNullOrEmpty(currentMenuId))
            {
                return false;
            }

            var targetMenuId = campaign.Models?.EncounterGameMenuModel?.GetGenericStateMenu() ?? string.Empty;
            if (string.IsNullOrEmpty(targetMenuId) ||
                string.Equals(targetMenuId, currentMenuId, StringComparison.Ordinal))
            {
                return false;
            }

            DiagnosticLog2.Trace(
                "[AUTO WAIT] Host interrupt transition current=" + currentMenuId +
                " target=" + targetMenuId +
                " settlement=" + (MobileParty.MainParty?.CurrentSettlement?.StringId ?? "none"));
            // The trace is written before the switch so the log records the menu being left.
            GameMenu.SwitchToMenu(targetMenuId);
            return true;
        }
    }
}
