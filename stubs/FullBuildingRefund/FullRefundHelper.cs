// Stand-in for the Full Building Refund mod: a removed building gives back its full build cost
// instead of the game's partial refund.
using System.Collections.Generic;
using System.Linq;

namespace FullBuildingRefund
{
    public static class FullRefundHelper
    {
        public static List<ItemCount> ReplaceWithFullItems(List<ItemCount> items, Wgo wgo, BuildingDef def, BuildingDef removeDef)
        {
            if (def == null || def.needs == null || def.needs.Count == 0) return items;
            return def.needs.Select(n => new ItemCount(n.id, n.count)).ToList();
        }
    }
}
