/*
 * Holds nested types of BattleJoinStateFixture: a state-machine iterator that turns label strings
 * into summary labels, the enumerable side of the formation iterator, a static holder for
 * predicate delegates, and a set of plain value-type records. DecisionLabelEnumerator tests its
 * label list against five DelegateCache predicates once, then walks a fixed chain of states, and
 * each MoveNext yields at most one label. Both enumerators use the same reuse rule. GetEnumerator
 * returns the instance itself only when its state is -2 and the call comes from the creating
 * thread; otherwise it returns a fresh instance at state 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.MountAndBlade;

namespace TestCommands
{
    internal static partial class BattleJoinStateFixture
    {
        private sealed partial class FormationEnumerator : IEnumerable<Formation>, IEnumerable, IEnumerator<Formation>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Reusing this instance avoids an allocation for a single enumeration. A second call,
            /// or a call from another thread, gets a new instance, so two enumerations never share
            /// a position. SourceTeam and OrderController are copied into the working fields on
            /// both paths.
            /// </summary>
            IEnumerator<Formation> IEnumerable<Formation>.GetEnumerator()
            {
                FormationEnumerator enumerator;
                if (state == -2 && initialThreadId == System.Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new FormationEnumerator(0);
                }
                enumerator.team = SourceTeam;
                enumerator.orderController = OrderController;
                return enumerator;
            }

            /// <summary>
            /// Delegates to the generic form so both paths apply the same reuse rule and field
            /// copying.
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<Formation>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Yields up to three summary labels derived from Labels. State 0 is the start, 1 follows
        /// doNotMakeNewDecisions, 2 to 4 follow a map-event label, and 5 and 6 follow the final
        /// battle label. State -1 means running or finished, and -2 is the state GetEnumerator
        /// checks before reusing the instance.
        /// </summary>
        private sealed class DecisionLabelEnumerator : IEnumerable<string>, IEnumerable, IEnumerator<string>, IDisposable, IEnumerator
        {
            private int state;
            private string currentLabel;
            private int threadId;
            /// <summary>
            /// GetEnumerator fills this working copy from the public Labels field, so Labels must
            /// be set before enumeration. Reassigning Labels afterwards does not affect an
            /// enumerator already returned, but changing the list's contents does.
            /// </summary>
            private List<string> labels;
            public List<string> Labels;
            /// <summary>
            /// These flags are computed once in state 0 and read by every later state.
            /// </summary>
            private bool hasNewDecisions;
            private bool hasBattleTracked;
            private bool hasBattleId;
            private bool hasMapEventPresence;
            private bool hasMapEventSideFlag;

            /// <summary>
            /// Records the creating thread so GetEnumerator can tell whether it may reuse this
            /// instance.
            /// </summary>
            public DecisionLabelEnumerator(int initialState)
            {
                state = initialState;
                threadId = System.Environment.CurrentManagedThreadId;
            }

            /// <summary>
            /// Returning to -2 lets a later GetEnumerator call on the same thread reuse this
            /// instance from the start.
            /// </summary>
            void IDisposable.Dispose()
            {
                state = -2;
            }

            /// <summary>
            /// Each call emits at most one label and sets the state where the next call resumes.
            /// Example: if the labels match the do-not-decide, map-event-presence and battle-id
            /// predicates, successive calls yield doNotMakeNewDecisions (state 1), then
            /// mapEventPresence (state 3), then doNotMakeNewDecisions+battleTracked/battleId (state
            /// 5), and then false. An empty list leaves every flag false, so the first call returns
            /// false.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        // Setting -1 before the scans means that if a predicate throws, later
                        // calls reach the default case and return false instead of rescanning.
                        state = -1;
                        // Any stops at the first match, and a null labels list makes it throw
                        // ArgumentNullException.
                        hasNewDecisions = labels.Any(DelegateCache.Instance.IsDoNotDecideField);
                        hasBattleTracked = labels.Any(DelegateCache.Instance.IsBattleTrackedField);
                        hasBattleId = labels.Any(DelegateCache.Instance.IsBattleIdField);
                        hasMapEventPresence = labels.Any(DelegateCache.Instance.IsMapEventPresenceOnly);
                        hasMapEventSideFlag = labels.Any(DelegateCache.Instance.IsMapEventSidePresenceOnly);
                        if (hasNewDecisions)
                        {
                            return Emit("doNotMakeNewDecisions", 1);
                        }
                        // Without the do-not-decide flag, the first label comes straight from the
                        // map-event check and state 1 is skipped.
                        return EmitMapEventLabel();
                    case 1:
                        state = -1;
                        return EmitMapEventLabel();
                    case 2:
                    // All three map-event states resume the same way, because only one map-event
                    // label is ever emitted.
                    case 3:
                    case 4:
                        state = -1;
                        return EmitBattleLabel();
                    case 5:
                    case 6:
                        // Both battle labels end the sequence.
                        state = -1;
                        return false;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Emits the combined label when both map-event flags are set, otherwise the one flag
            /// that is set. With neither set it falls through to the battle label in the same call,
            /// so MoveNext still yields a label when one exists.
            /// </summary>
            private bool EmitMapEventLabel()
            {
                if (hasMapEventPresence & hasMapEventSideFlag)
                {
                    return Emit("mapEventPresence+mapEventSidePresence", 2);
                }
                if (hasMapEventPresence)
                {
                    return Emit("mapEventPresence", 3);
                }
                if (hasMapEventSideFlag)
                {
                    return Emit("mapEventSidePresence", 4);
                }
                return EmitBattleLabel();
            }

            private bool EmitBattleLabel()
            {
                // This combined label wins whenever do-not-decide is set together with either
                // battle flag, and its text does not say which battle flag matched. If
                // do-not-decide is set but neither battle flag is, the sequence ends below.
                if (hasNewDecisions && (hasBattleTracked | hasBattleId))
                {
                    return Emit("doNotMakeNewDecisions+battleTracked/battleId", 5);
                }
                // Returning false leaves the state at -1, which the default case treats as
                // finished.
                if (!(hasBattleTracked | hasBattleId))
                {
                    return false;
                }
                // The check above guarantees at least one flag is set, so this picks both names or
                // the single one that matched.
                string label = hasBattleTracked & hasBattleId ? "battleTracked+battleId" : hasBattleTracked ? "battleTracked" : "battleId";
                return Emit(label, 6);
            }

            /// <summary>
            /// Stores the label for Current and the state where the next MoveNext resumes; it
            /// always returns true so callers can return its result directly.
            /// </summary>
            private bool Emit(string label, int nextState)
            {
                currentLabel = label;
                state = nextState;
                return true;
            }

            /// <summary>
            /// Returns the label from the latest successful MoveNext. Before the first call it is
            /// null, and after the sequence ends it keeps the last label.
            /// </summary>
            string IEnumerator<string>.Current
            {
                get { return currentLabel; }
            }

            /// <summary>
            /// Restarting is not supported; call GetEnumerator again for a fresh pass.
            /// </summary>
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return currentLabel; }
            }

            /// <summary>
            /// Follows the same reuse rule as the formation enumerator, but only Labels is copied
            /// into the returned instance.
            /// </summary>
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                DecisionLabelEnumerator enumerator;
                if (state == -2 && threadId == System.Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new DecisionLabelEnumerator(0);
                }
                enumerator.labels = Labels;
                return enumerator;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<string>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Value-type record: copying it copies every field, and its strings stay null until
        /// assigned.
        /// </summary>
        private struct BattleFlagsRecord
        {
            public string BattleName;
            public string BattleId;
            public bool IsTracked;
            public bool IsActive;
            public bool IsResolved;
            public bool IsPlayerSide;
            public bool IsEnemySide;
            public bool IsSiegeFlag;
        }

        /// <summary>
        /// Entries is a reference, so copies of this struct share one list, and a default instance
        /// has Entries null.
        /// </summary>
        private struct DiagnosticBatch
        {
            public bool IsLocked;
            public string Caption;
            public string Description;
            public string Footer;
            public string Subtitle;
            public string Summary;
            public string Details;
            public List<PartyRecord> Entries;
            public string Note;
        }

        /// <summary>
        /// In a default instance every flag is false, every number is zero and both names are null.
        /// </summary>
        private struct CorrectionAssessment
        {
            public string KeyName;
            public string ValueName;
            public bool IsEnabled;
            public bool IsVisible;
            public bool IsLockedSetting;
            public bool IsDefault;
            public int Priority;
            public int Rank;
            public float Weight;
            public float Scale;
            public float Offset;
            public float Speed;
            public float Range;
            public int Slot;
            public bool IsRequired;
            public bool IsHiddenSetting;
        }

        private struct FailureTiming
        {
            public float Ratio;
            public int Count;
        }

        /// <summary>
        /// Timestamp is DateTime.MinValue in a default-initialized instance.
        /// </summary>
        private struct PartySampleState
        {
            public DateTime Timestamp;
            public float X2;
            public float Y2;
            public float Z2;
            public float Radius;
        }

        /// <summary>
        /// Each delegate field is null until some code assigns it, and invoking an unassigned one
        /// throws NullReferenceException.
        /// </summary>
        private static class PredicateCache
        {
            public static Func<Agent, bool> AgentFilter;
            public static Func<MobileParty, bool> PartyIsHostile;
            public static Func<MobileParty, bool> PartyIsAlly;
            public static Func<MobileParty, bool> PartyIsBandit;
            public static Func<PartyRecord, string> RecordKeySelector;
            public static Func<PartyRecord, string> RecordLabelSelector;
            public static Func<MobileParty, bool> PartyIsMerchant;
        }

        /// <summary>
        /// Wide struct of mostly strings, so every pass or assignment copies all of its fields.
        /// </summary>
        private struct AgentRecord
        {
            public bool IsActive;
            public string Title;
            public string Name;
            public string Owner;
            public string Tag;
            public string Location;
            public float Distance;
            public uint Seed;
            public string Category;
            public string Path;
            public string Group;
            public string Source;
            public string Target;
            public int Level;
            public int Tier;
            public int Index;
            public int Limit;
            public string Code;
            public string Alias;
            public string Prefix;
            public string Suffix;
            public string Description2;
            public string Notes;
            public string Reason;
            public string Outcome;
            public string Trigger;
            public string Remark;
            public string Effect;
            public string Reward;
            public string Penalty;
            public string Requirement;
            public string Context;
            public string Scope;
            public string Mode;
            public string Style;
            public int Version;
        }

        /// <summary>
        /// One row of party state. Sequence, SimulationTimeHours and the four coordinates are
        /// numeric, while every other field, including distances, ages, flags and ids, is stored as
        /// a string and is null when absent.
        /// </summary>
        private struct PartyRecord
        {
            public int Sequence;
            public string Role;
            public string Scenario;
            public string Phase;
            public string SampleUtc;
            public float SimulationTimeHours;
            public string PartyId;
            public string Family;
            public string LifecycleFamily;
            public string ComponentKind;
            public string LeaderHeroId;
            public string WorldPartySyncId;
            public string WorldPartyKind;
            public string OwnerSlot;
            public string CaravanOwnerHeroId;
            public string CaravanHomeSettlementId;
            public string VillageSettlementId;
            public string MilitiaHomeSettlementId;
            public string OldOwner;
            public string NewOwner;
            public string FallbackOwner;
            public float X;
            public float Y;
            public float TargetX;
            public float TargetY;
            public string DistanceToMainParty;
            public string DistanceToRemotePlayer;
            public string NearestPlayerDistance;
            public string NearestPlayerProximity;
            public string HostAiEvidenceEventType;
            public string HostAiEvidenceSide;
            public string HostAiEvidenceSettlementId;
            public string HostAiEvidenceAgeSeconds;
            public string Activity;
            public string ShortActivity;
            public string CurrentSettlementId;
            public string TargetSettlementId;
            public string TargetPartyId;
            public string TargetPartyIdentityKey;
            public string ArmyLeaderId;
            public string AttachedTo;
            public string BesiegerCamp;
            public string BattleId;
            public string MapEventPresence;
            public string MapEventSidePresence;
            public string HostAiEventEvidence;
            public string BattleTracked;
            public string Frozen;
            public string DoNotMakeNewDecisions;
            public string Hidden;
            public string Active;
            public string Interactable;
            public string PlayerEncounterGuard;
            public string ScopedReason;
            public string ReasonOwner;
            public string ReasonAge;
            public string ReleaseEligibility;
            public string RecoveryAction;
            public string PostRecoveryActivityTarget;
            public string NoOpReason;
            public string RemoteBattleGuardReasonAge;
            public string ActivityEpoch;
            public string CorrectionSequence;
            public string LastCanApplyDecision;
            public string LastCanApplyReason;
            public string SyncTier;
            public string CorrectionAgeSeconds;
            public string CorrectionSampleIntervalSeconds;
            public string MoveTargetMode;
            public string AuthoritativeTargetX;
            public string AuthoritativeTargetY;
            public string InterpolationMode;
            public string SuppressionOwner;
            public string SuppressionOwnerId;
            public string SuppressionAgeSec;
            public string ExpectedReleasePath;
            public string LastApplyPath;
            public string LastReleasePath;
            public string SuppressionVerdict;
            public string Missing;
            public string Duplicate;
            public string StaleGuardFlag;
            public string StaleSideFlag;
            public string BadStateFlag;
            public string FixtureMutation;
            public string ProductionPath;
        }

        /// <summary>
        /// Each quantity is held as a Min/Max pair of ints, next to three ratios, a phase, six
        /// labels and a Members list that copies of the struct share.
        /// </summary>
        private struct ComparisonReport
        {
            public string GroupName;
            public string GroupAlias;
            public int MinCount;
            public int MaxCount;
            public int MinLevel;
            public int MaxLevel;
            public int MinRank;
            public int MaxRank;
            public int MinTier;
            public int MaxTier;
            public int MinSlot;
            public int MaxSlot;
            public int MinIndex;
            public int MaxIndex;
            public int MinScore;
            public int MaxScore;
            public int MinWeight;
            public int MaxWeight;
            public int MinCost;
            public int MaxCost;
            public int MinGain;
            public int MaxGain;
            public int MinLoss;
            public int MaxLoss;
            public int MinReach;
            public int MaxReach;
            public float RatioA;
            public float RatioB;
            public float RatioC;
            public int Phase;
            public string LabelA;
            public string LabelB;
            public string LabelC;
            public string LabelD;
            public string LabelE;
            public string LabelF;
            public List<string> Members;
        }

        private struct CachedEntry
        {
            public DateTime StartTime;
            public DateTime EndTime;
            public int Attempts;
        }

        /// <summary>
        /// Large struct, so every assignment copies all of its text, scale, weight and count
        /// fields.
        /// </summary>
        private struct PartySnapshot
        {
            public int Stage;
            public string NameA;
            public string NameB;
            public string NameC;
            public string NameD;
            public string NameE;
            public string NameF;
            public float WeightA;
            public string TextA;
            public string TextB;
            public string TextC;
            public string TextD;
            public string TextE;
            public string TextF;
            public string TextG;
            public string TextH;
            public string TextI;
            public string TextJ;
            public string TextK;
            public string TextL;
            public string TextM;
            public float ScaleA;
            public float ScaleB;
            public float ScaleC;
            public float ScaleD;
            public float ScaleE;
            public float ScaleF;
            public float ScaleG;
            public float ScaleH;
            public string TextN;
            public string TextO;
            public string TextP;
            public string TextQ;
            public float WeightB;
            public float WeightC;
            public float WeightD;
            public float WeightE;
            public float WeightF;
            public string TextR;
            public string TextS;
            public string TextT;
            public string TextU;
            public string TextV;
            public string TextW;
            public string TextX;
            public string TextY;
            public string TextZ;
            public string TextAA;
            public string TextAB;
            public string TextAC;
            public string TextAD;
            public string TextAE;
            public string TextAF;
            public string TextAG;
            public string TextAH;
            public string TextAI;
            public string TextAJ;
            public string TextAK;
            public string TextAL;
            public string TextAM;
            public int CountA;
            public int CountB;
            public int CountC;
            public string TextAN;
            public string TextAO;
            public string TextAP;
            public string TextAQ;
            public string TextAR;
        }

        private struct ConvergenceRecord
        {
            public string FlagName;
            public string FlagAlias;
            public float FlagWeight;
            public bool IsFlagA;
            public bool IsFlagB;
            public bool IsFlagC;
            public bool IsFlagD;
            public bool IsFlagE;
            public bool IsFlagF;
            public bool IsFlagG;
        }
    }
}
