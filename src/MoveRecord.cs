using System;
using System.Collections.Generic;

namespace GK2MoveBuilding
{
    /// <summary>
    /// Where a building went when it was moved, shared for any other mod that wants to
    /// know.
    ///
    /// HOW ANOTHER MOD READS IT, without taking a dependency on this one:
    ///
    ///   var recs = AppDomain.CurrentDomain.GetData(MoveRecord.Key) as Dictionary&lt;string, object&gt;;
    ///   // keys: version (int), moved (Func&lt;string,string&gt;), lastMoves (Func&lt;int,string[][]&gt;),
    ///   //       onMoved (List&lt;Action&lt;string,string&gt;&gt;, invoked after every move is recorded)
    ///
    /// AppDomain storage rather than a type because two copies of this assembly can
    /// be loaded at once: the whole point is that BOTH copies end up reading one
    /// thing rather than each keeping their own.
    /// </summary>
    internal static class MoveRecord
    {
        /// <summary>
        /// The "v1" in the key and the "version" entry are what another copy or reader matches on;
        /// changing either splits the shared record in two.
        /// </summary>
        public const string Key = "gk2.movebuilding.v1";

        /// <summary>
        /// Guards Moves and ByOld only; the listener list is locked on itself, so a listener never
        /// runs under this lock.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>moves in the order they happened, as {oldId, newId, defId}</summary>
        private static readonly List<string[]> Moves = new List<string[]>();

        /// <summary>old id to the newest id for it; chains are followed when read</summary>
        private static readonly Dictionary<string, string> ByOld = new Dictionary<string, string>();

        /// <summary>How many moves are kept for the session.</summary>
        private const int Keep = 200;

        /// <summary>
        /// The dictionary this copy published, kept so Register and Unregister can tell their own
        /// entry from another copy's by reference.
        /// </summary>
        private static Dictionary<string, object> _mine;

        /// <summary>
        /// Replaced by the earlier copy's list in Register, so after adoption this is shared with
        /// code this assembly does not own.
        /// </summary>
        private static List<Action<string, string>> _hooks = new List<Action<string, string>>();

