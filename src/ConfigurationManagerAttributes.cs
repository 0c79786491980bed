namespace GK2MoveBuilding
{
    // The tag a configuration manager reads off a setting's description: its shown name, its
    // place in the list, and whether it is advanced or hidden. A field left null keeps the
    // manager's own default.
    internal sealed class ConfigurationManagerAttributes
    {
        public string DispName;
        public int? Order;
        public bool? IsAdvanced;
        public bool? Browsable;
    }
}
