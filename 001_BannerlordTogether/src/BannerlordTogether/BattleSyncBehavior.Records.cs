/*
 * Holds the private record structs, enums and enumerator classes that BattleSyncBehavior uses to
 * track battles, deferred cleanup and AI event evidence. Each enumerator class is a lazy sequence
 * kept as a state machine: GetEnumerator hands back the same object on first use from the thread
 * that created it, otherwise a fresh copy, and copies the public input field across where there is
 * one. MoveNext then resumes from the saved state. MapEventSidePartyIdIterator and
 * BattlePartyIdEnumerator drop empty ids, ids in CoopSession.GhostPartyIds and repeats, using
 * ordinal comparison. DeferredCleanupPolicy.Decide reduces an expected battle id, the active
 * remote battle ids and two map-event flags to a DeferredCleanupDecision.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace BannerlordTogether
{
    public partial class BattleSyncBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Bit flags, so one deferred cleanup entry can combine several actions, for example
        /// ClearMapEventSide | Quarantine = 5. Each value must stay a distinct power of two.
        /// </summary>
        [Flags]
        private enum CleanupAction
        {
            /// <summary>
            /// Zero means no action. HasFlag(None2) is true for every value, so test for it with
            /// equality instead.
            /// </summary>
            None2 = 0,
            ClearMapEventSide = 1,
            ZeroRoster = 2,
            Quarantine = 4,
            /// <summary>
            /// DestroyParty is the highest bit, so an entry that combines all four actions holds 1
            /// + 2 + 4 + 8 = 15.
            /// </summary>
            DestroyParty = 8
        }

        /// <summary>
        /// Pairs a list of battle party references with a timestamp. Parties is a reference, so
        /// every copy of this struct shares and mutates one list.
        /// </summary>
        private struct PendingBattleRecord
        {
            public List<BattlePartyRef> Parties;
            public DateTime Timestamp;
        }

        /// <summary>
        /// Disabled is 0, so a default-initialized field of this type reads as Disabled.
        /// </summary>
        private enum AdoptionState
        {
            Disabled = 0,
            Enabled = 1
        }

        /// <summary>
        /// A default(BattleRecord) has BattleId 0 and null PartyId and Label. Side is a single
        /// byte, so it holds 0 to 255.
        /// </summary>
        private struct BattleRecord
        {
            public uint BattleId;
            public string PartyId;
            public byte Side;
            public DateTime Timestamp;
            public string Label;
        }

        /// <summary>
        /// These are flags, so reasons stack: Hosted | Pending is 1 + 8 = 9, and None means no
        /// reason is set.
        /// </summary>
        [Flags]
        private enum IgnoreReason
        {
            None = 0,
            Hosted = 1,
            Remote = 2,
            Verified = 4,
            Pending = 8
        }

        /// <summary>
        /// Wraps one HostAiEventEvidenceEntry together with a time and a uint id.
        /// </summary>
        private struct AiEventRecord
        {
            public HostAiEventEvidenceEntry Evidence;
            public DateTime Time;
            public uint Id;
        }

        /// <summary>
        /// Gathers the facts about one map event into one value: the event itself, its settlement,
        /// battle type, side, scene name and the party references of each side as arrays. The
        /// arrays are shared by every copy of the struct.
        /// </summary>
        private struct BattleContext
        {
            public MapEvent MapEvent;
            public Settlement Settlement;
            public bool IsPlayerInvolved;
            public MapEvent.BattleTypes BattleType;
            public BattleSideEnum Side;
            public string SceneName;
            public BattlePartyRef[] AttackerParties;
            public BattlePartyRef[] DefenderParties;
        }

        /// <summary>
        /// LayoutKind.Auto lets the runtime choose the field order, so this struct has no fixed
        /// byte layout and cannot be marshaled to native code.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct EncounterHoldBuildContext
        {
            public Settlement Settlement;
            public Dictionary<string, BattlePartyRef> PartiesById;
        }

        /// <summary>
        /// Links a MapEvent to a battle id and the set of party ids in it. PartyIds is one shared
        /// set across every copy of the struct.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct EventRecord
        {
            public MapEvent MapEvent;
            public uint BattleId;
            public HashSet<string> PartyIds;
        }

        /// <summary>
        /// Values are sequential, not flags, so they cannot be combined. Idle is 0 and is what a
        /// default field holds.
        /// </summary>
        private enum FreezeReason
        {
            Idle = 0,
            Started = 1,
            Running = 2,
            Finished = 3
        }

        /// <summary>
        /// Values are sequential, not flags. None is 0 and is what a default field holds.
        /// </summary>
        private enum BattleSide
        {
            None = 0,
            Start = 1,
            End = 2,
            Update = 3,
            Sync = 4
        }

        /// <summary>
        /// Bookkeeping for cleanup that waits until later; Actions2 says which CleanupAction bits
        /// still apply to this battle.
        /// </summary>
        private struct DeferredCleanupEntry
        {
            public CleanupAction Actions2;
            public DateTime CreatedUtc;
            public DateTime LastRunUtc;
            public DateTime ForceAfterUtc;
            public DateTime LastAttemptUtc;
            public TimeSpan RetryInterval;
            public uint ExpectedBattleId;
            /// <summary>
            /// Holding the MapEvent here keeps that object reachable for as long as the entry is
            /// kept.
            /// </summary>
            public MapEvent StaleMapEvent;
            public bool RequireStaleGuard;
            public string Contexts;
        }

        /// <summary>
        /// Kind and Stance are single bytes, so each is limited to 0 to 255.
        /// </summary>
        private struct BattleManifest
        {
            public uint Id;
            public string Name;
            public DateTime Time;
            public byte Kind;
            public byte Stance;
            public bool IsHost;
            public string Tag;
        }

        /// <summary>
        /// Holds one EncounterRequestPacket with a time and an int count.
        /// </summary>
        private struct EncounterRecord
        {
            public EncounterRequestPacket Request;
            public DateTime Time;
            public int Count;
        }

        /// <summary>
        /// Static delegate slots that stay null until something assigns them. Invoking one while it
        /// is null throws NullReferenceException, so callers must check first.
        /// </summary>
        private static class Delegates
        {
            public static Func<HostAiEventEvidenceEntry, float> EvidenceScore;

            public static Func<string, MobileParty> PartyLookup;
        }

        /// <summary>
        /// LayoutKind.Auto means no fixed layout. Outcomes is a list reference shared by every
        /// copy.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct BattleResult2
        {
            public uint BattleId;
            public bool IsVictory;
            public MapEvent MapEvent;
            public string Summary;
            public List<BattlePartyOutcome> Outcomes;
        }

        private sealed partial class HostAiEventEvidenceEnumerator : IEnumerable<HostAiEventEvidenceEntry>, IEnumerable, IEnumerator<HostAiEventEvidenceEntry>, IDisposable, IEnumerator
        {
            /// <summary>
            /// State codes: 0 means ready to start, 1 means paused after yielding an entry, -3
            /// means inside the inner sequence, -1 means finished or disposed, and -2 means a fresh
            /// enumerable that GetEnumerator may claim.
            /// </summary>
            private int state;

            private HostAiEventEvidenceEntry current;

            /// <summary>
            /// GetEnumerator reuses this object only on the thread that created it, so two threads
            /// never step through one shared state.
            /// </summary>
            private readonly int initialThreadId;

            /// <summary>
            /// The running EnumerateHostAiEventEvidence sequence; this enumerator yields its entries.
            /// </summary>
            private IEnumerator<HostAiEventEvidenceEntry> evidenceEnumerator;

            /// <summary>
            /// Started at 0 the object is ready to enumerate. Started at -2 it must first be
            /// claimed through GetEnumerator, which switches it to 0.
            /// </summary>
            [DebuggerHidden]
            public HostAiEventEvidenceEnumerator(int state)
            {
                this.state = state;
                initialThreadId = Environment.CurrentManagedThreadId;
            }

            /// <summary>
            /// The first call (state 0) creates the inner EnumerateHostAiEventEvidence enumerator,
            /// and later calls (state 1) resume it. Each call forwards exactly one inner entry.
            /// Once the inner sequence runs out, the object disposes itself and returns false from
            /// then on.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        // State is -1 while the inner enumerator is being created, so if creation
                        // throws, the object is left finished instead of half-started.
                        state = -1;
                        evidenceEnumerator = EnumerateHostAiEventEvidence().GetEnumerator();
                        state = -3;
                        break;
                    case 1:
                        state = -3;
                        break;
                    default:
                        return false;
                }
                if (evidenceEnumerator.MoveNext())
                {
                    current = evidenceEnumerator.Current;
                    state = 1;
                    return true;
                }
                ((IDisposable)this).Dispose();
                return false;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Only states -3 and 1 hold a live inner enumerator.
                if (state == -3 || state == 1)
                {
                    Abort();
                }
                // Dropping the reference lets the inner sequence be collected. State -1 makes
                // every later MoveNext return false.
                evidenceEnumerator = null;
                state = -1;
            }

            private void Abort()
            {
                // Dispose overwrites this -3 with -1 right after Abort returns, so -3 does not
                // outlive the call.
                state = -3;
                if (evidenceEnumerator != null)
                {
                    evidenceEnumerator.Dispose();
                }
            }

            /// <summary>
            /// The field is never cleared, so after MoveNext returns false it still holds the last
            /// entry forwarded.
            /// </summary>
            HostAiEventEvidenceEntry IEnumerator<HostAiEventEvidenceEntry>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Restarting works only by calling GetEnumerator again, which yields a new
                // enumerator at state 0.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            IEnumerator<HostAiEventEvidenceEntry> IEnumerable<HostAiEventEvidenceEntry>.GetEnumerator()
            {
                HostAiEventEvidenceEnumerator enumerator;
                // Reuse this object only if it has never been enumerated (state -2) and the caller
                // is the creating thread. Otherwise a new enumerator at state 0 keeps separate
                // enumerations from disturbing each other.
                if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new HostAiEventEvidenceEnumerator(0);
                }
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<HostAiEventEvidenceEntry>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Lazily yields the StringId of each mobile party on Side, in list order. It skips entries
        /// with no mobile party or no id, ghost party ids, and ids already returned. For example,
        /// ids a, g (a ghost), a, b yield a and then b.
        /// </summary>
        private sealed class MapEventSidePartyIdIterator : IEnumerable<string>, IEnumerable, IEnumerator<string>, IDisposable, IEnumerator
        {
            private int state;

            private string current;

            private int threadId;

            /// <summary>
            /// The enumerator's own copy of Side, set in GetEnumerator. Assigning Side after
            /// enumeration has started does not change the running sequence.
            /// </summary>
            private MapEventSide side2;

            public MapEventSide Side;

            /// <summary>
            /// Uses ordinal comparison, so ids that differ only in letter case count as different
            /// parties.
            /// </summary>
            private HashSet<string> seenIds;

            /// <summary>
            /// A struct List enumerator kept in a field so its position survives between MoveNext
            /// calls. It is set back to default when finished or disposed.
            /// </summary>
            private List<MapEventParty>.Enumerator partyEnumerator;

            [DebuggerHidden]
            public MapEventSidePartyIdIterator(int state)
            {
                this.state = state;
                threadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Only states -3 and 1 have a live list enumerator that needs disposing.
                if (state == -3 || state == 1)
                {
                    DisposeSideEnumerator();
                }
                seenIds = null;
                partyEnumerator = default(List<MapEventParty>.Enumerator);
                // Setting -2 lets a later GetEnumerator on the creating thread claim this same
                // object again.
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                // Stays false only if an exception escapes the body. The finally block then
                // disposes the iterator so the list enumerator is released.
                bool completed = false;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            // A null side gives an empty sequence instead of an exception.
                            if (side2 == null)
                            {
                                completed = true;
                                return false;
                            }
                            seenIds = new HashSet<string>(StringComparer.Ordinal);
                            // The cast requires side2.Parties to really be a List<MapEventParty>.
                            // Any other collection type throws InvalidCastException here.
                            partyEnumerator = ((List<MapEventParty>)side2.Parties).GetEnumerator();
                            state = -3;
                            break;
                        case 1:
                            state = -3;
                            break;
                        default:
                            completed = true;
                            return false;
                    }
                    while (partyEnumerator.MoveNext())
                    {
                        MapEventParty mapEventParty = partyEnumerator.Current;
                        // Any null link in the chain gives an empty id, which the next check
                        // skips.
                        string partyId = mapEventParty?.Party?.MobileParty?.StringId ?? string.Empty;
                        // Add runs last, so skipped empty or ghost ids are never recorded. Add
                        // both records the id and reports a repeat by returning false.
                        if (string.IsNullOrEmpty(partyId) || CoopSession.GhostPartyIds.Contains(partyId) || !seenIds.Add(partyId))
                        {
                            continue;
                        }
                        current = partyId;
                        state = 1;
                        completed = true;
                        return true;
                    }
                    // End of the list: release the enumerator and leave state at -1 so later calls
                    // return false.
                    DisposeSideEnumerator();
                    partyEnumerator = default(List<MapEventParty>.Enumerator);
                    completed = true;
                    return false;
                }
                finally
                {
                    if (!completed)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void DisposeSideEnumerator()
            {
                state = -1;
                partyEnumerator.Dispose();
            }

            string IEnumerator<string>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                MapEventSidePartyIdIterator iterator;
                // Claims this object only when it is still unenumerated and the caller is the
                // creating thread. Otherwise a fresh iterator starts at state 0.
                if (state == -2 && threadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    iterator = this;
                }
                else
                {
                    iterator = new MapEventSidePartyIdIterator(0);
                }
                // Copies Side into whichever object is returned, so each enumeration works from
                // the value Side had at this moment.
                iterator.side2 = Side;
                return iterator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<string>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Lazily builds one HostAiEventEvidenceEntry per eligible mobile party on SourceSide of
        /// SourceEvent. The public fields are copied into private ones when GetEnumerator is
        /// called.
        /// </summary>
        private sealed class MapEventEvidenceEnumerator : IEnumerable<HostAiEventEvidenceEntry>, IEnumerable, IEnumerator<HostAiEventEvidenceEntry>, IDisposable, IEnumerator
        {
            private int state;

            private HostAiEventEvidenceEntry current;

            private int threadId;

            private MapEvent sourceEvent;

            public MapEvent SourceEvent;

            private MapEventSide sourceSide;

            public MapEventSide SourceSide;

            private string settlementId;

            private List<MapEventParty>.Enumerator partyEnumerator;

            [DebuggerHidden]
            public MapEventEvidenceEnumerator(int state)
            {
                this.state = state;
                threadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                if (state == -3 || state == 1)
                {
                    DisposePartyEnumerator();
                }
                settlementId = null;
                partyEnumerator = default(List<MapEventParty>.Enumerator);
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                bool completed = false;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            // A missing event, side or party list gives an empty sequence.
                            if (sourceEvent == null || sourceSide?.Parties == null)
                            {
                                completed = true;
                                return false;
                            }
                            // Looked up once per enumeration and reused for every entry, so all
                            // entries from one pass carry the same SettlementId.
                            settlementId = GetBattleStartSettlementId(sourceEvent);
                            partyEnumerator = ((List<MapEventParty>)sourceSide.Parties).GetEnumerator();
                            state = -3;
                            break;
                        case 1:
                            state = -3;
                            break;
                        default:
                            completed = true;
                            return false;
                    }
                    while (partyEnumerator.MoveNext())
                    {
                        MapEventParty party = partyEnumerator.Current;
                        MobileParty mobileParty = party?.Party?.MobileParty;
                        // Skips parties with no id, the main party, ghost parties, parties whose
                        // component is a CoopPartyComponent, and inactive parties or party bases.
                        // There is no repeat check, so a party listed twice yields two entries.
                        if (mobileParty == null || string.IsNullOrEmpty(mobileParty.StringId) || mobileParty == MobileParty.MainParty || mobileParty.IsMainParty || CoopSession.GhostPartyIds.Contains(mobileParty.StringId) || mobileParty.PartyComponent is CoopPartyComponent || !mobileParty.IsActive || mobileParty.Party == null || !mobileParty.Party.IsActive)
                        {
                            continue;
                        }
                        // BattleId is left at 0. The two distances measure from the main party and
                        // from the remote ghost party, and the second argument is null when
                        // CoopCampaignBehavior.Instance is null.
                        current = new HostAiEventEvidenceEntry
                        {
                            PartyId = mobileParty.StringId,
                            LeaderHeroId = global::Authority.PartyIdResolver.ResolveLeaderHeroId(mobileParty),
                            EventType = (byte)sourceEvent.EventType,
                            Side = (byte)sourceSide.MissionSide,
                            SettlementId = settlementId,
                            BattleId = 0u,
                            X = mobileParty.Position.X,
                            Y = mobileParty.Position.Y,
                            DistanceToHostPlayer = DistanceToParty(mobileParty, MobileParty.MainParty),
                            DistanceToClientPlayer = DistanceToParty(mobileParty, CoopCampaignBehavior.Instance?.RemoteGhostParty)
                        };
                        state = 1;
                        completed = true;
                        return true;
                    }
                    DisposePartyEnumerator();
                    partyEnumerator = default(List<MapEventParty>.Enumerator);
                    completed = true;
                    return false;
                }
                finally
                {
                    // Reached with completed false only when an exception escapes. Disposing then
                    // releases the party list enumerator.
                    if (!completed)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void DisposePartyEnumerator()
            {
                state = -1;
                partyEnumerator.Dispose();
            }

            HostAiEventEvidenceEntry IEnumerator<HostAiEventEvidenceEntry>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            IEnumerator<HostAiEventEvidenceEntry> IEnumerable<HostAiEventEvidenceEntry>.GetEnumerator()
            {
                MapEventEvidenceEnumerator enumerator;
                // Same claim rule as the other enumerators: reuse only when unenumerated and on
                // the creating thread.
                if (state == -2 && threadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new MapEventEvidenceEnumerator(0);
                }
                // Both public inputs are copied into the returned object.
                enumerator.sourceEvent = SourceEvent;
                enumerator.sourceSide = SourceSide;
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<HostAiEventEvidenceEntry>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Yields the attacker party ids from the packet first, then the defender ids, each at most
        /// once across both lists. For example, attackers a, b and defenders b, c yield a, b, c.
        /// The b on the defender side is not repeated.
        /// </summary>
        private sealed class BattleStartPartyIdIterator : IEnumerable<string>, IEnumerable, IEnumerator<string>, IDisposable, IEnumerator
        {
            private int state;

            private string current;

            private int threadId;

            private BattleStartPacket packet;

            public BattleStartPacket Packet;

            private HashSet<string> seenIds;

            private IEnumerator<string> idEnumerator;

            [DebuggerHidden]
            public BattleStartPartyIdIterator(int state)
            {
                this.state = state;
                threadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // States -3 and 1 mean the attacker enumerator is live, and -4 and 2 mean the
                // defender enumerator is live. Either way, the one held in idEnumerator is
                // disposed.
                switch (state)
                {
                    case -3:
                    case 1:
                        DisposeAttackerIds();
                        break;
                    case -4:
                    case 2:
                        DisposeDefenderIds();
                        break;
                }
                seenIds = null;
                idEnumerator = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                bool completed = false;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            seenIds = new HashSet<string>(StringComparer.Ordinal);
                            // GetPacketPartyIds supplies the ids. This class itself does no empty
                            // or ghost check and only removes repeats.
                            idEnumerator = GetPacketPartyIds(packet.AttackerParties).GetEnumerator();
                            state = -3;
                            break;
                        case 1:
                            state = -3;
                            break;
                        case 2:
                            state = -4;
                            break;
                        default:
                            completed = true;
                            return false;
                    }
                    // Only the attacker phase enters this block. A resume from state 2 sets -4 and
                    // goes straight to the defender loop.
                    if (state == -3)
                    {
                        while (idEnumerator.MoveNext())
                        {
                            string attackerPartyId = idEnumerator.Current;
                            if (seenIds.Add(attackerPartyId))
                            {
                                current = attackerPartyId;
                                state = 1;
                                completed = true;
                                return true;
                            }
                        }
                        // Attackers are exhausted, so their enumerator is disposed and the
                        // defender ids take over. seenIds is kept, so an id present on both sides
                        // is returned only once.
                        DisposeAttackerIds();
                        idEnumerator = null;
                        idEnumerator = GetPacketPartyIds(packet.DefenderParties).GetEnumerator();
                        state = -4;
                    }
                    while (idEnumerator.MoveNext())
                    {
                        string defenderPartyId = idEnumerator.Current;
                        if (seenIds.Add(defenderPartyId))
                        {
                            current = defenderPartyId;
                            state = 2;
                            completed = true;
                            return true;
                        }
                    }
                    // Both lists are done. State is -1 after this, so later calls return false.
                    DisposeDefenderIds();
                    idEnumerator = null;
                    completed = true;
                    return false;
                }
                finally
                {
                    if (!completed)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void DisposeAttackerIds()
            {
                state = -1;
                if (idEnumerator != null)
                {
                    idEnumerator.Dispose();
                }
            }

            private void DisposeDefenderIds()
            {
                state = -1;
                if (idEnumerator != null)
                {
                    idEnumerator.Dispose();
                }
            }

            string IEnumerator<string>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                BattleStartPartyIdIterator iterator;
                if (state == -2 && threadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    iterator = this;
                }
                else
                {
                    iterator = new BattleStartPartyIdIterator(0);
                }
                // Copies Packet into the returned iterator before enumeration begins.
                iterator.packet = Packet;
                return iterator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<string>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Walks Parties by index and yields each PartyId that is non-empty, not a ghost and not
        /// seen before. For example, a, empty, a, c yields a and c.
        /// </summary>
        private sealed class BattlePartyIdEnumerator : IEnumerable<string>, IEnumerable, IEnumerator<string>, IDisposable, IEnumerator
        {
            private int state;

            private string current;

            private int threadId;

            private BattlePartyRef[] parties;

            public BattlePartyRef[] Parties;

            private HashSet<string> seenIds;

            private BattlePartyRef[] partiesSnapshot;

            private int index;

            [DebuggerHidden]
            public BattlePartyIdEnumerator(int state)
            {
                this.state = state;
                threadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // There is no inner enumerator to release, so clearing the set and the snapshot is
                // enough.
                seenIds = null;
                partiesSnapshot = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // A null Parties array gives an empty sequence.
                        if (parties == null)
                        {
                            return false;
                        }
                        seenIds = new HashSet<string>(StringComparer.Ordinal);
                        // Keeps the array reference from the start. Reassigning Parties later has
                        // no effect on this enumeration, but writes into the same array are seen.
                        partiesSnapshot = parties;
                        index = 0;
                        break;
                    case 1:
                        // Resuming moves past the element that was yielded last time.
                        state = -1;
                        index++;
                        break;
                    default:
                        return false;
                }
                while (index < partiesSnapshot.Length)
                {
                    // A null PartyId is treated as empty and skipped.
                    string partyId = partiesSnapshot[index].PartyId ?? string.Empty;
                    if (!string.IsNullOrEmpty(partyId) && !CoopSession.GhostPartyIds.Contains(partyId) && seenIds.Add(partyId))
                    {
                        current = partyId;
                        state = 1;
                        return true;
                    }
                    index++;
                }
                // Drops the snapshot so later calls, now at state -1, return false without
                // touching the array.
                partiesSnapshot = null;
                return false;
            }

            string IEnumerator<string>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                BattlePartyIdEnumerator enumerator;
                if (state == -2 && threadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new BattlePartyIdEnumerator(0);
                }
                // Copies Parties into the returned enumerator.
                enumerator.parties = Parties;
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<string>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Turns each id that Diagnostics.BattleMembership.GetPartiesOf returns for SourceId into a
        /// live MobileParty, yielding them lazily.
        /// </summary>
        private sealed class MobilePartyEnumerator : IEnumerable<MobileParty>, IEnumerable, IEnumerator<MobileParty>, IDisposable, IEnumerator
        {
            private int state;

            private MobileParty current;

            private int threadId;

            private uint sourceId;

            public uint SourceId;

            private IEnumerator<string> idEnumerator;

            [DebuggerHidden]
            public MobilePartyEnumerator(int state)
            {
                this.state = state;
                threadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                if (state == -3 || state == 1)
                {
                    DisposeIdEnumerator();
                }
                idEnumerator = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                bool completed = false;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            // Without a running campaign there is nothing to look up, so the
                            // sequence is empty.
                            if (Campaign.Current == null)
                            {
                                completed = true;
                                return false;
                            }
                            idEnumerator = global::Diagnostics.BattleMembership.GetPartiesOf(sourceId).GetEnumerator();
                            state = -3;
                            break;
                        case 1:
                            state = -3;
                            break;
                        default:
                            completed = true;
                            return false;
                    }
                    while (idEnumerator.MoveNext())
                    {
                        string text = idEnumerator.Current;
                        if (string.IsNullOrEmpty(text))
                        {
                            continue;
                        }
                        // Scans every campaign mobile party for each id, so n ids cost n passes
                        // over the party list. The first match is used.
                        MobileParty mobileParty = Campaign.Current.MobileParties.FirstOrDefault((MobileParty candidate) => candidate.StringId == text);
                        // Skips ids with no matching party, inactive parties, the main party and
                        // ghost parties. Repeated ids are not filtered, so one party can be
                        // yielded more than once.
                        if (mobileParty == null || !mobileParty.IsActive || mobileParty == MobileParty.MainParty || CoopSession.GhostPartyIds.Contains(mobileParty.StringId))
                        {
                            continue;
                        }
                        current = mobileParty;
                        state = 1;
                        completed = true;
                        return true;
                    }
                    DisposeIdEnumerator();
                    idEnumerator = null;
                    completed = true;
                    return false;
                }
                finally
                {
                    // Reached with completed false only when an exception escapes. Disposing then
                    // releases the id enumerator.
                    if (!completed)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void DisposeIdEnumerator()
            {
                state = -1;
                if (idEnumerator != null)
                {
                    idEnumerator.Dispose();
                }
            }

            MobileParty IEnumerator<MobileParty>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            IEnumerator<MobileParty> IEnumerable<MobileParty>.GetEnumerator()
            {
                MobilePartyEnumerator enumerator;
                if (state == -2 && threadId == Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new MobilePartyEnumerator(0);
                }
                // Copies SourceId into the returned enumerator.
                enumerator.sourceId = SourceId;
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<MobileParty>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// The verdict of DeferredCleanupPolicy: Value0 forces the cleanup now, Value1 holds the
        /// entry for a later pass, Value2 drops it as obsolete.
        /// </summary>
        private readonly struct DeferredCleanupDecision
        {
            private readonly Authority.StageKind stage;
            private readonly string reason;

            public DeferredCleanupDecision(Authority.StageKind stage, string reason)
            {
                this.stage = stage;
                // A null reason becomes empty through this constructor, but a default instance of
                // the struct still holds null.
                this.reason = reason ?? "";
            }

            public Authority.StageKind GetStage()
            {
                return stage;
            }

            public string GetReason()
            {
                return reason;
            }
        }

        /// <summary>
        /// Decides what a deferred cleanup whose force time has come should do. The checks run in
        /// order and the first that applies wins.
        /// </summary>
        private static class DeferredCleanupPolicy
        {
            /// <summary>
            /// Traced examples: id 7 with active [7] gives Value1 "expected-battle-active". Id 7
            /// with active [9], not frozen, gives Value2 "party-in-other-active-battle". Id 0 with
            /// active [9] gives Value1 "active-remote-battle". Id 0 with no active ids, not frozen,
            /// gives Value0 "force".
            /// </summary>
            internal static DeferredCleanupDecision Decide(
                uint expectedBattleId,
                uint[] activeRemoteBattleIds,
                bool mapEventFrozenOrHeld,
                bool mapEventChanged)
            {
                // A null list is treated as empty, so the checks below need no null test.
                activeRemoteBattleIds = activeRemoteBattleIds ?? Array.Empty<uint>();
                // The party has moved on to another map event, so the cleanup recorded for the old
                // one no longer applies.
                if (mapEventChanged)
                    return new DeferredCleanupDecision(Authority.StageKind.Value2, "map-event-changed");
                // The battle the cleanup waits for is still live on the host.
                if (expectedBattleId != 0 && activeRemoteBattleIds.Contains(expectedBattleId))
                    return new DeferredCleanupDecision(Authority.StageKind.Value1, "expected-battle-active");
                // Reached only when the map event is unchanged and the expected battle is not
                // live. An expectedBattleId of 0 never matches the previous check, so it always
                // falls through to here.
                if (mapEventFrozenOrHeld)
                    return new DeferredCleanupDecision(Authority.StageKind.Value1, "map-event-frozen-or-held");
                // The party already belongs to a different live remote battle; cleaning it up
                // would tear that battle apart.
                if (activeRemoteBattleIds.Length > 0)
                    return expectedBattleId != 0
                        ? new DeferredCleanupDecision(Authority.StageKind.Value2, "party-in-other-active-battle")
                        : new DeferredCleanupDecision(Authority.StageKind.Value1, "active-remote-battle");
                // Cleanup is forced only when the event is unchanged, not frozen or held, and no
                // remote battle is active.
                return new DeferredCleanupDecision(Authority.StageKind.Value0, "force");
            }
        }
    }
}
