/*
 * Opens an observer mission for a scene identity packet, with the packet's mission kind choosing
 * the path. The public try method wraps the core logic and turns any exception into a cause string
 * with retryable set to false; the throwing variant raises that cause as an
 * InvalidOperationException. Kinds 1 and 3 need a siege MapEvent prepared first and report why it
 * failed, kind 2 is rejected, and every other kind needs a shadow MapEvent before its mission
 * opens.
 */
using System;
using BannerlordTogether.SpNativeBattle;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace Spectating;

/// <summary>
/// Entry point for spectator missions. Routes the scene identity payload to the
/// matching siege or shadow MapEvent and opens an observer mission.
/// </summary>
internal static class SpectatorMissionOpener
{
    /// <summary>
    /// Opens the spectator mission, turning any exception into a failure reason.
    /// </summary>
    public static bool TryOpenSpectatorMission(
        SceneIdentityPacket packet,
        out string causeCode,
        out bool retryable)
    {
        causeCode = "";
        retryable = false;
        try
        {
            return TryOpenSpectatorMissionCore(packet, out causeCode, out retryable);
        }
        catch (Exception ex)
        {
            // GetBaseException reaches the innermost exception, so a wrapped failure reads as the
            // outer type name followed by the inner message.
            causeCode = ex.GetType().Name + ": " + ex.GetBaseException().Message;
            retryable = false;
            return false;
        }
    }

    public static void OpenSpectatorMission(SceneIdentityPacket packet)
    {
        string causeCode;
        bool retryable;
        if (TryOpenSpectatorMission(packet, out causeCode, out retryable))
            return;
        // The cause text becomes the exception message, and the retryable flag is dropped.
        throw new InvalidOperationException(causeCode);
    }

    private static bool TryOpenSpectatorMissionCore(
        SceneIdentityPacket packet,
        out string causeCode,
        out bool retryable)
    {
        causeCode = "";
        retryable = false;
        // Kind 2 throws rather than returning false, so through TryOpenSpectatorMission it ends up
        // as "NotSupportedException: ..." with retryable false.
        if (packet.MissionKind == 2)
        {
            Diagnostics.DiagnosticLog2.Error(
                "[BT SPECTATOR] Hideout spectator mission rejected battleId=" +
                packet.BattleId + " scene=" + packet.SceneName + ": unsupported mission kind");
            throw new NotSupportedException("Hideout spectator missions are not supported yet.");
        }
        if (packet.MissionKind == 1)
        {
            // Preparation fills in causeCode and retryable itself, so a null MapEvent returns
            // false with those values passed on to the caller unchanged.
            MapEvent me = SpectatorBattleController.PrepareSiegeMapEventWithReason(packet, out causeCode, out retryable);
            if (me == null)
            {
                Diagnostics.DiagnosticLog2.Error(
                    "[BT SPECTATOR SIEGE] Siege MapEvent not prepared - cannot open observer siege mission " +
                    string.Format(
                        "reason={0} retryable={1}",
                        causeCode ?? "",
                        retryable ? 1 : 0));
                return false;
            }

            SceneIdentityBuilder.OpenSiegeMission(packet, "spectator");
            return true;
        }
        if (packet.MissionKind == 3)
        {
            // Kind 3 uses the same siege preparation as kind 1 but opens the lord's hall scene.
            MapEvent me = SpectatorBattleController.PrepareSiegeMapEventWithReason(packet, out causeCode, out retryable);
            if (me == null)
            {
                Diagnostics.DiagnosticLog2.Error(
                    "[BT SPECTATOR KEEP] Siege MapEvent not prepared - cannot open observer keep mission " +
                    string.Format(
                        "reason={0} retryable={1}",
                        causeCode ?? "",
                        retryable ? 1 : 0));
                return false;
            }

            SceneIdentityBuilder.OpenLordsHallMission(packet, "spectator");
            return true;
        }

        // Kinds 4 and 0, and any unlisted value, reach this point. A missing shadow MapEvent
        // throws instead of returning a reason, so the caller always sees retryable false here.
        MapEvent se = SpectatorBattleController.PrepareShadowMapEvent(packet);
        if (se == null)
        {
            Diagnostics.DiagnosticLog2.Error("[BT SPECTATOR] Shadow MapEvent not built - cannot open observer mission");
            throw new InvalidOperationException("Spectator shadow MapEvent was not built.");
        }

        if (packet.MissionKind == 4)
        {
            SceneIdentityBuilder.OpenVillageMission(packet, "spectator");
            return true;
        }

        var mission = CampaignMission.OpenBattleMission(AtmosphereSync.CreateInitializerRecord(packet)) as Mission;
        // Weather is applied only after the field mission is open, to the mission object the open
        // call returned.
        AtmosphereSync.ApplySceneWeather(packet, "spectator-field", mission);
        return true;
    }
}
