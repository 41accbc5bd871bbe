// Stand-in for the game's player, profile, skills, HUD and UI focus (Player, Game, PlayerProfile,
// PlayerStatType, Skills, MessageHud, MaterialMan, Chat, Console, Menu, InventoryGui, TextInput,
// Minimap), its save folder (Utils, FileHelpers) and language (Localization). A plain stand-in:
// only what the plugin and the host's part call; the host sets what a player would do.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PlayerStatType { Null, ItemsPickedUp, BeesHarvested, SapHarvested, Count }

public class Skills
{
    public enum SkillType { None, Cooking = 105 }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public long m_playerID = 1;
    /// <summary>What the player looks at; set by the host.</summary>
    public GameObject m_hovering;
    /// <summary>The last controls the game applied (after any patch).</summary>
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_block, m_blockHold;
    public readonly Dictionary<Skills.SkillType, float> m_skillRaised = new Dictionary<Skills.SkillType, float>();

    private void Awake() { if (m_localPlayer == null) m_localPlayer = this; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>The game's controller: the mouse buttons become attack (left), block (right), secondary attack (middle).</summary>
    private void Update()
    {
        if (this != m_localPlayer) return;
        SetControls(Vector3.zero, Input.GetKeyDown(KeyCode.Mouse0), Input.GetKey(KeyCode.Mouse0),
            Input.GetKeyDown(KeyCode.Mouse2), Input.GetKey(KeyCode.Mouse2),
            Input.GetKeyDown(KeyCode.Mouse1), Input.GetKey(KeyCode.Mouse1), false, false, false);
    }

    public GameObject GetHoverObject() => m_hovering;
    public long GetPlayerID() => m_playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run)
    {
        m_attack = attack; m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        m_block = block; m_blockHold = blockHold;
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) =>
        m_skillRaised[skill] = (m_skillRaised.TryGetValue(skill, out var v) ? v : 0f) + value;
}

public class PlayerProfile
{
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public readonly Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
    public readonly Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
    public readonly List<string> m_cheatedStats = new List<string>();

    private void Add<T>(Dictionary<T, float> stats, T key, float amount, bool cheated)
    {
        stats[key] = (stats.TryGetValue(key, out var v) ? v : 0f) + amount;
        if (cheated) m_cheatedStats.Add(key.ToString());
    }

    public void IncrementStat(PlayerStatType stat, float amount, bool cheated) => Add(m_playerStats, stat, amount, cheated);
    public void IncrementStatItemPickup(string item, float amount, bool cheated) => Add(m_itemPickupStats, item, amount, cheated);
    public void IncrementStatPickable(string item, float amount, bool cheated) => Add(m_pickableStats, item, amount, cheated);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown, in order.</summary>
    public readonly List<string> m_shown = new List<string>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text)
    {
        m_shown.Add(text);
        System.Console.WriteLine($"[HUD {type}] {text}");
    }
}

/// <summary>Material values set per object (what would make it glow).</summary>
public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    public readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void SetValue(GameObject go, int nameID, Color value, bool update)
    {
        if (!m_values.TryGetValue(go, out var values)) m_values[go] = values = new Dictionary<int, Color>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out var values) && values.Remove(nameID) && values.Count == 0) m_values.Remove(go);
    }
}

// UI parts that take keyboard focus; the host opens and closes them.
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
}

public static class Console { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class Menu { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class InventoryGui { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class TextInput { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class Minimap { public static bool m_open; public static bool IsOpen() => m_open; }

public static class FileHelpers
{
    public enum FileSource { Legacy, Local, Cloud }
}

public static class Utils
{
    /// <summary>The game's save folder: the host's root folder (worlds go in worlds_local under it).</summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => Application.persistentDataPath;
}

public class Localization
{
    public static Localization instance = new Localization();
    /// <summary>The game's language; set by the host.</summary>
    public string m_language = "English";
    public string GetSelectedLanguage() => m_language;
}
