using System.Collections.Generic;
using UnityEngine;

namespace GK2MoveBuilding
{
    // The mods' icons for the shared settings window, by a mod's short key ("mb" for this one).
    // The art is missing: every icon is a blank placeholder, a small transparent texture.
    internal static class SaIcons
    {
        private const int Size = 32;
        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();

        internal static Sprite Get(string key)
        {
            key = key ?? "";
            Sprite s;
            // Made once per key and kept, since the window asks on every pass; one the engine has
            // destroyed since is made again.
            if (Made.TryGetValue(key, out s) && s != null) return s;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.name = "icon_" + key;
            // A new texture's pixels are not defined, so the blank is written out.
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++) tex.SetPixel(x, y, Color.clear);
            tex.Apply();
            s = Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            s.name = key;
            Made[key] = s;
            return s;
        }
    }
}