        public static void Register()
        {
            try
            {
                var existing = AppDomain.CurrentDomain.GetData(Key) as Dictionary<string, object>;
                // Calling Register twice from the same copy finds its own dictionary and skips
                // adoption, so moves are not copied into themselves.
                if (existing != null && !ReferenceEquals(existing, _mine))
                {
                    // Another copy was loaded first and holds the record: adopt its
                    // listeners and its moves.
                    try
                    {
                        object hooks;
                        // The type test keeps a differently shaped entry from replacing the list;
                        // a mismatch leaves this copy with its own empty listeners.
                        if (existing.TryGetValue("onMoved", out hooks) && hooks is List<Action<string, string>>)
                            _hooks = (List<Action<string, string>>)hooks;
                        object last;
                        if (existing.TryGetValue("lastMoves", out last) && last is Func<int, string[][]>)
                        {
                            // Adopted moves are replayed without notify, so listeners already
                            // subscribed are not told about moves they have already seen.
                            foreach (var m in ((Func<int, string[][]>)last)(Keep))
                                if (m != null && m.Length >= 3) Add(m[0], m[1], m[2], notify: false);
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Move record: could not take over the earlier one: " + e.Message);
                    }
                }

                // A fresh dictionary each time; readers holding the earlier one keep calling
                // delegates into whichever copy built it.
                _mine = new Dictionary<string, object>();
                _mine["version"] = 1;
                _mine["moved"] = (Func<string, string>)Moved;
                _mine["lastMoves"] = (Func<int, string[][]>)LastMoves;
                // The SAME list object as _hooks, so every copy sees one set of listeners.
                _mine["onMoved"] = _hooks;
                // Last writer wins: after this, new readers see this copy's functions while the
                // listener list stays the one adopted above.
                AppDomain.CurrentDomain.SetData(Key, _mine);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Move record: " + e.Message);
            }
        }

        public static void Unregister()
        {
            try
            {
                // Clears the slot only if it still holds this copy's dictionary, so unloading an
                // older copy does not remove a newer one's record.
                if (_mine != null && ReferenceEquals(
                        AppDomain.CurrentDomain.GetData(Key), _mine))
                    AppDomain.CurrentDomain.SetData(Key, null);
            }
            catch { }
            // Cleared even when the AppDomain call threw, so a later Register publishes again
            // instead of treating the slot as its own.
            _mine = null;
        }

        /// <summary>
        /// Records one move from the old id and the building that was placed in its stead.
        /// </summary>
        public static void Add(SGuid oldId, WgoData placed)
        {
            if (oldId == null || placed == null) return;
            string old = null, now = null, def = null;
            try
            {
                old = oldId.ToString();
                now = placed.UniqueId.ToString();
                def = placed.id;
            }
            catch { }
            // A placement that reuses the old id is not a move, and recording it would make ByOld
            // map an id to itself.
            if (string.IsNullOrEmpty(old) || string.IsNullOrEmpty(now) || old == now) return;
            Add(old, now, def, notify: true);
        }

        private static void Add(string oldId, string newId, string defId, bool notify)
        {
            if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId)) return;
            Action<string, string>[] calls;
            lock (Gate)
            {
                // A null def is stored as "", so every entry always has three non-null strings for
                // LastMoves readers.
                Moves.Add(new[] { oldId, newId, defId ?? "" });
                // Overwrites any earlier target for the same old id; only the newest destination
                // is kept for lookup.
                ByOld[oldId] = newId;
                // Trims oldest first; with Keep at 200, the 201st move drops the first one
                // recorded.
                while (Moves.Count > Keep)
                {
                    var first = Moves[0];
                    Moves.RemoveAt(0);
                    // Only forget the old-id lookup while it still points where that
                    // move did: the same id can be carried twice.
                    string back;
                    // If A moved to B and later A moved to C, trimming the A-to-B entry must leave
                    // A-to-C in place.
                    if (ByOld.TryGetValue(first[0], out back) && back == first[1])
                        ByOld.Remove(first[0]);
                }
            }
            if (!notify) return;
            // Outside the lock: a listener is another mod's code.
            lock (_hooks) calls = _hooks.ToArray();
            Diag.Log("movebuilding.v1 onMoved fired: old " + oldId + " -> new " + newId + " (" + (string.IsNullOrEmpty(defId) ? "def unknown" : defId) + "), " + calls.Length + " subscriber(s)");
            foreach (var call in calls)
            {
                try { if (call != null) call(oldId, newId); }
                catch (Exception e)
                {
                    // A broken subscriber must not cost THIS mod anything.
                    Plugin.Log.LogWarning("Move record: a listener failed: " + e.Message);
                }
            }
        }

        /// <summary>The newest id for a building, following a carried twice to its end.</summary>
        private static string Moved(string oldId)
        {
            if (string.IsNullOrEmpty(oldId)) return null;
            try
            {
                lock (Gate)
                {
                    string now;
                    // Only old ids are keys, so asking with the newest id of a chain returns null
                    // rather than that id.
                    if (!ByOld.TryGetValue(oldId, out now)) return null;
                    // Follow it along in case the building has been carried more
                    // than once; a loop is broken rather than believed.
                    for (int i = 0; i < Keep; i++)
                    {
                        string later;
                        // Stopping when the chain returns to oldId keeps A to B to A from
                        // reporting A as where A went.
                        if (!ByOld.TryGetValue(now, out later) || later == oldId) break;
                        now = later;
                    }
                    return now;
                }
            }
            catch { return null; }
        }

        /// <summary>The newest moves, {oldId, newId, defId}, oldest first.</summary>
        private static string[][] LastMoves(int count)
        {
            try
            {
                lock (Gate)
                {
                    // Count is clamped to 0..Moves.Count, so a negative request gives an empty
                    // array and a large one gives everything held.
                    int keep = Math.Max(0, Math.Min(count, Moves.Count));
                    var moves = new string[keep][];
                    // Each entry is cloned, so a caller editing a returned array cannot change the
                    // record.
                    for (int i = 0; i < keep; i++) moves[i] = (string[])Moves[Moves.Count - keep + i].Clone();
                    return moves;
                }
            }
            catch { return new string[0][]; }
        }
    }
}
