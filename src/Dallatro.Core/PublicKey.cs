namespace Dallatro.Core
{
    /// <summary>
    /// RSA public key that verifies a licence record.
    ///
    /// Only the public half ships here, so the app can check that a record was issued by the
    /// server and has not been altered, without carrying anything that could forge one.
    ///
    /// Kept in the big-endian form RSAParameters.Modulus and .Exponent use.
    /// </summary>
    internal static class PublicKey
    {
        /// <summary>
        /// Must be 256 bytes long to match the 512-hex-character signature length that
        /// LicenceRecord requires.
        /// </summary>
        internal static readonly byte[] Modulus = new byte[256]; // PLACEHOLDER: 2048-bit modulus, big-endian

        /// <summary>
        /// Big-endian, as RSAParameters.Exponent expects.
        /// </summary>
        internal static readonly byte[] Exponent = new byte[] { 0x01, 0x00, 0x01 };
    }
}
