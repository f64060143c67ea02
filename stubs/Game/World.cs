// Stand-in for the rest of the game that the plug-in touches (TombStone, Localization,
// VisEquipment, ZInput, ZSyncAnimation) and for the game's start: Game builds the world (the
// object database, the HUD, the inventory window, a monster and the local player) and spawns
// players, as the game does when a world is entered.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Game
{
    /// <summary>
    /// Builds the world once and spawns the local player with an empty inventory beside a
    /// monster.
    /// </summary>
    public static Player StartWorld()
    {
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        new GameObject("Localization").AddComponent<Localization>();
        new GameObject("hud", typeof(RectTransform)).AddComponent<Hud>();
        new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        GameObject monster = new GameObject("Monster");
        monster.transform.position = new Vector3(1f, 0f, 0f);
        Character character = monster.AddComponent<Character>();
        character.m_faction = Character.Faction.ForestMonsters;
        character.m_health = character.m_maxHealth = 100000f;
        monster.AddComponent<MonsterAI>();
        Player player = SpawnPlayer(Vector3.zero, true);
        player.OnSpawned(true);
        InventoryGui.instance.Show();
        return player;
    }

    /// <summary>
    /// A player object with its network view; the local one is owned by this client.
    /// </summary>
    public static Player SpawnPlayer(Vector3 position, bool local)
    {
        GameObject gameObject = new GameObject("Player");
        gameObject.transform.position = position;
        gameObject.AddComponent<ZNetView>().m_owner = local;
        gameObject.AddComponent<VisEquipment>();
        Player player = gameObject.AddComponent<Player>();
        if (local)
            Player.m_localPlayer = player;
        return player;
    }

    public static GameObject CreateCanvas(string name)
    {
        GameObject canvas = new GameObject(name, typeof(RectTransform), typeof(Canvas));
        RectTransform rect = (RectTransform)canvas.transform;
        rect.sizeDelta = new Vector2(1920f, 1080f);
        rect.anchoredPosition = new Vector2(960f, 540f);
        return canvas;
    }

    public static RectTransform CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 anchoredPosition, Vector2 sizeDelta)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = sizeDelta;
        return rect;
    }
}

public class TombStone : MonoBehaviour
{
    private Inventory m_inventory;

    public void Setup(int width, int height)
    {
        m_inventory = new Inventory("Grave", null, width, height);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Moves everything into the character's inventory; once the grave is empty it goes.
    /// </summary>
    public bool TakeAll(Humanoid character)
    {
        character.GetInventory().MoveAll(m_inventory);
        if (m_inventory.NrOfItems() > 0)
            return false;

        OnTakeAllSuccess();
        return true;
    }

    private void OnTakeAllSuccess()
    {
        Destroy(gameObject);
    }
}

public class Localization : MonoBehaviour
{
    public static Localization instance;
    public static event Action OnLanguageChange;
    private string m_language = "English";

    private void Awake()
    {
        instance = this;
    }

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }
}

/// <summary>
/// The visible equipment: the names of the worn items, and the set of models shown for them.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    public string m_rightItem = "";
    public string m_leftItem = "";
    public string m_helmetItem = "";
    public string m_chestItem = "";
    public string m_legItem = "";
    public string m_shoulderItem = "";
    public string m_utilityItem = "";
    public string m_trinketItem = "";
    public readonly List<string> m_visibleItems = new List<string>();

    private void UpdateVisuals()
    {
        m_visibleItems.Clear();
        foreach (string item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item.Length > 0)
                m_visibleItems.Add(item);
        }
    }

    private void Update()
    {
        UpdateVisuals();
    }
}

/// <summary>
/// The input device: the host presses a button, the game reads it once.
/// </summary>
public static class ZInput
{
    private static readonly HashSet<string> s_pressed = new HashSet<string>();

    public static void PressButton(string name) => s_pressed.Add(name);
    public static bool GetButtonDown(string name) => s_pressed.Remove(name);
}

/// <summary>
/// The animation sync: keeps the triggers that were set, in order.
/// </summary>
public class ZSyncAnimation
{
    public readonly List<string> m_triggers = new List<string>();

    public void SetTrigger(string name) => m_triggers.Add(name);
}
