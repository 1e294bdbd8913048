namespace TestCommands
{
    /// <summary>
    /// One probe's observation: the value a check compares, in int, float and string form, the
    /// text shown in reports, and why the probe could not observe when it could not.
    /// </summary>
    internal struct OperationStatus
    {
        public bool Success;
        public int IntValue;
        public float NumericValue;
        public string RawValue;
        public string ObservedValue;
        public string ObservedState;
        public string FailureReason;
    }
}
