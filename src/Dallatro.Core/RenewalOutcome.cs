namespace Dallatro.Core
{
    /// <summary>The result of one renewal or claim attempt.</summary>
    public sealed class RenewalOutcome
    {
        public ApiStatus Status { get; internal set; }
        public string Message { get; internal set; }
        /// <summary>
        /// Holds the count from AppState.Distribute. It stays zero on every failure path.
        /// </summary>
        public int Written { get; internal set; }
        public bool Succeeded { get; internal set; }
        public SeatState State { get; internal set; }
    }
}
