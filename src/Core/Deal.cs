namespace TameLab.Core {
    /// <summary>How a purchase was decided.</summary>
    public enum Deal {
        /// <summary>
        /// Decide returns NeedCoins, LimitReached or TooFar for a refusal and Buy otherwise.
        /// </summary>
        NeedCoins,
        LimitReached,
        TooFar,
        Buy,
    }
}
