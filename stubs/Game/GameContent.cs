// Stand-in for the game's content: plain data for one prefab of each station kind the plugin
// recognises, the items they use and a wood chest, plus the host's part of placing objects,
// dropping items and filling or reading a chest. Used by the example and the tests alike. An
// instance is built by the same code as its prefab, so its parts refer to its own children.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GameContent
{
    private static readonly (string Name, int MaxStack)[] Items =
    {
        ("Wood", 50), ("Coal", 50), ("CopperOre", 30), ("Copper", 30), ("Frostwood", 50), ("Blackwood", 50),
        ("RawMeat", 20), ("CookedMeat", 20), ("BurntMeat", 20), ("MeadBaseHealth", 10), ("MeadHealth", 10),
        ("Honey", 50), ("Sap", 50), ("Softtissue", 50), ("TurretBolt", 100), ("TurretBoltWood", 100), ("Wisp", 50),
    };

    private static readonly Dictionary<string, Func<GameObject>> Builders = new Dictionary<string, Func<GameObject>>
    {
        ["smelter"] = () => Smelter("smelter", "Smelter", "Coal", 20, 10, "CopperOre", "Copper", false),
        ["charcoal_kiln"] = () => Smelter("charcoal_kiln", "Charcoal kiln", null, 0, 25, "Wood", "Coal", true),
        ["piece_cookingstation"] = () =>
        {
            var go = new GameObject("piece_cookingstation");
            var c = go.AddComponent<CookingStation>();
            c.m_name = "Cooking station";
            c.m_slots = Enumerable.Range(0, 3).Select(i => Child(go, "slot" + i, new Vector3(i * 0.3f - 0.3f, 0.5f, 0f))).ToArray();
            c.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = Item("CookedMeat") });
            c.m_overCookedItem = Item("BurntMeat");
            c.m_spawnPoint = Child(go, "spawn", new Vector3(0f, 0.5f, 1f));
            return go;
        },
        ["fermenter"] = () =>
        {
            var go = new GameObject("fermenter");
            var f = go.AddComponent<Fermenter>();
            f.m_name = "Fermenter";
            f.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("MeadBaseHealth"), m_to = Item("MeadHealth") });
            f.m_outputPoint = Child(go, "output", new Vector3(0f, 0.5f, 1f));
            f.m_fermentationDuration = 2400f;
            return go;
        },
        ["piece_beehive"] = () =>
        {
            var go = new GameObject("piece_beehive");
            var b = go.AddComponent<Beehive>();
            b.m_name = "Beehive";
            b.m_honeyItem = Item("Honey");
            b.m_spawnPoint = Child(go, "spawn", new Vector3(0f, 0.5f, 1f));
            return go;
        },
        ["piece_sapcollector"] = () =>
        {
            var go = new GameObject("piece_sapcollector");
            var s = go.AddComponent<SapCollector>();
            s.m_name = "Sap extractor";
            s.m_spawnItem = Item("Sap");
            s.m_spawnPoint = Child(go, "spawn", new Vector3(0f, 0.5f, 1f));
            return go;
        },
        ["piece_shieldgenerator"] = () =>
        {
            var go = new GameObject("piece_shieldgenerator");
            var s = go.AddComponent<ShieldGenerator>();
            s.m_name = "Shield generator";
            s.m_fuelItems.Add(Item("Softtissue"));
            s.m_maxFuel = 10;
            s.m_defaultFuel = 2f;
            s.m_addFuelSwitch = Switch(go, "add_fuel", "Add fuel");
            return go;
        },
        ["piece_turret"] = () =>
        {
            var go = new GameObject("piece_turret");
            var t = go.AddComponent<Turret>();
            t.m_name = "Ballista";
            t.m_maxAmmo = 40;
            t.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = Item("TurretBolt") });
            t.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = Item("TurretBoltWood") });
            return go;
        },
        ["LuredWisp"] = () =>
        {
            var go = new GameObject("LuredWisp");
            go.AddComponent<Pickable>().m_itemPrefab = Item("Wisp").gameObject;
            return go;
        },
        ["piece_wisplure"] = () =>
        {
            var go = new GameObject("piece_wisplure");
            var spawner = Child(go, "spawner", Vector3.zero).gameObject.AddComponent<WispSpawner>();
            spawner.m_name = "Wisp torch";
            spawner.m_wispPrefab = Prefabs.First(p => p.name == "LuredWisp");
            spawner.m_spawnPoint = Child(go, "spawn", new Vector3(0f, 1f, 0f));
            return go;
        },
        ["fire_pit"] = () =>
        {
            var go = new GameObject("fire_pit");
            var f = go.AddComponent<Fireplace>();
            f.m_name = "Campfire";
            f.m_fuelItem = Item("Wood");
            f.m_maxFuel = 10f;
            return go;
        },
        ["piece_chest_wood"] = () =>
        {
            var go = new GameObject("piece_chest_wood");
            go.AddComponent<Container>();
            return go;
        },
    };

    private static List<GameObject> _prefabs;

    /// <summary>Every prefab of the game, built once per process like the game's assets.</summary>
    public static List<GameObject> Prefabs
    {
        get
        {
            if (_prefabs != null) return _prefabs;
            _prefabs = Items.Select(i => BuildItem(i.Name, i.MaxStack)).ToList();
            foreach (var name in Builders.Keys) _prefabs.Add(Builders[name]());
            return _prefabs;
        }
    }

    private static GameObject BuildItem(string name, int maxStack)
    {
        var go = new GameObject(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        return go;
    }

    private static ItemDrop Item(string name) => Prefabs.First(p => p.name == name).GetComponent<ItemDrop>();

    private static Transform Child(GameObject parent, string name, Vector3 local)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent.transform, false);
        child.localPosition = local;
        return child;
    }

    private static Switch Switch(GameObject parent, string name, string hover)
    {
        var s = Child(parent, name, new Vector3(0.5f, 0.5f, 0f)).gameObject.AddComponent<Switch>();
        s.m_hoverText = hover;
        return s;
    }

    private static GameObject Smelter(string name, string display, string fuel, int maxFuel, int maxOre, string from, string to, bool spawnStack)
    {
        var go = new GameObject(name);
        var s = go.AddComponent<Smelter>();
        s.m_name = display;
        s.m_fuelItem = fuel != null ? Item(fuel) : null;
        s.m_maxFuel = maxFuel;
        s.m_maxOre = maxOre;
        s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(from), m_to = Item(to) });
        s.m_outputPoint = Child(go, "output", new Vector3(0f, 0.5f, 1.5f));
        s.m_spawnStack = spawnStack;
        s.m_addOreSwitch = Switch(go, "add_ore", "Add " + from);
        if (fuel != null) s.m_addWoodSwitch = Switch(go, "add_fuel", "Add " + fuel);
        return go;
    }

    // --- the host's part ---

    /// <summary>Places an instance of a prefab; its ZNetView makes its ZDO there.</summary>
    public static ZNetView Spawn(string prefab, Vector3 position, float yaw = 0f)
    {
        var go = Builders.TryGetValue(prefab, out var build) ? build() : BuildItem(prefab, Items.First(i => i.Name == prefab).MaxStack);
        go.transform.position = position;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return go.AddComponent<ZNetView>();
    }

    /// <summary>An item lying on the ground, as a station drops it now.</summary>
    public static ZDO Drop(string item, int stack, Vector3 position)
    {
        var zdo = Spawn(item, position).GetZDO();
        var data = Item(item).m_itemData.Clone();
        data.m_stack = stack;
        ItemDrop.SaveToZDO(data, zdo);
        zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        return zdo;
    }

    private static Inventory Open(ZDO chest)
    {
        var c = ZNetScene.instance.GetPrefab(chest.GetPrefab()).GetComponent<Container>();
        var inv = new Inventory(c.m_name, null, c.m_width, c.m_height);
        var bytes = chest.GetByteArray(ZDOVars.s_items);
        if (bytes != null) inv.Load(new ZPackage(bytes));
        return inv;
    }

    /// <summary>A player puts items into a chest.</summary>
    public static bool Put(ZDO chest, string item, int count)
    {
        var inv = Open(chest);
        var data = Item(item).m_itemData.Clone();
        data.m_dropPrefab = Item(item).gameObject;
        data.m_stack = count;
        if (!inv.AddItem(data)) return false;
        var pkg = new ZPackage();
        inv.Save(pkg);
        chest.Set(ZDOVars.s_items, pkg.GetArray());
        return true;
    }

    public static int Count(ZDO chest, string item) => Open(chest).GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);

    public static string Contents(ZDO chest)
    {
        var items = Open(chest).GetAllItems();
        return items.Count == 0 ? "(empty)" : string.Join(", ", items.Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
    }
}
