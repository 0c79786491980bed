using BepInEx.Configuration;

namespace GK2MoveBuilding
{
    // Makes a Configuration Manager entry well behaved.
    //
    // ConfigurationManagerAttributes.Order governs the order of the list.
    // Higher sorts first, so a lower order number here puts the entry higher
    // up in the menu.
    internal static class Cm
    {
        public static ConfigDescription D(
            string description,
            string name,
            int order,
            bool advanced = false,
            AcceptableValueBase range = null,
            bool browsable = true)
        {
            // Order is flipped against 1000 so callers can number entries top-down; order 1
            // becomes 999 and sorts above order 2 at 998.
            var tags = new ConfigurationManagerAttributes
            {
                DispName = name,
                Order = 1000 - order,
            };
            // Flags are set only when they differ from the default, so entries keep Configuration
            // Manager's own behaviour otherwise.
            if (advanced)
            {
                tags.IsAdvanced = true;
            }
            if (!browsable)
            {
                tags.Browsable = false;
            }
            return new ConfigDescription(description, range, tags);
        }
    }
}
