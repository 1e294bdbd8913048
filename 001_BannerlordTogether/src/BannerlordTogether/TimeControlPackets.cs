/*
 * PauseStatePacket states pause and fast-forward as values. TimeControlCommandPacket instead
 * carries toggle flags, a selected speed as an int, and the sender's active state and context.
 */
namespace BannerlordTogether;

public struct PauseStatePacket
{
    public bool IsPaused;
    public bool IsFastForward;
    public bool AllowClientTimeControl;
    public string Initiator;
}

public struct TimeControlCommandPacket
{
    public int SelectedTimeSpeed;
    public bool TogglePause;
    public bool ToggleFastForward;
    public string Initiator;
    public string ClientActiveState;
    public bool ClientMissionActive;
    public string ClientContext;
}
