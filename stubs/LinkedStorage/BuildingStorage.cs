// Stand-in for the Linked Storage mod: it keeps every build pointer in its table and, at a
// placing click, checks that the bag and the linked chests of the zone can pay the building's
// full cost; a pointer held in the table that can't be paid is refused.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace LinkedStorage
{
    public static class BuildingStorage
    {
        public static readonly HashSet<WgoBuildPointer> Pointers = new HashSet<WgoBuildPointer>();
    }

    [BepInPlugin("gk2.linkedstorage", "Linked Storage", "1.0.0")]
    public class LinkedStoragePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var h = new Harmony("gk2.linkedstorage");
            h.Patch(AccessTools.Method(typeof(WgoBuildPointer), "SetTarget"), postfix: new HarmonyMethod(typeof(LinkedStoragePlugin), nameof(Held)));
            h.Patch(AccessTools.Method(typeof(WgoBuildPointer), "TryDoBuildAction"), prefix: new HarmonyMethod(typeof(LinkedStoragePlugin), nameof(Check)));
        }

        private static void Held(WgoBuildPointer __instance) { BuildingStorage.Pointers.Add(__instance); }

        private static bool Check(WgoBuildPointer __instance, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal || !BuildingStorage.Pointers.Contains(__instance)) return __runOriginal;
            var def = Traverse.Create(__instance).Field("buildingDef").GetValue<BuildingDef>();
            var stocks = new MultiInventory(MainGame.PlayerData, true);
            var zone = BuildManager.Instance != null && BuildManager.Instance.WorldZone != null ? BuildManager.Instance.WorldZone.Data : null;
            if (zone != null)
                foreach (var d in zone.GetWgoDataByRect(zone.Definition.area).Where(d => d.id.StartsWith("chest_") && d.Inventory != null)) stocks.Add(d.Inventory);
            if (def == null || stocks.HasItemsById(def.needs, 1, null)) return true;
            BepInEx.Logging.Logger.CreateLogSource("Linked Storage").LogInfo("not enough in the linked storages for " + def.wgoId);
            __result = false;
            return false;
        }
    }
}
