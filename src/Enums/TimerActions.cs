namespace ZWave.Enums
{
    /// <summary>
    /// Enums representing timer manipulating actions.
    /// </summary>
    public enum TimerActions
    {
        /// <summary>
        /// No change is required.
        /// </summary>
        None,

        /// <summary>
        /// To set up timer.
        /// </summary>
        SetUp,

        /// <summary>
        /// To tear down timer.
        /// </summary>
        TearDown,

        /// <summary>
        /// To extend timer period.
        /// </summary>
        Extend,
    }
}
