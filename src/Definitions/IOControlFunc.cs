namespace HwMgr.Definitions
{
    /// <summary>
    /// Control functions of the interrupt (SRQ) queue addresses. The real address passes them to
    /// the serial bus driver as they are.
    /// </summary>
    public enum IOControlFunc
    {
        /// <summary>
        /// Waits until the interrupt arrives or the wait is released or aborted.
        /// </summary>
        WaitOnIntplus = 0,
        /// <summary>
        /// Releases a pending wait as if the interrupt had arrived.
        /// </summary>
        ReleaseOnIntPluts = 1,
        /// <summary>
        /// Enables (non-zero data) or disables (zero or null data) the interrupt.
        /// </summary>
        SetOnInt = 2,
        /// <summary>
        /// Ends a pending wait with the abort result.
        /// </summary>
        AbortOnIntPluts = 3
    }
}
