using System.Globalization;

namespace TestCommands
{
    /// <summary>
    /// The probes' result builders. A found result carries its value in the int, float and string
    /// forms a check may compare; ObservedValue is the probe's detail when it gives one, else the
    /// value. An unavailable result carries only the reason.
    /// </summary>
    internal static partial class BattleJoinStateFixture
    {
        internal static OperationStatus BuildIntResult(int value, string detail = null)
        {
            return Found(value, value, value.ToString(CultureInfo.InvariantCulture), detail);
        }

        internal static OperationStatus BuildFloatResult(float value, string detail = null)
        {
            return Found((int)value, value, value.ToString("0.###", CultureInfo.InvariantCulture), detail);
        }

        internal static OperationStatus BuildStringResult(string value, string detail = null)
        {
            value = value ?? "";
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer);
            float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number);
            return Found(integer, number, value, detail);
        }

        internal static OperationStatus BuildUnavailableResult(string reason)
        {
            return new OperationStatus
            {
                Success = false,
                RawValue = "",
                ObservedValue = "",
                ObservedState = "unavailable",
                FailureReason = reason ?? ""
            };
        }

        private static OperationStatus Found(int integer, float number, string text, string detail)
        {
            return new OperationStatus
            {
                Success = true,
                IntValue = integer,
                NumericValue = number,
                RawValue = text,
                ObservedValue = string.IsNullOrEmpty(detail) ? text : detail,
                ObservedState = text,
                FailureReason = ""
            };
        }

        private static OperationStatus Ok(int value, string detail = null) => BuildIntResult(value, detail);
        private static OperationStatus Ok(float value, string detail = null) => BuildFloatResult(value, detail);
        private static OperationStatus Ok(string value) => BuildStringResult(value);
        private static OperationStatus A(int value, string detail) => BuildIntResult(value, detail);
        internal static OperationStatus ValueResult(int value, string detail) => BuildIntResult(value, detail);
        private static OperationStatus TestResult(int value, string detail) => BuildIntResult(value, detail);
        private static OperationStatus WithBaseline(int value, string detail) => BuildIntResult(value, detail);
        private static OperationStatus MakeFlagStatus(int value, string detail) => BuildIntResult(value, detail);
        private static OperationStatus FromValue(int value, string detail) => BuildIntResult(value, detail);
        private static OperationStatus ResultFloat(float value, string detail) => BuildFloatResult(value, detail);
        private static OperationStatus Text(string value) => BuildStringResult(value);
        private static OperationStatus k(string value) => BuildStringResult(value);
        private static OperationStatus StateResult(string value) => BuildStringResult(value);
        private static OperationStatus MakeStatus(string value) => BuildStringResult(value);
        private static OperationStatus Status(string value) => BuildStringResult(value);
        private static OperationStatus Pass(string value) => BuildStringResult(value);
        private static OperationStatus PassWithDetail(string value, string detail) => BuildStringResult(value, detail);
        private static OperationStatus ResultString(string value) => BuildStringResult(value);
        internal static OperationStatus TextResult(string value) => BuildStringResult(value);
        private static OperationStatus BuildDiagnosticResult(string value, string detail) => BuildStringResult(value, detail);
        private static OperationStatus FromOutcome(string value, string detail) => BuildStringResult(value, detail);
        private static OperationStatus Missing(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus Fail(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus L(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus TestResult(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus MakeError(string reason) => BuildUnavailableResult(reason);
        private static OperationStatus ResultInvalid(string reason) => BuildUnavailableResult(reason);
    }
}
