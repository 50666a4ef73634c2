namespace Dallatro.Core
{
    /// <summary>
    /// What the stored licence says about this PC.
    /// </summary>
    public enum LicenceState
    {
        /// <summary>No record has ever been saved on this PC.</summary>
        NotActivated,

        /// <summary>A record is present but its signature or structure does not verify.</summary>
        Invalid,

        /// <summary>Signed and written for this PC but the entitlement date has passed. Renew to fix.</summary>
        Expired,

        /// <summary>Signed and in date, but issued for a different machine. Recoverable.</summary>
        WrongMachine,

        /// <summary>A good record, but no supported terminal was found, so there is nothing to do with it.</summary>
        NoTerminals,

        /// <summary>Entitled and written for this PC. The indicators are on.</summary>
        Licensed,
    }

    /// <summary>Text, icon and colour for each licence state.</summary>
    public static class LicenceStateInfo
    {
        /// <summary>
        /// A short label for each state. A value outside the enum gets "Unknown".
        /// </summary>
        public static string Headline(LicenceState state)
        {
            switch (state)
            {
                case LicenceState.NotActivated:  return "Not activated";
                case LicenceState.Invalid:       return "Licence not valid";
                case LicenceState.Expired:       return "Licence expired";
                case LicenceState.WrongMachine:  return "Licence is for another PC";
                case LicenceState.NoTerminals:   return "No MetaTrader found";
                case LicenceState.Licensed:      return "Licensed";
                default:                         return "Unknown";
            }
        }

        /// <summary>
        /// One sentence of user guidance for each state. A value outside the enum gets an empty
        /// string, not null.
        /// </summary>
        public static string Advice(LicenceState state)
        {
            switch (state)
            {
                case LicenceState.NotActivated:
                    return "Enter your Dallatro licence to activate the indicators.";
                case LicenceState.Invalid:
                    return "The stored licence could not be verified. Enter it again.";
                case LicenceState.Expired:
                    return "Renew your subscription, then enter the new licence.";
                case LicenceState.WrongMachine:
                    return "This licence was issued to a different PC. Send us the machine ID below and we will move it.";
                case LicenceState.NoTerminals:
                    return "Your licence is fine, but no MetaTrader installation was found under your user profile.";
                case LicenceState.Licensed:
                    return "Your indicators are active.";
                default:
                    return string.Empty;
            }
        }

        /// <summary>Embedded resource name for the tray icon of this state.</summary>
        public static string IconResource(LicenceState state)
        {
            // Only NotActivated and Licensed have their own icons. Every other state, including
            // undefined values, shares the warning icon.
            switch (state)
            {
                case LicenceState.NotActivated:  return "Dallatro.Resources.dallatro-grey.ico";
                case LicenceState.Licensed:      return "Dallatro.Resources.dallatro-green.ico";
                default:                         return "Dallatro.Resources.dallatro-warn.ico";
            }
        }

        /// <summary>
        /// Uses the same three-way split as IconResource, so a state's colour always goes with its
        /// icon.
        /// </summary>
        public static System.Drawing.Color Colour(LicenceState state)
        {
            switch (state)
            {
                case LicenceState.NotActivated: return System.Drawing.Color.FromArgb(0x98, 0x9D, 0xA6);
                case LicenceState.Licensed:     return System.Drawing.Color.FromArgb(0x2E, 0xA0, 0x43);
                default:                        return System.Drawing.Color.FromArgb(0xE2, 0x58, 0x2C);
            }
        }
    }
}
