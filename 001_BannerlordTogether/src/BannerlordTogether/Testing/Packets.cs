/*
 * Value types for a test command and its report. The command names a mode, a target kind and id, a
 * key, an extra value, expected int, float or string values, a tolerance and a timeout. The report
 * gives pass state, phase, expected and observed text, and a failure reason.
 */
using BattleLinkCommonSvMp;

namespace BannerlordTogether.Testing
{
    /// <summary>
    /// Members start at 1, so default(TestTargetKind) is 0 and matches no named member.
    /// </summary>
    public enum TestTargetKind : byte
    {
        Settlement = 1,
        Campaign = 2,
        GhostParty = 3,
        AiParty = 4,
        Kingdom = 5,
        Clan = 6
    }

    /// <summary>
    /// Also starts at 1, so an unset mode of 0 is neither Observe nor MutateAndPush.
    /// </summary>
    public enum TestCommandMode : byte
    {
        Observe = 1,
        MutateAndPush = 2
    }

    public struct TestCommandPacket
    {
        public string TestId;
        public TestCommandMode Mode;
        public TestTargetKind TargetKind;
        public string TargetId;
        public string Key;
        public string AuxValue;
        public int ExpectedInt;
        public float ExpectedFloat;
        public string ExpectedString;
        public float Tolerance;
        public float TimeoutSeconds;
    }

    public struct TestReportPacket
    {
        public string TestId;
        public bool Passed;
        public string Phase;
        public string ExpectedValue;
        public string ObservedValue;
        public string FailReason;
    }
}
