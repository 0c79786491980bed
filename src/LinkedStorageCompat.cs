using System;
using System.Reflection;

namespace GK2MoveBuilding;

// Soft compatibility with Linked Storage: it keeps build pointers in its static
// LinkedStorage.BuildingStorage.Pointers table. A move's pointer is removed from that table so
// that mod's build checks don't refuse the move. The other mod is reached by reflection, so it
// stays optional.
internal static class LinkedStorageCompat
{
    /// <summary>
    /// Set before the search, so a missing mod or missing table is searched for only once per
    /// session.
    /// </summary>
    private static bool _looked;
    private static object _pointers;
    private static MethodInfo _remove;

    public static void Release(WgoBuildPointer pointer)
    {
        if (pointer == null)
        {
            return;
        }

        try
        {
            if (!_looked)
            {
                _looked = true;
                Type type = null;
                // The first assembly that defines the type wins.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = asm.GetType("LinkedStorage.BuildingStorage", false);
                    if (type != null)
                    {
                        break;
                    }
                }

                if (type == null)
                {
                    return; // not installed - the common case
                }

                // Static and either public or non-public, so the field is found whatever its
                // visibility.
                var f = type.GetField("Pointers", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                _pointers = f != null ? f.GetValue(null) : null;
                // Remove is looked up on the table's runtime type by its pointer parameter, so a
                // type with several Remove overloads still gives the one that takes a pointer.
                _remove = _pointers != null ? _pointers.GetType().GetMethod("Remove", new[] { typeof(WgoBuildPointer) }) : null;
                if (_remove == null)
                {
                    // Without Remove the table is forgotten, so later calls return at once.
                    _pointers = null;
                    Plugin.Log.LogWarning("Linked Storage found, but not its pointer table - a move may be refused by it");
                }
                else
                {
                    Plugin.Log.LogInfo("Linked Storage found - moves bypass its build checks (a move costs nothing)");
                }
            }

            if (_pointers == null)
            {
                return;
            }

            // Called for every move; a pointer that is not in the table is left to that
            // collection's own Remove.
            _remove.Invoke(_pointers, new object[] { pointer });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Linked Storage: could not release the move's pointer: " + e.Message);
        }
    }
}
