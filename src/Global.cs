using System;

namespace JaldeMex.SoftwareUpdate
{
    /// <summary>
    /// Machine-wide switches of SWU.
    /// </summary>
    internal static class Global
    {
        private const string SPEEDUP_MODE_REG_ENTRY = "SpeedupMode";

        /// <summary>
        /// True when the speed-up flag is set in the registry (any value other than 0); false when it is missing.
        /// </summary>
        public static bool AreSesuCyclesInSpeedupMode()
        {
            object flag = RegistryUtilities.ReadSettingFromRegistry(SPEEDUP_MODE_REG_ENTRY);
            return flag != null && !"0".Equals(flag.ToString(), StringComparison.Ordinal);
        }
    }
}
