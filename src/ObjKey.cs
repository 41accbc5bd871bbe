using System.Globalization;
using UnityEngine;

namespace CyvaRen
{
    /// <summary>
    /// Stable name of a placed object: "prefab@x,y,z" with the position rounded to hundredths. A
    /// ZDOID changes at every load; the prefab and its place don't.
    /// </summary>
    internal readonly struct ObjKey
    {
        public readonly string Prefab;
        /// <summary>
        /// Position in hundredths of a metre, so the text form reads back exactly.
        /// </summary>
        public readonly int X, Y, Z;

        private ObjKey(string prefab, int x, int y, int z)
        {
            Prefab = prefab;
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3 Position => new Vector3(X / 100f, Y / 100f, Z / 100f);

        internal static ObjKey Of(ZDO zdo)
        {
            var pos = zdo.GetPosition();
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            return new ObjKey(prefab != null ? prefab.name : "", Mathf.RoundToInt(pos.x * 100f), Mathf.RoundToInt(pos.y * 100f), Mathf.RoundToInt(pos.z * 100f));
        }

        public override string ToString() => Prefab + "@" + Num(X) + "," + Num(Y) + "," + Num(Z);

        private static string Num(int hundredths) => (hundredths / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// The exact inverse of ToString; false for anything malformed.
        /// </summary>
        internal static bool TryParse(string text, out ObjKey key)
        {
            key = default;
            var at = text.LastIndexOf('@');
            if (at <= 0) return false;
            var parts = text.Substring(at + 1).Split(',');
            if (parts.Length != 3) return false;
            var v = new int[3];
            for (var i = 0; i < 3; i++)
            {
                if (!decimal.TryParse(parts[i], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d)
                    || d * 100m != decimal.Truncate(d * 100m) || System.Math.Abs(d) > 1e7m)
                    return false;
                v[i] = (int)(d * 100m);
            }
            key = new ObjKey(text.Substring(0, at), v[0], v[1], v[2]);
            return true;
        }
    }

    /// <summary>Looks objects up in the game's object index by zone.</summary>
    internal static class Zdos
    {
        internal static bool Available => ZDOMan.instance != null;

        internal static void InZone(Vector2s zone, System.Collections.Generic.List<ZDO> into) => ZDOMan.instance.FindObjects(zone, into);

        /// <summary>
        /// The object of the key's prefab nearest to the key's place within maxDistance, or null.
        /// </summary>
        internal static ZDO Find(ObjKey key, float maxDistance)
        {
            if (!Available) return null;
            var pos = key.Position;
            var prefab = key.Prefab.GetStableHashCode();
            var min = ZoneSystem.GetZone(pos - new Vector3(maxDistance, 0f, maxDistance));
            var max = ZoneSystem.GetZone(pos + new Vector3(maxDistance, 0f, maxDistance));
            var found = new System.Collections.Generic.List<ZDO>();
            for (var x = min.x; x <= max.x; x++)
                for (var y = min.y; y <= max.y; y++)
                    InZone(new Vector2s(x, y), found);
            ZDO best = null;
            var bestDistance = maxDistance;
            foreach (var zdo in found)
            {
                var d = Vector3.Distance(zdo.GetPosition(), pos);
                if (zdo.GetPrefab() != prefab || d > bestDistance) continue;
                best = zdo;
                bestDistance = d;
            }
            return best;
        }
    }
}
