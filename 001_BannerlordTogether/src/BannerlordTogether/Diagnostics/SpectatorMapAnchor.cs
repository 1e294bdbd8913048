/*
 * On a spectator client, moves the local main party (the shell) onto the host's projected map
 * position carried in a movement packet. AnchorToHostProjection drops the packet unless all of
 * these hold: the client is a spectator on the campaign map with no mission or native battle, the
 * packet comes from the host source, and neither the host nor the shell is in a battle, encounter,
 * map event or mission. AnchorShell then places the shell on the navigation mesh and keeps it
 * hidden with its AI frozen. Every outcome is logged through a keyed throttle.
 */
using System;
using BannerlordTogether;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
namespace BannerlordTogether.Diagnostics;

internal static class SpectatorMapAnchor
{
	/// <summary>
	/// One throttle serves every log key; each TryAcquire call passes the key, the current UTC time
	/// and ThrottleInterval.
	/// </summary>
	private static readonly LogThrottle Throttle = new LogThrottle();

	private static readonly TimeSpan ThrottleInterval = TimeSpan.FromSeconds(5.0);

	internal static void AnchorToHostProjection(SpectatorPlayerProjectionMovementPacket packet)
	{
		if (!CoopSession.IsSpectator || CoopSession.InSpNativeBattle || Mission.Current != null || Campaign.Current?.MapSceneWrapper == null)
		{
			return;
		}
		// Only packets whose SourceKind is zero and whose SourceKey is exactly host are followed.
		if ((byte)packet.SourceKind != 0 || !string.Equals(packet.SourceKey, "host", StringComparison.Ordinal))
		{
			return;
		}
		if (packet.IsInBattle || packet.ActiveEncounter || packet.ActiveMapEvent || packet.ActiveMission)
		{
			LogThrottled("blocked-source-active-state", "[BT SPECTATOR MAP ANCHOR] blocked source-active-state " + $"battle={(packet.IsInBattle ? 1 : 0)} encounter={(packet.ActiveEncounter ? 1 : 0)} " + $"mapEvent={(packet.ActiveMapEvent ? 1 : 0)} mission={(packet.ActiveMission ? 1 : 0)} " + $"hostProjection=({packet.X:F1},{packet.Y:F1})");
			return;
		}
		MobileParty mainParty = MobileParty.MainParty;
		if (mainParty != null)
		{
			// While the player has an encounter or map event, the shell is not moved; the block is
			// logged instead.
			if (PlayerEncounter.Current != null || mainParty.MapEvent != null)
			{
				LogThrottled("blocked-active-encounter", "[BT SPECTATOR MAP ANCHOR] blocked active-state shell=" + (mainParty.StringId ?? "none") + " " + $"encounter={((PlayerEncounter.Current != null) ? 1 : 0)} mapEvent={((mainParty.MapEvent != null) ? 1 : 0)}");
			}
			else
			{
				AnchorShell(mainParty, packet);
			}
		}
	}

	private static void AnchorShell(MobileParty shell, SpectatorPlayerProjectionMovementPacket packet)
	{
		try
		{
			CampaignVec2 campaignVec = new CampaignVec2(new Vec2(packet.X, packet.Y), true);
			// A negative face index means the point is off the navigation mesh, so the shell stays
			// where it is.
			if (Campaign.Current.MapSceneWrapper.GetFaceIndex(ref campaignVec).FaceIndex < 0)
			{
				LogThrottled("off-navmesh", $"[BT SPECTATOR MAP ANCHOR] skipped off-navmesh hostProjection=({packet.X:F2},{packet.Y:F2}) shell={shell.StringId ?? "none"}");
				return;
			}
			// The old position is kept only to log how far the shell jumped.
			CampaignVec2 position = shell.Position;
			shell.Position = campaignVec;
			// The move target falls back to the anchored position when the packet's target is off
			// the mesh or resolving it throws.
			shell.MoveTargetPoint = ResolveMoveTarget(packet, campaignVec);
			shell.SetMoveModeHold();
			shell.Ai?.SetDoNotMakeNewDecisions(doNotMakeNewDecisions: true);
			shell.Ai?.SetDoNotAttackMainParty(99999);
			shell.IgnoreByOtherPartiesTill(CampaignTime.HoursFromNow(99999f));
			// The shell stays hidden but is marked inspected, whereas PrepareDestroyParty clears
			// both flags.
			shell.IsVisible = false;
			shell.IsInspected = true;
			shell.Party?.SetVisualAsDirty();
			float distance = position.Distance(campaignVec);
			LogThrottled("anchored", "[BT SPECTATOR MAP ANCHOR] anchored shell=" + (shell.StringId ?? "none") + " " + $"hostProjection=({packet.X:F1},{packet.Y:F1}) shellBefore=({position.X:F1},{position.Y:F1}) " + $"deltaBefore={distance:F1} visible={(shell.IsVisible ? 1 : 0)}");
		}
		catch (Exception ex)
		{
			LogThrottled("failed", "[BT SPECTATOR MAP ANCHOR] failed shell=" + (shell.StringId ?? "none") + " " + $"hostProjection=({packet.X:F2},{packet.Y:F2}) error={ex.GetType().Name}: {ex.Message}");
		}
	}

	private static CampaignVec2 ResolveMoveTarget(SpectatorPlayerProjectionMovementPacket packet, CampaignVec2 fallback)
	{
		try
		{
			CampaignVec2 campaignVec = new CampaignVec2(new Vec2(packet.MoveTargetX, packet.MoveTargetY), true);
			// Uses the same face-index check as the anchor position; a negative index returns the
			// fallback.
			return (Campaign.Current.MapSceneWrapper.GetFaceIndex(ref campaignVec).FaceIndex >= 0) ? campaignVec : fallback;
		}
		catch
		{
			return fallback;
		}
	}

	private static void LogThrottled(string key, string message)
	{
		// The message is written only when TryAcquire grants this key at the current time.
		if (Throttle.TryAcquire(key, DateTime.UtcNow, ThrottleInterval))
		{
			global::Diagnostics.DiagnosticLog2.WriteLine(message);
		}
	}
}
