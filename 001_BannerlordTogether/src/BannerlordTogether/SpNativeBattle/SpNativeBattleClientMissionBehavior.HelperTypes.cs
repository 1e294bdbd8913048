/*
 * Helper types for a client battle mission behavior, plus a team-routing utility and two tally
 * classes. The nested structs are plain records for input, agent state, pose, soft correction,
 * per-agent samples and names. The nested classes hold one or more captured values that their
 * predicate methods compare against, and one runs a reflective per-agent call. In the TestCommands
 * namespace, TeamRouter turns a command role byte and a side byte into a mission team. It also
 * produces a route-policy string that records which branch was taken. SideScoreboard and
 * BattleSideState are mutable per-side counters with small derived queries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BannerlordTogether.Patches;
using BannerlordTogether.UI;
using TestCommands;
using SandBox.View.Map;
using Steamworks;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace BannerlordTogether.SpNativeBattle
{
	public sealed partial class SpNativeBattleClientMissionBehavior : MissionBehavior
	{
		/// <summary>
		/// Carries movement control flags together with both a 3D and a 2D direction for one agent.
		/// </summary>
		private struct ReplicatedInput
		{
			public Vec3 Direction3D;

			public Agent.MovementControlFlag ControlFlags;

			public Vec2 Direction2D;
		}

		private struct AgentStateRecord
		{
			public BattleAgentStateEntry StateEntry;

			public float StateTimer;
		}

		private struct RecentDeathRecord
		{
			public int StateIndex;

			public string ItemName;

			public AgentState CurrentState;

			public ushort TargetSideIndex;

			public int ActionIndex;

			public string TargetName;

			public bool IsCurrent;

			public float ElapsedTime;
		}

		private struct AgentPoseSnapshot
		{
			public Vec3 Position;

			public float Elevation;

			public float Speed;

			public float Heading;
		}

		private struct SoftCorrectionState
		{
			public Vec3 Location;

			public float Rate;

			public float Yaw;
		}

		/// <summary>
		/// A flat per-agent record of equipment slots, health, mount, stance, side, formation and
		/// physical stats, all sampled together.
		/// </summary>
		private struct DriftSample
		{
			public ushort EquipmentIndex;

			public int HitPoints;

			public string ItemId;

			public byte MainHandSlot;

			public byte OffHandSlot;

			public bool IsMounted;

			public bool IsArmed;

			public bool IsCivilian;

			public AgentControllerType ControllerType;

			public string MountId;

			public int MountIndex;

			public int MaxHealth;

			public bool IsRunning;

			public bool IsCrouched;

			public string ActionName;

			public int Kills;

			public ushort SideIndex;

			public bool IsDead;

			public ushort FormationIndex;

			public bool IsAiming;

			public float Weight;

			public float MoveSpeed;

			public float TurnRate;

			public float Stamina;

			public float Morale;

			public float Scale;

			public float Armor;
		}

		private struct AgentNamePair
		{
			public string FirstName;

			public string LastName;
		}

		private sealed partial class RosterHolder
		{
			/// <summary>
			/// Clamps at zero, so an entry below its baseline never counts as a negative gap: value
			/// 120 against a baseline of 150 gives 0, and against 100 gives 20.
			/// </summary>
			internal int ComputeXpGap(System.Collections.Generic.KeyValuePair<string, int> q)
			{
				return Math.Max(0, q.Value - SpNativeBattleClientMissionBehavior.GetBaselineXp(Roster, q.Key));
			}
		}

		private sealed class ContourBridgeState
		{
			public Mission TargetMission;

			public System.Action<Agent> OnCandidateFound;

			public HashSet<Agent> CandidateAgents;

			public ContourBridgeState()
			{
			}

			/// <summary>
			/// CandidateAgents must be assigned before this is called. Because it is a HashSet, an
			/// agent that passes the check more than once is stored once.
			/// </summary>
			internal void TryAddCandidate(Agent q)
			{
				if (SpNativeBattleClientMissionBehavior.IsClientSelectionContourCandidate(q, TargetMission))
				{
					CandidateAgents.Add(q);
				}
			}
		}

		private sealed class LabelRefreshContext
		{
			public IDictionary ExistingEntries;

			public Mission MissionContext;

			public MethodInfo InvokeMethod;

			public MissionBehavior TargetBehavior;

			/// <summary>
			/// Counts only agents that the invoked method actually added to ExistingEntries, not
			/// every attempted call.
			/// </summary>
			public int InvokedCount;

			public LabelRefreshContext()
			{
			}
		}

		private sealed class AgentHandlerInvoker
		{
			public Banner SpawnBanner;

			public LabelRefreshContext InvokeContext;

			public AgentHandlerInvoker()
			{
			}

			internal void InvokeForAgent(Agent q)
			{
				// Skips null, inactive and non-human agents, the mission's main agent, and any
				// agent that already has an entry.
				if (!(q == null) && q.IsActive() && q.IsHuman && q != InvokeContext.MissionContext.MainAgent && !InvokeContext.ExistingEntries.Contains(q))
				{
					try
					{
						// When the target method takes exactly two parameters it receives the
						// agent and SpawnBanner. With any other count it receives the agent alone.
						object[] parameters = ((InvokeContext.InvokeMethod.GetParameters().Length != 2) ? new object[1]
						{
							q
						} : new object[2]
						{
							q,
							SpawnBanner
						});
						InvokeContext.InvokeMethod.Invoke(InvokeContext.TargetBehavior, parameters);
						// Success is measured by the entry appearing afterwards, since the invoked
						// method's return value is ignored.
						if (InvokeContext.ExistingEntries.Contains(q))
						{
							InvokeContext.InvokedCount++;
						}
					}
					catch
					{
					}
				}
			}
		}

		private sealed class PartyIdMatcher
		{
			public string PartyStringId;

			internal bool MatchesParty(MobileParty q)
			{
				// Uses string ==, which compares ordinally and case-sensitively. A null party
				// never matches.
				return q != null && ((MBObjectBase)q).StringId == PartyStringId;
			}
		}

		private sealed class HostIndexFilterState
		{
			public ushort ExpectedValue;

			public Func<KeyValuePair<ushort, ushort>, bool> ValueFilter;

			public Func<KeyValuePair<ushort, ushort>, bool> ValueFilterAlt;

			/// <summary>
			/// Both methods apply the same comparison on the pair's value, so either can back
			/// ValueFilter or ValueFilterAlt.
			/// </summary>
			internal bool HasMatchingValue(KeyValuePair<ushort, ushort> q)
			{
				return q.Value == ExpectedValue;
			}

			internal bool HasMatchingValueAlt(KeyValuePair<ushort, ushort> q)
			{
				return q.Value == ExpectedValue;
			}
		}

		private sealed class HeroIdMatcher
		{
			public string HeroStringId;

			internal bool MatchesHeroId(Hero q)
			{
				return q != null && ((MBObjectBase)q).StringId == HeroStringId;
			}
		}

		private sealed class DeadAgentQuarantineState
		{
			public ushort TeamIndexKey;

			public Func<KeyValuePair<ushort, ushort>, bool> IndexFilter;

			public Func<KeyValuePair<ushort, ushort>, bool> IndexFilterAlt;

			public Agent ExpectedAgent;

			public Func<KeyValuePair<Agent, Agent>, bool> AgentPairFilter;

			public Func<KeyValuePair<Agent, MountIntent>, bool> AgentEntryFilter;

			public Func<int, bool> CountFilter;

			internal bool MatchesAgentEntry(KeyValuePair<ushort, ushort> q)
			{
				return q.Value == TeamIndexKey;
			}

			internal bool MatchesIndexValueAlt(KeyValuePair<ushort, ushort> q)
			{
				return q.Value == TeamIndexKey;
			}

			/// <summary>
			/// These overloads compare the pair's value agent by reference. The MountIntent
			/// overload compares that intent's Mount.
			/// </summary>
			internal bool MatchesAgentEntry(KeyValuePair<Agent, Agent> q)
			{
				return q.Value == ExpectedAgent;
			}

			internal bool MatchesAgentEntry(KeyValuePair<Agent, MountIntent> q)
			{
				return q.Value.Mount == ExpectedAgent;
			}

			/// <summary>
			/// Takes the upper 16 bits of the packed int as the key. For example, (3 &lt;&lt; 16) |
			/// 5 = 196613 matches a TeamIndexKey of 3. The lower 16 bits are ignored.
			/// </summary>
			internal bool MatchesPackedIndex(int q)
			{
				return (ushort)(q >> 16) == TeamIndexKey;
			}
		}

		private sealed class TargetHeroMatcher
		{
			public string TargetHeroId;

			internal bool MatchesTargetHero(Hero q)
			{
				return q != null && ((MBObjectBase)q).StringId == TargetHeroId;
			}
		}

		private sealed class SpawnPacketHeroMatcher
		{
			public BattleAgentSpawnPacket SpawnPacket;

			internal bool MatchesSpawnHero(Hero q)
			{
				return q != null && ((MBObjectBase)q).StringId == SpawnPacket.HeroStringId;
			}
		}

		private static class AgentFilters
		{
			/// <summary>
			/// A single static slot shared by every instance of the outer behavior.
			/// </summary>
			public static Func<Agent, bool> AgentPredicate;
		}
	}
}

namespace TestCommands
{
	internal static class TeamRouter
	{
		/// <summary>
		/// Строгий resolver: без implicit reassignment, unknown command side/role → false.
		/// </summary>
		public static bool TryResolveCommandTeam(TaleWorlds.MountAndBlade.Mission d, byte e, byte f, out TaleWorlds.MountAndBlade.Team g, out string routePolicy)
		{
			// Outputs start as null and "none" so every return path leaves both of them assigned.
			g = null;
			routePolicy = "none";
			// A null mission returns "no-mission" without the "-unresolved" suffix added further
			// down.
			if (d == null)
			{
				routePolicy = "no-mission";
				return false;
			}
			// Only a side byte of 1 selects Defender. Any other value, including 0 or 2, selects
			// Attacker.
			TaleWorlds.Core.BattleSideEnum battleSideEnum = ((f != 1) ? TaleWorlds.Core.BattleSideEnum.Attacker : TaleWorlds.Core.BattleSideEnum.Defender);
			// A byte that is not a defined role falls to the default case, leaves g null, and ends
			// as "unknown-role-unresolved".
			switch ((BannerlordTogether.SpNativeBattle.SpNativeCommandTeamRole)e)
			{
			case BannerlordTogether.SpNativeBattle.SpNativeCommandTeamRole.HostPlayerCommand:
				if (BannerlordTogether.CoopSession.IsHost && !BannerlordTogether.CoopSession.IsSpectator)
				{
					g = FilterBySide(d.PlayerTeam, battleSideEnum);
					routePolicy = "host-local-player-team";
				}
				else if (BannerlordTogether.CoopSession.IsClient && !BannerlordTogether.CoopSession.IsSpectator)
				{
					// On the non-host side the host's team is looked for as the ally team first,
					// then as the first non-player team on the requested side.
					g = (FilterBySide(d.PlayerAllyTeam, battleSideEnum) ?? FindOtherTeamOnSide(d, battleSideEnum));
					routePolicy = "client-remote-host-team";
				}
				else
				{
					g = FilterBySide(d.PlayerTeam, battleSideEnum);
					routePolicy = "spectator-host-player-team";
				}
				break;
			case BannerlordTogether.SpNativeBattle.SpNativeCommandTeamRole.GameplayClientCommand:
				if (BannerlordTogether.CoopSession.IsClient && !BannerlordTogether.CoopSession.IsSpectator)
				{
					g = FilterBySide(d.PlayerTeam, battleSideEnum);
					routePolicy = "client-local-player-team";
				}
				else if (BannerlordTogether.CoopSession.IsHost && !BannerlordTogether.CoopSession.IsSpectator)
				{
					g = (FilterBySide(d.PlayerAllyTeam, battleSideEnum) ?? FindOtherTeamOnSide(d, battleSideEnum));
					routePolicy = "host-remote-client-team";
				}
				else
				{
					// Spectators try the first non-player team before PlayerAllyTeam, which is the
					// reverse of the order used by the host branch above.
					g = (FindOtherTeamOnSide(d, battleSideEnum) ?? FilterBySide(d.PlayerAllyTeam, battleSideEnum));
					routePolicy = "spectator-client-command-side";
				}
				break;
			case BannerlordTogether.SpNativeBattle.SpNativeCommandTeamRole.PlayerSideAiAlly:
				g = (FilterBySide(d.PlayerAllyTeam, battleSideEnum) ?? FindOtherTeamOnSide(d, battleSideEnum));
				routePolicy = "player-side-ai-ally";
				break;
			case BannerlordTogether.SpNativeBattle.SpNativeCommandTeamRole.Enemy:
				// The fallback here may return PlayerTeam itself if it is the first team found on
				// that side.
				g = (FilterBySide(d.PlayerEnemyTeam, battleSideEnum) ?? FindAnyTeamOnSide(d, battleSideEnum));
				routePolicy = "enemy-team";
				break;
			default:
				routePolicy = "unknown-role";
				break;
			}
			// Every branch either yields a non-Invalid team or null. On failure the suffix keeps
			// the chosen branch visible, for example "enemy-team-unresolved".
			if (g != null && g != Team.Invalid)
			{
				return true;
			}
			routePolicy = routePolicy + "-unresolved";
			return false;
		}

		/// <summary>
		/// f is the role byte and g is the side byte. The result is true only when e is the exact
		/// team that the strict resolver picks.
		/// </summary>
		public static bool IsTeamOnCommandSide(TaleWorlds.MountAndBlade.Mission d, TaleWorlds.MountAndBlade.Team e, byte f, byte g)
		{
			if (d == null || e == null || e == TaleWorlds.MountAndBlade.Team.Invalid)
			{
				return false;
			}
			if (!TryResolveCommandTeam(d, f, g, out var team))
			{
				return false;
			}
			return e == team;
		}

		/// <summary>
		/// Convenience overload for callers that do not need the route-policy string.
		/// </summary>
		private static bool TryResolveCommandTeam(TaleWorlds.MountAndBlade.Mission d, byte e, byte f, out TaleWorlds.MountAndBlade.Team team)
		{
			string routePolicy;
			return TryResolveCommandTeam(d, e, f, out team, out routePolicy);
		}

		/// <summary>
		/// The checks run in order, so a 0 in either byte wins over a 1: (e=0, f=1) gives 1. Codes
		/// 3 and 4 are reached only when neither byte is 0 or 1, and they compare teamReplica's
		/// side with the player team's side, giving 3 for the same side and 4 for a different one.
		/// </summary>
		public static byte ResolveRelation(TaleWorlds.MountAndBlade.Mission d, TaleWorlds.MountAndBlade.Team teamReplica, byte e, byte f)
		{
			if (e == 0 || f == 0)
			{
				return 1;
			}
			if (e == 1 || f == 1)
			{
				return 2;
			}
			if (d == null || teamReplica == null)
			{
				return 0;
			}
			if (d.PlayerTeam == null)
			{
				return 0;
			}
			if (teamReplica.Side != d.PlayerTeam.Side)
			{
				return 4;
			}
			return 3;
		}

		/// <summary>
		/// Maps to the same codes as the first two checks in ResolveRelation: 0 gives 1, 1 gives 2,
		/// and anything else gives 0.
		/// </summary>
		public static byte ToSideRelationCode(byte commandSide)
		{
			if (commandSide == 0)
			{
				return 1;
			}
			if (commandSide == 1)
			{
				return 2;
			}
			return 0;
		}

		public static string DescribeTeamRouting(TaleWorlds.MountAndBlade.Mission d, TaleWorlds.MountAndBlade.Team e)
		{
			if (e == null)
			{
				return "null";
			}
			if (e == TaleWorlds.MountAndBlade.Team.Invalid)
			{
				return "invalid";
			}
			// Each read is wrapped so that an exception becomes "error:TypeName" instead of
			// aborting the description. A null mission makes these flags "0". TeamIndex and Side
			// are read directly below.
			string isPlayerTeam = SafeFlag(() => e == d?.PlayerTeam);
			string isPlayerAllyTeam = SafeFlag(() => e == d?.PlayerAllyTeam);
			string isPlayerEnemyTeam = SafeFlag(() => e == d?.PlayerEnemyTeam);
			string teamSide = SafeText(() => e.TeamSide.ToString());
			string isPlayerAlly = SafeText(() => e.IsPlayerAlly ? "1" : "0");
			return string.Format("idx={0} side={1} teamSide={2} playerTeam={3} playerAllyTeam={4} playerEnemyTeam={5} isPlayerAlly={6}", e.TeamIndex, e.Side, teamSide, isPlayerTeam, isPlayerAllyTeam, isPlayerEnemyTeam, isPlayerAlly);
		}

		/// <summary>
		/// Returns the team only when it is non-null, not Invalid and on the requested side.
		/// Otherwise it returns null so that callers can chain with ??.
		/// </summary>
		private static TaleWorlds.MountAndBlade.Team FilterBySide(TaleWorlds.MountAndBlade.Team d, TaleWorlds.Core.BattleSideEnum e)
		{
			if (d == null || d == TaleWorlds.MountAndBlade.Team.Invalid)
			{
				return null;
			}
			if (d.Side != e)
			{
				return null;
			}
			return d;
		}

		/// <summary>
		/// Returns the first match in d.Teams order, excluding PlayerTeam. d is not null-checked
		/// here. Its only callers run after TryResolveCommandTeam has rejected a null mission.
		/// </summary>
		private static TaleWorlds.MountAndBlade.Team FindOtherTeamOnSide(TaleWorlds.MountAndBlade.Mission d, TaleWorlds.Core.BattleSideEnum e)
		{
			foreach (TaleWorlds.MountAndBlade.Team item in d.Teams)
			{
				if (item != null && item != TaleWorlds.MountAndBlade.Team.Invalid && item.Side == e && item != d.PlayerTeam)
				{
					return item;
				}
			}
			return null;
		}

		private static TaleWorlds.MountAndBlade.Team FindAnyTeamOnSide(TaleWorlds.MountAndBlade.Mission d, TaleWorlds.Core.BattleSideEnum e)
		{
			foreach (TaleWorlds.MountAndBlade.Team item in d.Teams)
			{
				if (item != null && item != TaleWorlds.MountAndBlade.Team.Invalid && item.Side == e)
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Never throws an exception from the delegate. It returns "1", "0" or "error:" followed by
		/// the exception type name.
		/// </summary>
		private static string SafeFlag(System.Func<bool> d)
		{
			try
			{
				return d() ? "1" : "0";
			}
			catch (System.Exception e)
			{
				return "error:" + e.GetType().Name;
			}
		}

		private static string SafeText(System.Func<string> d)
		{
			try
			{
				return d();
			}
			catch (System.Exception ex)
			{
				return "error:" + ex.GetType().Name;
			}
		}
	}
	internal sealed class SideScoreboard
	{
		public int LeftTotal;

		public int RightTotal;

		public int LeftWins;

		public int RightWins;

		public int LeftCount;

		public int RightCount;

		public int LeftKills;

		public int RightKills;

		public int LeftLosses;

		public int RightLosses;

		public int LeftScore;

		public int RightScore;

		/// <summary>
		/// Defender reads LeftWins, and every other side, including None, reads RightTotal.
		/// GetOpposingTotal returns the other field, so with LeftWins=4 and RightTotal=7, Defender
		/// gets 4 and its opponent gets 7.
		/// </summary>
		public int GetTotalForSide(TaleWorlds.Core.BattleSideEnum d)
		{
			if (d != TaleWorlds.Core.BattleSideEnum.Defender)
			{
				return RightTotal;
			}
			return LeftWins;
		}

		public int GetOpposingTotal(TaleWorlds.Core.BattleSideEnum d)
		{
			if (d != TaleWorlds.Core.BattleSideEnum.Defender)
			{
				return LeftWins;
			}
			return RightTotal;
		}

		public string LeftLabel = "";

		public string RightLabel = "";

		/// <summary>
		/// Keys are kept in ordinal order, so enumeration is stable and independent of culture.
		/// </summary>
		public readonly SortedDictionary<string, int> Entries = new SortedDictionary<string, int>(StringComparer.Ordinal);

		/// <summary>
		/// True only when both RightWins and LeftCount are positive. Zero or negative values on
		/// either side give false.
		/// </summary>
		public bool HasActiveBothSides()
		{
			if (RightWins > 0)
			{
				return LeftCount > 0;
			}
			return false;
		}
	}

	internal sealed class BattleSideState
	{
		public string SideName = "";

		public string SideLabel = "";

		public TaleWorlds.Core.BattleSideEnum Side = TaleWorlds.Core.BattleSideEnum.None;

		public int Casualties;

		public int Wounded;

		public int Deserters;

		public int Prisoners;

		public int Routed;

		public int ReserveCount;

		public int Rallied;

		public int ReinforcementsArrived;

		public int Reinforcements;

		public int KillCount;

		public int Retreats;

		public int DeathCount;

		public int ReinforcementWaves;

		public int DeployedCount;

		public string LeaderName = "";

		public string FlagName = "";

		public string BannerName = "";

		public string Motto = "";

		public string Title = "";

		public string Notes = "";

		public bool IsCommitted;

		public bool IsLocked;

		public bool HasReinforcementWaves()
		{
			return ReinforcementWaves > 0;
		}

		/// <summary>
		/// Only an Attacker with no deployed troops reports ReserveCount. For example, an Attacker
		/// with DeployedCount 0 and ReserveCount 12 gives 12. Once DeployedCount is above 0, or for
		/// any other side, DeployedCount is returned.
		/// </summary>
		public int EffectiveReserveCount()
		{
			if (Side != TaleWorlds.Core.BattleSideEnum.Attacker || DeployedCount > 0)
			{
				return DeployedCount;
			}
			return ReserveCount;
		}

		public bool HasDeployed()
		{
			return DeployedCount > 0;
		}

		/// <summary>
		/// All three conditions are required: at least one reinforcement wave, at least one
		/// deployed troop, and the IsCommitted flag.
		/// </summary>
		public bool IsFullyCommitted()
		{
			if (HasReinforcementWaves() && HasDeployed())
			{
				return IsCommitted;
			}
			return false;
		}
	}
}
