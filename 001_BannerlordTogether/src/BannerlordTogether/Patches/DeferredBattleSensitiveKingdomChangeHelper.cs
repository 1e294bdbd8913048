/*
 * Postpones kingdom-change, prisoner-release and war/peace side effects that touch factions in the
 * player's current battle, then replays them on the host once the campaign map is safe again. The
 * entry points (the ShouldRunVanilla* and TryDefer* methods) ask ShouldDeferForTouchedFactions,
 * which gathers live game state and passes the yes/no decision to BattleSensitiveDeferralPolicy.
 * Each deferred piece of work becomes a DeferredEffectEntry, stored by key in a dictionary and
 * ordered in a FIFO queue. FlushDeferredEffectsIfSafe must be polled repeatedly: it waits until
 * CanFlushDeferredEffectsNow has held for a grace period, then drains the queue by invoking
 * vanilla handlers through reflection or by re-applying diplomacy through KingdomSyncBehavior, and
 * ends with one full kingdom sync. All state is static and shared, and Clear resets it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Diagnostics;
using HarmonyLib;
using BannerlordTogether;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace BannerlordTogether.Patches
{
    internal static class DeferredBattleSensitiveKingdomChangeHelper
    {
        /// <summary>
        /// Passed as the first argument of every policy decision made in
        /// ShouldDeferForTouchedFactions.
        /// </summary>
        private const bool DisableBattleSensitiveDeferralForCrashRepro = false;

        /// <summary>
        /// Holds the current entry for each dedupe key. Together with DeferredOrder it keeps each
        /// key in the queue exactly once: Enqueue keeps the first entry for a key, while
        /// EnqueueOrReplace overwrites the entry but leaves its queue position unchanged.
        /// </summary>
        private static readonly Dictionary<string, DeferredEffectEntry> DeferredByKey = new Dictionary<string, DeferredEffectEntry>();
        /// <summary>
        /// Keys in the order they were first deferred. Flushing dequeues keys and looks each one up
        /// in DeferredByKey, so a replaced entry is replayed in its original slot with its latest
        /// data.
        /// </summary>
        private static readonly Queue<string> DeferredOrder = new Queue<string>();
        /// <summary>
        /// Private vanilla handlers are resolved once by reflection. AccessTools.Method yields null
        /// when the signature is not found, and each Flush* method checks for null and drops the
        /// entry instead of invoking.
        /// </summary>
        private static readonly MethodInfo ContinuityMethod = AccessTools.Method(
            typeof(PartyDiplomaticHandlerCampaignBehavior),
            "OnMapEventContinuityNeedsUpdate",
            new[] { typeof(IFaction) });
        /// <summary>
        /// The parameter types must match the vanilla overload exactly.
        /// FlushPrisonerReleaseClanChangedKingdom passes its argument array to Invoke in this same
        /// order.
        /// </summary>
        private static readonly MethodInfo PrisonerReleaseClanChangedKingdomMethod = AccessTools.Method(
            typeof(PrisonerReleaseCampaignBehavior),
            "ClanChangedKingdom",
            new[]
    {
        typeof(Clan),
        typeof(Kingdom),
        typeof(Kingdom),
        typeof(ChangeKingdomAction.ChangeKingdomActionDetail),
        typeof(bool)
    });
        /// <summary>
        /// This signature is mirrored by the three-element argument array built in
        /// FlushPrisonerReleaseMakePeace.
        /// </summary>
        private static readonly MethodInfo PrisonerReleaseMakePeaceMethod = AccessTools.Method(
            typeof(PrisonerReleaseCampaignBehavior),
            "OnMakePeaceEvent",
            new[]
    {
        typeof(IFaction),
        typeof(IFaction),
        typeof(MakePeaceAction.MakePeaceDetail)
    });
        /// <summary>
        /// Only checked for null before a forwarded war is replayed. The declaration itself goes
        /// through KingdomSyncBehavior.TryApplyForwardedWarAction.
        /// </summary>
        private static readonly MethodInfo DeclareWarApplyInternalMethod = AccessTools.Method(
            typeof(DeclareWarAction),
            "ApplyInternal",
            new[] { typeof(IFaction), typeof(IFaction), typeof(DeclareWarAction.DeclareWarDetail) });
        /// <summary>
        /// Same role for forwarded peace: a null lookup makes FlushForwardedPeaceDeclaration drop
        /// the entry.
        /// </summary>
        private static readonly MethodInfo MakePeaceApplyInternalMethod = AccessTools.Method(
            typeof(MakePeaceAction),
            "ApplyInternal",
            new[] { typeof(IFaction), typeof(IFaction), typeof(int), typeof(int), typeof(MakePeaceAction.MakePeaceDetail) });

        // Makes battle-sensitive deferral deterministic at the vanilla replay boundary:
        // we wait until the client is back in a clearly safe campaign map state plus a short
        // grace period so vanilla encounter/menu handling can fully unwind first.
        private static DateTime _flushSafeSinceUtc = DateTime.MinValue;
        /// <summary>
        /// Throttle state for MaybeLogFlushBlocked: the time before which the same blocked reason
        /// is not logged again, and the last reason that was logged.
        /// </summary>
        private static DateTime _nextFlushBlockedLogUtc = DateTime.MinValue;
        private static string _lastFlushBlockedReason = "";
        /// <summary>
        /// Minimum unbroken safe time before a replay starts. Any blocked poll inside this window
        /// restarts it.
        /// </summary>
        private static readonly TimeSpan FlushSafetyGracePeriod = TimeSpan.FromSeconds(3);
        /// <summary>
        /// True only while one entry is being replayed. It is forwarded to the deferral policy as
        /// isReplaying.
        /// </summary>
        private static bool _isReplaying;

        /// <summary>
        /// Selects the replay routine in FlushDeferredEffectsIfSafe. The first three kinds
        /// re-invoke vanilla campaign-behaviour handlers by reflection and never count toward the
        /// closing full sync. The last three re-apply diplomacy and count when they report success.
        /// </summary>
        internal enum DeferredEffectKind
        {
            Continuity,
            PrisonerReleaseClanChangedKingdom,
            PrisonerReleaseMakePeace,
            LocalPeaceDeclaration,
            ForwardedWarDeclaration,
            ForwardedPeaceDeclaration
        }

        /// <summary>
        /// Holds the arguments of every kind; only the fields belonging to its Kind are set.
        /// Diplomacy kinds keep string ids instead of faction objects and resolve them again at
        /// flush time, so a faction that has vanished by then leads to a logged drop.
        /// </summary>
        internal sealed class DeferredEffectEntry
        {
            public string Key = "";
            public DeferredEffectKind Kind;
            public IFaction Faction;
            public Clan Clan;
            public Kingdom OldKingdom;
            public Kingdom NewKingdom;
            public ChangeKingdomAction.ChangeKingdomActionDetail ChangeDetail;
            public bool ShowNotification;
            public IFaction Side1Faction;
            public IFaction Side2Faction;
            public MakePeaceAction.MakePeaceDetail PeaceDetail;
            public string Faction1StringId = "";
            public string Faction2StringId = "";
            public DeclareWarAction.DeclareWarDetail WarDetail;
            public int DailyTributeFrom1To2;
            public int DailyTributeDuration;
        }

        /// <summary>
        /// Drops every pending entry without replaying it. It also resets the grace-period timer,
        /// the log throttle and the replay flag.
        /// </summary>
        internal static void Clear()
        {
            DeferredByKey.Clear();
            DeferredOrder.Clear();
            _isReplaying = false;
            _flushSafeSinceUtc = DateTime.MinValue;
            _nextFlushBlockedLogUtc = DateTime.MinValue;
            _lastFlushBlockedReason = "";
        }

        /// <summary>
        /// Returns true to let the vanilla continuity update run now. Otherwise it records the
        /// update for later and returns false. Because the key depends only on the faction, a
        /// second call for the same faction while one is pending is discarded by Enqueue.
        /// </summary>
        internal static bool ShouldRunVanillaContinuity(IFaction faction)
        {
            if (!ShouldDeferForTouchedFactions(GetFactionKey(faction)))
            {
                return true;
            }

            Enqueue(
                new DeferredEffectEntry
                {
                    Key = BuildContinuityKey(faction),
                    Kind = DeferredEffectKind.Continuity,
                    Faction = faction
                },
                "[CONTINUITY] DeferBattleSensitiveContinuity faction=" + DescribeFaction(faction) + " reason=active-player-battle");

            return false;
        }

        /// <summary>
        /// Uses the same true-means-run-now contract. The deferral check uses the wider set of
        /// factions from GetPrisonerReleaseClanChangedKingdomTouchedFactionKeys, not just the three
        /// arguments.
        /// </summary>
        internal static bool ShouldRunVanillaPrisonerReleaseClanChangedKingdom(Clan clan, Kingdom oldKingdom, Kingdom newKingdom, ChangeKingdomAction.ChangeKingdomActionDetail detail, bool showNotification)
        {
            // Kingdom creation is never deferred, whatever the battle state.
            if (detail == ChangeKingdomAction.ChangeKingdomActionDetail.CreateKingdom)
            {
                return true;
            }

            if (
                !ShouldDeferForTouchedFactions(GetPrisonerReleaseClanChangedKingdomTouchedFactionKeys(clan, oldKingdom, newKingdom))
            )
            {
                return true;
            }

            // The key includes every argument, so only an exact repeat counts as a duplicate.
            Enqueue(
                new DeferredEffectEntry
                {
                    Key = BuildPrisonerReleaseClanChangedKingdomKey(clan, oldKingdom, newKingdom, detail, showNotification),
                    Kind = DeferredEffectKind.PrisonerReleaseClanChangedKingdom,
                    Clan = clan,
                    OldKingdom = oldKingdom,
                    NewKingdom = newKingdom,
                    ChangeDetail = detail,
                    ShowNotification = showNotification
                },
                string.Format(
                    "[PRISONER] DeferPrisonerReleaseClanChangedKingdom clan={0} old={1} new={2} detail={3}",
                    DescribeFaction(clan),
                    DescribeFaction(oldKingdom),
                    DescribeFaction(newKingdom),
                    detail));

            return false;
        }

        /// <summary>
        /// Asks the policy about both sides. The key does not depend on argument order, so (A,B)
        /// and (B,A) with the same detail collapse into one pending entry.
        /// </summary>
        internal static bool ShouldRunVanillaPrisonerReleaseMakePeace(
            IFaction side1Faction,
            IFaction side2Faction,
            MakePeaceAction.MakePeaceDetail detail)
        {
            if (!ShouldDeferForTouchedFactions(GetFactionKey(side1Faction), GetFactionKey(side2Faction)))
            {
                return true;
            }

            Enqueue(
                new DeferredEffectEntry
                {
                    Key = BuildPrisonerReleaseMakePeaceKey(side1Faction, side2Faction, detail),
                    Kind = DeferredEffectKind.PrisonerReleaseMakePeace,
                    Side1Faction = side1Faction,
                    Side2Faction = side2Faction,
                    PeaceDetail = detail
                },
                string.Format(
                    "[PRISONER] DeferPrisonerReleaseMakePeace side1={0} side2={1} detail={2}",
                    DescribeFaction(side1Faction),
                    DescribeFaction(side2Faction),
                    detail));

            return false;
        }

        /// <summary>
        /// The contract is the inverse of the ShouldRunVanilla* methods. True means the war was
        /// captured for later and the caller should not apply it now; false means apply it
        /// immediately. A later call for the same pair replaces the stored detail.
        /// </summary>
        internal static bool TryDeferForwardedWar(
            IFaction faction1,
            IFaction faction2,
            DeclareWarAction.DeclareWarDetail detail)
        {
            if (!ShouldDeferForTouchedFactions(GetFactionKey(faction1), GetFactionKey(faction2)))
            {
                return false;
            }

            // The pair key is built from typed faction keys, while the entry stores the raw
            // StringIds for the lookup at flush time.
            string faction1Key = GetFactionKey(faction1);
            string faction2Key = GetFactionKey(faction2);
            EnqueueOrReplace(
                new DeferredEffectEntry
                {
                    Key = BuildForwardedWarKey(faction1Key, faction2Key),
                    Kind = DeferredEffectKind.ForwardedWarDeclaration,
                    Faction1StringId = faction1.StringId,
                    Faction2StringId = faction2.StringId,
                    WarDetail = detail
                },
                string.Format("[HOST WAR] Defer client-forward war reason=active-player-battle f1={0} f2={1} detail={2}", faction1.StringId, faction2.StringId, detail),
                string.Format("[HOST WAR] Update deferred client-forward war reason=active-player-battle f1={0} f2={1} detail={2}", faction1.StringId, faction2.StringId, detail));

            return true;
        }

        /// <summary>
        /// Same true-means-deferred contract as TryDeferForwardedWar. Replacing keeps the newest
        /// tribute values for the pair: a second request with tribute 50 overwrites an earlier one
        /// with tribute 20 and keeps the earlier queue slot.
        /// </summary>
        internal static bool TryDeferForwardedPeace(
            IFaction faction1,
            IFaction faction2,
            int dailyTributeFrom1To2,
            int dailyTributeDuration,
            MakePeaceAction.MakePeaceDetail detail)
        {
            if (!ShouldDeferForTouchedFactions(GetFactionKey(faction1), GetFactionKey(faction2)))
            {
                return false;
            }

            string faction1Key = GetFactionKey(faction1);
            string faction2Key = GetFactionKey(faction2);
            EnqueueOrReplace(
                new DeferredEffectEntry
                {
                    Key = BuildForwardedPeaceKey(faction1Key, faction2Key),
                    Kind = DeferredEffectKind.ForwardedPeaceDeclaration,
                    Faction1StringId = faction1.StringId,
                    Faction2StringId = faction2.StringId,
                    PeaceDetail = detail,
                    DailyTributeFrom1To2 = dailyTributeFrom1To2,
                    DailyTributeDuration = dailyTributeDuration
                },
                string.Format(
                    "[HOST PEACE] Defer client-forward peace reason=active-player-battle f1={0} f2={1} detail={2} dailyTributeFrom1To2={3} dailyTributeDuration={4}",
                    faction1.StringId,
                    faction2.StringId,
                    detail,
                    dailyTributeFrom1To2,
                    dailyTributeDuration),
                string.Format(
                    "[HOST PEACE] Update deferred client-forward peace reason=active-player-battle f1={0} f2={1} detail={2} dailyTributeFrom1To2={3} dailyTributeDuration={4}",
                    faction1.StringId,
                    faction2.StringId,
                    detail,
                    dailyTributeFrom1To2,
                    dailyTributeDuration));

            return true;
        }

        /// <summary>
        /// Host-originated peace uses the true-means-run-now contract but shares the
        /// replace-by-pair behaviour of the forwarded kinds. Its key prefix keeps it separate from
        /// a forwarded peace for the same pair.
        /// </summary>
        internal static bool ShouldRunVanillaLocalPeace(
            IFaction faction1,
            IFaction faction2,
            int dailyTributeFrom1To2,
            int dailyTributeDuration,
            MakePeaceAction.MakePeaceDetail detail)
        {
            if (!ShouldDeferForTouchedFactions(GetFactionKey(faction1), GetFactionKey(faction2)))
            {
                return true;
            }

            string faction1Key = GetFactionKey(faction1);
            string faction2Key = GetFactionKey(faction2);
            EnqueueOrReplace(
                new DeferredEffectEntry
                {
                    Key = BuildLocalPeaceKey(faction1Key, faction2Key),
                    Kind = DeferredEffectKind.LocalPeaceDeclaration,
                    Faction1StringId = faction1.StringId,
                    Faction2StringId = faction2.StringId,
                    PeaceDetail = detail,
                    DailyTributeFrom1To2 = dailyTributeFrom1To2,
                    DailyTributeDuration = dailyTributeDuration
                },
                string.Format(
                    "[HOST PEACE] Defer host-local peace reason=active-player-battle f1={0} f2={1} detail={2} dailyTributeFrom1To2={3} dailyTributeDuration={4}",
                    faction1.StringId,
                    faction2.StringId,
                    detail,
                    dailyTributeFrom1To2,
                    dailyTributeDuration),
                string.Format(
                    "[HOST PEACE] Update deferred host-local peace reason=active-player-battle f1={0} f2={1} detail={2} dailyTributeFrom1To2={3} dailyTributeDuration={4}",
                    faction1.StringId,
                    faction2.StringId,
                    detail,
                    dailyTributeFrom1To2,
                    dailyTributeDuration));

            return false;
        }

        /// <summary>
        /// Meant to be polled repeatedly on the host. Timing example: the first safe poll at t=0
        /// only records the time, polls at t=1 and t=2.9 return, and the first poll at t&gt;=3
        /// drains the queue. A blocked poll at t=2 resets the timer, so the 3 seconds start again
        /// from the next safe poll.
        /// </summary>
        internal static void FlushDeferredEffectsIfSafe()
        {
            // Clients never replay. An empty queue skips all state checks and leaves the timer
            // untouched.
            if (!CoopSession.IsHost || DeferredOrder.Count == 0)
            {
                return;
            }

            if (!CanFlushDeferredEffectsNow(out var flushBlockedReason))
            {
                // Restarting the grace window makes it measure an unbroken run of safe polls.
                _flushSafeSinceUtc = DateTime.MinValue;
                MaybeLogFlushBlocked(flushBlockedReason);
                return;
            }

            // Wait until the engine has been in a fully safe state for a short window.
            // This avoids replaying diplomacy actions in the same frame as battle/encounter teardown.
            if (_flushSafeSinceUtc == DateTime.MinValue)
            {
                _flushSafeSinceUtc = DateTime.UtcNow;
                return;
            }

            if (DateTime.UtcNow - _flushSafeSinceUtc < FlushSafetyGracePeriod)
            {
                return;
            }

            // Only diplomacy replays that report success set this; vanilla handler replays leave
            // it alone.
            var flushedAny = false;
            // Loops until the queue is empty instead of over a snapshot, so anything enqueued
            // during this drain is also replayed in the same call.
            while (DeferredOrder.Count > 0)
            {
                var key = DeferredOrder.Dequeue();
                if (!DeferredByKey.TryGetValue(key, out var entry))
                {
                    continue;
                }

                // The entry is removed before invoking, so an entry that throws is dropped, not
                // retried.
                DeferredByKey.Remove(key);

                try
                {
                    _isReplaying = true;
                    var flushed = false;
                    switch (entry.Kind)
                    {
                        case DeferredEffectKind.Continuity:
                            FlushContinuity(entry);
                            break;
                        case DeferredEffectKind.PrisonerReleaseClanChangedKingdom:
                            FlushPrisonerReleaseClanChangedKingdom(entry);
                            break;
                        case DeferredEffectKind.PrisonerReleaseMakePeace:
                            FlushPrisonerReleaseMakePeace(entry);
                            break;
                        case DeferredEffectKind.LocalPeaceDeclaration:
                            flushed = FlushLocalPeaceDeclaration(entry);
                            break;
                        case DeferredEffectKind.ForwardedWarDeclaration:
                            flushed = FlushForwardedWarDeclaration(entry);
                            break;
                        case DeferredEffectKind.ForwardedPeaceDeclaration:
                            flushed = FlushForwardedPeaceDeclaration(entry);
                            break;
                    }

                    flushedAny |= flushed;
                }
                catch (Exception ex)
                {
                    // Reflection wraps handler exceptions in TargetInvocationException, and
                    // GetBaseException exposes the inner cause for the log. One failing entry does
                    // not stop the rest of the queue.
                    DiagnosticLog2.Verbose(
                        "[DEFERRED-KINGDOM] DropDeferredBattleSensitiveEffect key=" + entry.Key + " reason=invoke-failed ex=" + ex.GetBaseException().Message);
                }
                finally
                {
                    // Cleared in finally so that an exception cannot leave later decisions seeing
                    // a replay in progress.
                    _isReplaying = false;
                }
            }

            // Reset so the next batch of deferred effects waits a full grace period again.
            _flushSafeSinceUtc = DateTime.MinValue;
            if (flushedAny)
            {
                DiagnosticLog2.Info("[DEFERRED-KINGDOM] Broadcasting kingdom state after deferred diplomacy flush");
                // Each diplomacy replay ran inside RunWithHostEventBroadcastSuppressed, and this
                // single full sync is sent after the whole batch.
                KingdomSyncBehavior.Instance?.SendFullSync();
            }
        }

        /// <summary>
        /// Re-invokes the vanilla continuity handler for the stored faction. The entry is dropped
        /// with a log when the behaviour is not registered, the method was not resolved, or the
        /// faction has no usable key.
        /// </summary>
        private static void FlushContinuity(DeferredEffectEntry entry)
        {
            var behavior = Campaign.Current?.GetCampaignBehavior<PartyDiplomaticHandlerCampaignBehavior>();
            if (behavior == null || ContinuityMethod == null || entry.Faction == null || string.IsNullOrEmpty(GetFactionKey(entry.Faction)))
            {
                DiagnosticLog2.Verbose(
                    "[DEFERRED-KINGDOM] DropDeferredBattleSensitiveEffect key=" + entry.Key + " reason=missing-continuity-target");
                return;
            }

            DiagnosticLog2.Verbose("[CONTINUITY] FlushBattleSensitiveContinuity faction=" + DescribeFaction(entry.Faction));
            ContinuityMethod.Invoke(behavior, new object[] { entry.Faction });
        }

        /// <summary>
        /// Replays the vanilla clan-kingdom-change handler with the exact original arguments.
        /// OldKingdom and NewKingdom may be null and are passed through as such; only a missing
        /// clan, behaviour or method drops the entry.
        /// </summary>
        private static void FlushPrisonerReleaseClanChangedKingdom(DeferredEffectEntry entry)
        {
            var behavior = Campaign.Current?.GetCampaignBehavior<PrisonerReleaseCampaignBehavior>();
            if (behavior == null || PrisonerReleaseClanChangedKingdomMethod == null || entry.Clan == null)
            {
                DiagnosticLog2.Verbose(
                    "[DEFERRED-KINGDOM] DropDeferredBattleSensitiveEffect key=" + entry.Key + " reason=missing-prisoner-clan-change-target");
                return;
            }

            DiagnosticLog2.Verbose(string.Format(
                "[PRISONER] FlushPrisonerReleaseClanChangedKingdom clan={0} old={1} new={2} detail={3}",
                DescribeFaction(entry.Clan),
                DescribeFaction(entry.OldKingdom),
                DescribeFaction(entry.NewKingdom),
                entry.ChangeDetail));
            PrisonerReleaseClanChangedKingdomMethod.Invoke(behavior, new object[]
            {
                entry.Clan,
                entry.OldKingdom,
                entry.NewKingdom,
                entry.ChangeDetail,
                entry.ShowNotification
            });
        }

        /// <summary>
        /// Both sides must exist and have non-empty StringIds; otherwise the entry is dropped.
        /// </summary>
        private static void FlushPrisonerReleaseMakePeace(DeferredEffectEntry entry)
        {
            var behavior = Campaign.Current?.GetCampaignBehavior<PrisonerReleaseCampaignBehavior>();
            if (
                behavior == null
                || PrisonerReleaseMakePeaceMethod == null
                || entry.Side1Faction == null
                || entry.Side2Faction == null
                || string.IsNullOrEmpty(GetFactionKey(entry.Side1Faction))
                || string.IsNullOrEmpty(GetFactionKey(entry.Side2Faction))
            )
            {
                DiagnosticLog2.Verbose(
                    "[DEFERRED-KINGDOM] DropDeferredBattleSensitiveEffect key=" + entry.Key + " reason=missing-prisoner-make-peace-target");
                return;
            }

            DiagnosticLog2.Verbose(string.Format(
                "[PRISONER] FlushPrisonerReleaseMakePeace side1={0} side2={1} detail={2}",
                DescribeFaction(entry.Side1Faction),
                DescribeFaction(entry.Side2Faction),
                entry.PeaceDetail));
            PrisonerReleaseMakePeaceMethod.Invoke(behavior, new object[]
            {
                entry.Side1Faction,
                entry.Side2Faction,
                entry.PeaceDetail
            });
        }

        /// <summary>
        /// Resolves both factions again by id, then re-checks the current war state. If the pair is
        /// no longer at war, the entry is dropped and false is returned, so it does not count
        /// toward the closing sync.
        /// </summary>
        private static bool FlushLocalPeaceDeclaration(DeferredEffectEntry entry)
        {
            var faction1 = KingdomSyncBehavior.FindFactionById(entry.Faction1StringId);
            var faction2 = KingdomSyncBehavior.FindFactionById(entry.Faction2StringId);
            if (faction1 == null || faction2 == null)
            {
                DiagnosticLog2.Info(
                    "[HOST PEACE] Drop deferred host-local peace reason=missing-faction "
                    + $"f1={entry.Faction1StringId} f2={entry.Faction2StringId} detail={entry.PeaceDetail} "
                    + $"dailyTributeFrom1To2={entry.DailyTributeFrom1To2} dailyTributeDuration={entry.DailyTributeDuration}");
                return false;
            }

            if (!FactionManager.IsAtWarAgainstFaction(faction1, faction2))
            {
                DiagnosticLog2.Info(
                    "[HOST PEACE] Drop deferred host-local peace reason=already-neutral "
                    + $"f1={entry.Faction1StringId} f2={entry.Faction2StringId} detail={entry.PeaceDetail} "
                    + $"dailyTributeFrom1To2={entry.DailyTributeFrom1To2} dailyTributeDuration={entry.DailyTributeDuration}");
                return false;
            }

            bool applied = false;
            // The result is captured from inside the callback. The method returns whatever
            // TryApplyForwardedPeaceAction reported, tagged host-local-deferred-flush.
            KingdomSyncBehavior.RunWithHostEventBroadcastSuppressed(() =>
            {
                applied = KingdomSyncBehavior.TryApplyForwardedPeaceAction(
                    faction1,
                    faction2,
                    entry.DailyTributeFrom1To2,
                    entry.DailyTributeDuration,
                    entry.PeaceDetail,
                    "host-local-deferred-flush");
            });
            return applied;
        }

        /// <summary>
        /// The war counterpart of the peace replay. It drops the entry when reflection failed, a
        /// faction is gone, or the pair is already at war. Otherwise it applies the war inside the
        /// broadcast-suppressed callback.
        /// </summary>
        private static bool FlushForwardedWarDeclaration(DeferredEffectEntry entry)
        {
            if (DeclareWarApplyInternalMethod == null)
            {
                DiagnosticLog2.Info("[HOST WAR] Deferred flush missing ApplyInternal reflection — dropping");
                return false;
            }

            var faction1 = KingdomSyncBehavior.FindFactionById(entry.Faction1StringId);
            var faction2 = KingdomSyncBehavior.FindFactionById(entry.Faction2StringId);
            if (faction1 == null || faction2 == null)
            {
                DiagnosticLog2.Info(
                    "[HOST WAR] Drop deferred client-forward war reason=missing-faction "
                    + $"f1={entry.Faction1StringId} f2={entry.Faction2StringId} detail={entry.WarDetail}");
                return false;
            }

            if (FactionManager.IsAtWarAgainstFaction(faction1, faction2))
            {
                DiagnosticLog2.Info(
                    "[HOST WAR] Drop deferred client-forward war reason=already-at-war "
                    + $"f1={entry.Faction1StringId} f2={entry.Faction2StringId} detail={entry.WarDetail}");
                return false;
            }

            bool applied = false;
            KingdomSyncBehavior.RunWithHostEventBroadcastSuppressed(() =>
            {
                applied = KingdomSyncBehavior.TryApplyForwardedWarAction(faction1, faction2, entry.WarDetail, "deferred-flush");
            });
            return applied;
        }

        /// <summary>
        /// Same checks as the host-local peace replay, plus the reflection guard. Returns true only
        /// when the peace was applied.
        /// </summary>
        private static bool FlushForwardedPeaceDeclaration(DeferredEffectEntry entry)
        {
            if (MakePeaceApplyInternalMethod == null)
            {
                DiagnosticLog2.Info("[HOST PEACE] Deferred flush missing ApplyInternal reflection — dropping");
                return false;
            }

            var faction1 = KingdomSyncBehavior.FindFactionById(entry.Faction1StringId);
            var faction2 = KingdomSyncBehavior.FindFactionById(entry.Faction2StringId);
            if (faction1 == null || faction2 == null)
            {
                DiagnosticLog2.Info(
                    "[HOST PEACE] Drop deferred client-forward peace reason=missing-faction "
                    + $"f1={entry.Faction1StringId} f2={entry.Faction2StringId} detail={entry.PeaceDetail} "
                    + $"dailyTributeFrom1To2={entry.DailyTributeFrom1To2} dailyTributeDuration={entry.DailyTributeDuration}");
                return false;
            }

            if (!FactionManager.IsAtWarAgainstFaction(faction1, faction2))
            {
                DiagnosticLog2.Info(
                    "[HOST PEACE] Drop deferred client-forward peace reason=already-neutral "
                    + $"f1={entry.Faction1StringId} f2={entry.Faction2StringId} detail={entry.PeaceDetail} "
                    + $"dailyTributeFrom1To2={entry.DailyTributeFrom1To2} dailyTributeDuration={entry.DailyTributeDuration}");
                return false;
            }

            bool applied = false;
            KingdomSyncBehavior.RunWithHostEventBroadcastSuppressed(() =>
            {
                applied = KingdomSyncBehavior.TryApplyForwardedPeaceAction(
                    faction1,
                    faction2,
                    entry.DailyTributeFrom1To2,
                    entry.DailyTributeDuration,
                    entry.PeaceDetail,
                    "deferred-flush");
            });
            return applied;
        }

        /// <summary>
        /// First-wins insert: a duplicate key leaves the pending entry and its data untouched and
        /// logs nothing. An empty key is logged and dropped.
        /// </summary>
        private static void Enqueue(DeferredEffectEntry entry, string verboseMessage)
        {
            if (string.IsNullOrEmpty(entry.Key))
            {
                DiagnosticLog2.Verbose(
                    "[DEFERRED-KINGDOM] DropDeferredBattleSensitiveEffect key=empty reason=empty-key");
                return;
            }

            if (DeferredByKey.ContainsKey(entry.Key))
            {
                return;
            }

            DeferredByKey[entry.Key] = entry;
            DeferredOrder.Enqueue(entry.Key);
            DiagnosticLog2.Verbose(verboseMessage);
        }

        /// <summary>
        /// Last-wins insert: the dictionary always receives the new entry, but the key is queued
        /// only the first time. Replay order therefore follows the earliest deferral, while the
        /// data is the latest. It logs at Info level, unlike Enqueue.
        /// </summary>
        private static void EnqueueOrReplace(DeferredEffectEntry entry, string addMessage, string replaceMessage)
        {
            if (string.IsNullOrEmpty(entry.Key))
            {
                DiagnosticLog2.Info(
                    "[DEFERRED-KINGDOM] DropDeferredBattleSensitiveEffect key=empty reason=empty-key");
                return;
            }

            bool exists = DeferredByKey.ContainsKey(entry.Key);
            DeferredByKey[entry.Key] = entry;
            if (!exists)
            {
                DeferredOrder.Enqueue(entry.Key);
            }

            DiagnosticLog2.Info(exists ? replaceMessage : addMessage);
        }

        /// <summary>
        /// Convenience params overload. Empty strings that GetFactionKey returns for null factions
        /// are forwarded unchanged.
        /// </summary>
        internal static bool ShouldDeferForTouchedFactions(params string[] touchedFactionKeys)
        {
            return ShouldDeferForTouchedFactions((IEnumerable<string>)touchedFactionKeys);
        }

        /// <summary>
        /// Snapshots live game state (whether a mission is running, whether the player has a map
        /// event, and the factions in that event). It hands this state and the touched keys to
        /// DetermineShouldDeferForTouchedFactions, which takes only plain values.
        /// </summary>
        internal static bool ShouldDeferForTouchedFactions(IEnumerable<string> touchedFactionKeys)
        {
            var hasActiveMission = GameStateManager.Current?.ActiveState is MissionState missionState &&
                                   missionState.CurrentMission != null;
            var hasPlayerMapEvent = MapEvent.PlayerMapEvent != null;
            // Without a player map event the battle set is empty rather than null.
            IEnumerable<string> activeBattleFactionKeys = MapEvent.PlayerMapEvent == null
                ? (IEnumerable<string>)Array.Empty<string>()
                : GetActiveBattleFactionKeys(MapEvent.PlayerMapEvent);

            return DetermineShouldDeferForTouchedFactions(
                DisableBattleSensitiveDeferralForCrashRepro,
                _isReplaying,
                CoopSession.IsHost,
                hasActiveMission,
                hasPlayerMapEvent,
                activeBattleFactionKeys,
                touchedFactionKeys);
        }

        /// <summary>
        /// Plain-value wrapper over BattleSensitiveDeferralPolicy that needs no live campaign
        /// objects.
        /// </summary>
        internal static bool DetermineShouldDeferForTouchedFactions(
            bool disableBattleSensitiveDeferralForCrashRepro,
            bool isReplaying,
            bool isHost,
            bool hasActiveMission,
            bool hasPlayerMapEvent,
            IEnumerable<string> activeBattleFactionKeys,
            IEnumerable<string> touchedFactionKeys)
        {
            return BattleSensitiveDeferralPolicy.DetermineShouldDeferForTouchedFactions(
                disableBattleSensitiveDeferralForCrashRepro,
                isReplaying,
                isHost,
                hasActiveMission,
                hasPlayerMapEvent,
                activeBattleFactionKeys,
                touchedFactionKeys);
        }

        /// <summary>
        /// Collects the typed keys of the map factions of all involved parties; a null party or
        /// faction yields no key. Ordinal comparison matches the exact strings GetFactionKey
        /// builds.
        /// </summary>
        private static HashSet<string> GetActiveBattleFactionKeys(MapEvent playerMapEvent)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var party in playerMapEvent.InvolvedParties)
            {
                var factionKey = GetFactionKey(party?.MapFaction);
                if (!string.IsNullOrEmpty(factionKey))
                {
                    keys.Add(factionKey);
                }
            }

            return keys;
        }

        /// <summary>
        /// Gathers the keys checked for a clan switch: the clan, both kingdoms, every faction at
        /// war with the old kingdom, and every other kingdom at war with the clan but not with the
        /// new kingdom. Example: clan C moves from K1 to K2. K3 fights C but not K2, so K3 is
        /// included; K4 fights both, so K4 is not.
        /// </summary>
        private static IEnumerable<string> GetPrisonerReleaseClanChangedKingdomTouchedFactionKeys(Clan clan, Kingdom oldKingdom, Kingdom newKingdom)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            AddFactionKey(keys, clan);
            AddFactionKey(keys, oldKingdom);
            AddFactionKey(keys, newKingdom);

            if (oldKingdom != null)
            {
                foreach (var enemy in oldKingdom.FactionsAtWarWith)
                {
                    AddFactionKey(keys, enemy);
                }
            }

            if (newKingdom != null)
            {
                foreach (var kingdom in Kingdom.All)
                {
                    if (kingdom == null || kingdom == newKingdom)
                    {
                        continue;
                    }

                    if (kingdom.IsAtWarWith(clan) && !kingdom.IsAtWarWith(newKingdom))
                    {
                        AddFactionKey(keys, kingdom);
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Skips null factions and those without a StringId, so the set never holds an empty key.
        /// </summary>
        private static void AddFactionKey(HashSet<string> target, IFaction faction)
        {
            var key = GetFactionKey(faction);
            if (!string.IsNullOrEmpty(key))
            {
                target.Add(key);
            }
        }

        /// <summary>
        /// Depends only on the faction, so repeated continuity requests for one faction collapse
        /// into the first one.
        /// </summary>
        private static string BuildContinuityKey(IFaction faction)
        {
            return "continuity:" + GetFactionKey(faction);
        }

        /// <summary>
        /// Joined with '|'. A clan c1 leaving kingdom k1 for no kingdom gives
        /// prisoner-clan-change|clan:c1|kingdom:k1||&lt;detail&gt;|show, where the null kingdom
        /// leaves an empty segment.
        /// </summary>
        private static string BuildPrisonerReleaseClanChangedKingdomKey(Clan clan, Kingdom oldKingdom, Kingdom newKingdom, ChangeKingdomAction.ChangeKingdomActionDetail detail, bool showNotification)
        {
            return string.Join(
                "|",
                "prisoner-clan-change",
                GetFactionKey(clan),
                GetFactionKey(oldKingdom),
                GetFactionKey(newKingdom),
                detail.ToString(),
                showNotification ? "show" : "hide");
        }

        /// <summary>
        /// Sorts the two keys ordinally so argument order does not matter. For example, clan:a and
        /// kingdom:b give prisoner-make-peace:clan:a|kingdom:b|&lt;detail&gt; in either order,
        /// because 'k' sorts after 'c'.
        /// </summary>
        private static string BuildPrisonerReleaseMakePeaceKey(IFaction side1Faction, IFaction side2Faction, MakePeaceAction.MakePeaceDetail detail)
        {
            var side1Key = GetFactionKey(side1Faction);
            var side2Key = GetFactionKey(side2Faction);
            if (string.CompareOrdinal(side1Key, side2Key) > 0)
            {
                var swap = side1Key;
                side1Key = side2Key;
                side2Key = swap;
            }

            return $"prisoner-make-peace:{side1Key}|{side2Key}|{detail}";
        }

        /// <summary>
        /// Pair-key construction is delegated to the policy. The three builders below differ only
        /// by prefix, so war, forwarded peace and local peace for one pair stay separate entries.
        /// </summary>
        internal static string BuildNormalizedFactionPairKey(string prefix, string side1Key, string side2Key)
        {
            return BattleSensitiveDeferralPolicy.BuildNormalizedFactionPairKey(prefix, side1Key, side2Key);
        }

        private static string BuildForwardedWarKey(string faction1Key, string faction2Key)
        {
            return BuildNormalizedFactionPairKey("forwarded-war", faction1Key, faction2Key);
        }

        private static string BuildLocalPeaceKey(string faction1Key, string faction2Key)
        {
            return BuildNormalizedFactionPairKey("local-peace", faction1Key, faction2Key);
        }

        private static string BuildForwardedPeaceKey(string faction1Key, string faction2Key)
        {
            return BuildNormalizedFactionPairKey("forwarded-peace", faction1Key, faction2Key);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure names the reason that
        /// MaybeLogFlushBlocked reports. Safe means all of these hold: a campaign exists, no
        /// mission is running by either test, there is no player map event or encounter, the
        /// conversation context is the default, and the map state is active with no menu open.
        /// </summary>
        private static bool CanFlushDeferredEffectsNow(out string reason)
        {
            var campaign = Campaign.Current;
            if (campaign == null)
            {
                reason = "campaign-null";
                return false;
            }

            if (GameStateManager.Current?.ActiveState is MissionState missionState && missionState.CurrentMission != null)
            {
                reason = "mission-state";
                return false;
            }

            if (Mission.Current != null)
            {
                reason = "mission-current";
                return false;
            }

            if (MapEvent.PlayerMapEvent != null)
            {
                reason = "player-map-event";
                return false;
            }

            if (PlayerEncounter.Current != null)
            {
                reason = "player-encounter";
                return false;
            }

            if (campaign.CurrentConversationContext != ConversationContext.Default)
            {
                reason = "conversation:" + campaign.CurrentConversationContext;
                return false;
            }

            var activeState = GameStateManager.Current?.ActiveState;
            if (activeState == null)
            {
                reason = "active-state-null";
                return false;
            }

            // Any non-map active state blocks the flush and is reported by its runtime type name.
            if (!(activeState is MapState mapState))
            {
                reason = "state:" + activeState.GetType().Name;
                return false;
            }

            if (mapState.AtMenu)
            {
                reason = "map-menu";
                return false;
            }

            reason = "map-safe";
            return true;
        }

        /// <summary>
        /// Logs an unchanged reason at most once every 5 seconds. A different reason logs at once
        /// and starts a new 5-second window.
        /// </summary>
        private static void MaybeLogFlushBlocked(string reason)
        {
            if (reason == _lastFlushBlockedReason && DateTime.UtcNow < _nextFlushBlockedLogUtc)
            {
                return;
            }

            DiagnosticLog2.Verbose("[DEFERRED-KINGDOM] WaitingToFlushBattleSensitiveEffects reason=" + reason + " count=" + DeferredOrder.Count);
            _lastFlushBlockedReason = reason;
            _nextFlushBlockedLogUtc = DateTime.UtcNow.AddSeconds(5);
        }

        /// <summary>
        /// Typed key used for all deduplication and battle matching: 'kingdom:' or 'clan:' plus the
        /// StringId, or the runtime type name for any other faction type. Equal StringIds on
        /// different faction types therefore do not collide. A null faction or one without an id
        /// gives an empty string.
        /// </summary>
        private static string GetFactionKey(IFaction faction)
        {
            if (faction == null || string.IsNullOrEmpty(faction.StringId))
            {
                return "";
            }

            var kind = faction switch
            {
                Kingdom => "kingdom",
                Clan => "clan",
                _ => faction.GetType().Name
            };

            return kind + ":" + faction.StringId;
        }

        /// <summary>
        /// Label used only in logs. Unlike GetFactionKey it always uses the runtime type name, and
        /// it prints 'none' for null.
        /// </summary>
        private static string DescribeFaction(IFaction faction)
        {
            if (faction == null)
            {
                return "none";
            }

            return faction.GetType().Name + ":" + faction.StringId;
        }
    }
}
