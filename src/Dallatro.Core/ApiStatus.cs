namespace Dallatro.Core
{
    /// <summary>How a call to the licensing server ended.</summary>
    public enum ApiStatus
    {
        Ok,
        /// <summary>
        /// ApplyKeyAsync treats this reply as an unrecognised key and restores the previously
        /// stored key.
        /// </summary>
        Unauthorized,
        PaymentRequired,
        SeatLimit,
        RateLimited,
        ServerError,
        Unreachable,
        BadResponse,
    }
}
