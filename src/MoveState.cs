/*
 * Declares the state enums for moving and pasting and a static class holding the menu section
 * names as string constants. Each enum lists Idle first, so Idle is its default value.
 */
namespace GK2MoveBuilding
{
    enum MoveState { Idle, Pending, Placing }

    enum PasteState { Idle, Pending, Choosing, Measuring, Aiming, Checking, Asking, Placing }

    // The menu sections, one constant per header.
    static class Sec
    {
        public const string Moving = "1 Moving";
        public const string Upgrades = "2 Upgrades";
        public const string Blueprints = "3 Blueprints";
        public const string Extras = "4 Extras";
        public const string Gamepad = "Gamepad";
        public const string Language = "Language";
        public const string General = "General";
    }
}
