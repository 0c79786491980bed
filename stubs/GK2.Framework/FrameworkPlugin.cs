// Stands in for the GK2 Mod Framework's own BepInEx plug-in. Here it does nothing but exist, so
// the host program can load the framework first, the way BepInEx would.
using BepInEx;

namespace GK2.Framework
{
    [BepInPlugin("ru.superman4eg.gk2.framework", "GK2 Mod Framework", "0.1.0")]
    public class FrameworkPlugin : BaseUnityPlugin
    {
    }
}
