// Stand-in for the game's items, inventories and building pieces (ItemDrop, Inventory, ObjectDB,
// Container, Switch, Smelter, CookingStation, Fermenter, Beehive, SapCollector, ShieldGenerator,
// Turret, WispSpawner, Pickable, DropTable, Fireplace). A plain stand-in: the fields the plugin
// reads and the stock hover texts; no station runs its own logic (the host does its part).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_pickedUp;
        public bool m_cheated;
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    /// <summary>The item a drop's ZDO carries (its s_itemData package).</summary>
    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        var pkg = new ZPackage(zdo.GetByteArray(ZDOVars.s_itemData));
        item.m_stack = pkg.ReadInt();
        item.m_pickedUp = pkg.ReadBool();
        item.m_cheated = pkg.ReadBool();
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        var pkg = new ZPackage();
        pkg.Write(item.m_stack);
        pkg.Write(item.m_pickedUp);
        pkg.Write(item.m_cheated);
        zdo.Set(ZDOVars.s_itemData, pkg.GetArray());
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => GameContent.Prefabs.FirstOrDefault(p => p.name == name && p.GetComponent<ItemDrop>() != null);
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    private readonly int _width, _height;
    public string m_name;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; _width = w; _height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => _items;

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_dropPrefab?.name == b.m_dropPrefab?.name;

    private int Room(ItemDrop.ItemData item) =>
        _items.Where(i => Same(i, item)).Sum(i => item.m_shared.m_maxStackSize - i.m_stack)
        + (_width * _height - _items.Count) * item.m_shared.m_maxStackSize;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    /// <summary>Fills stacks of the same item first, then free slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        var left = item.m_stack;
        foreach (var same in _items.Where(i => Same(i, item)))
        {
            var n = System.Math.Min(left, item.m_shared.m_maxStackSize - same.m_stack);
            same.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            var stack = item.Clone();
            stack.m_stack = System.Math.Min(left, item.m_shared.m_maxStackSize);
            _items.Add(stack);
            left -= stack.m_stack;
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!_items.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) _items.Remove(item);
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(_items.Count);
        foreach (var item in _items)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        _items.Clear();
        for (int i = 0, n = pkg.ReadInt(); i < n; i++)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            _items.Add(item);
        }
    }
}

/// <summary>
/// A fixed text in this stub; the game's Container builds its hover text through localization,
/// marks an empty chest and shows the bound use key.
/// </summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Open";
}

public class Switch : MonoBehaviour
{
    public string m_hoverText = "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;
}

public class Smelter : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_fuelItem;
    public int m_maxFuel, m_maxOre;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public bool m_spawnStack;
    public Switch m_addWoodSwitch, m_addOreSwitch;

    public class ItemConversion { public ItemDrop m_from, m_to; }
}

public class CookingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    public Transform[] m_slots;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public Transform m_spawnPoint;
    public Switch m_addFuelSwitch;

    public class ItemConversion { public ItemDrop m_from, m_to; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Cook";
}

public class Fermenter : MonoBehaviour
{
    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public float m_fermentationDuration;

    public class ItemConversion { public ItemDrop m_from, m_to; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Add";
}

public class Beehive : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Extract";
}

public class SapCollector : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Extract";
}

public class ShieldGenerator : MonoBehaviour
{
    public string m_name = "";
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel;
    public float m_defaultFuel;
    public Switch m_addFuelSwitch;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Add fuel";
}

public class Turret : MonoBehaviour
{
    public string m_name = "";
    public int m_maxAmmo;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();

    public class AmmoType { public ItemDrop m_ammo; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Add ammo";
}

public class WispSpawner : MonoBehaviour
{
    public string m_name = "";
    public GameObject m_wispPrefab;
    public Transform m_spawnPoint;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public struct DropData { public GameObject m_item; }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public PlayerStatType m_harvestStat = PlayerStatType.Null;
    public DropTable m_extraDrops = new DropTable();
}

public class Fireplace : MonoBehaviour
{
    public string m_name = "";
    public bool m_canRefill = true, m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public float m_maxFuel;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Add fuel";
}
