// Stand-in for the Build Tools mod, found by the plug-in through its BepInEx entry: its switches
// (an edit mode, a move session and its switching, a planner's plan mode) are plain static
// properties the host program sets.
using BepInEx;

namespace BuildTools
{
    [BepInPlugin("gk2.BuildTools", "Build Tools", "1.0.0")]
    public class BuildToolsPlugin : BaseUnityPlugin { }

    public static class EditMode
    {
        public static bool Active { get; set; }
    }

    public static class MoveSession
    {
        public static bool Active { get; set; }
        public static bool Switching { get; set; }
    }
}

namespace BuildTools.Planner
{
    public static class PlanMode
    {
        public static bool On { get; set; }
    }
}
