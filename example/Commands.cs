/*
 * Turns one line of split words into a single action on the local player, the monster, the
 * inventory grid or the HUD, or into a printed report on standard output. Run takes the first word
 * as the command and parses the other words into integers and, when there is exactly one argument,
 * into a number of seconds. Each case's when clause checks the argument count and range before
 * anything is touched. A command that matches is carried out and followed by one frame, and Run
 * returns true. An unknown command, or one with bad arguments, reaches default and returns false
 * without running a frame. The print helpers only read state: ZDO values, status effects, HUD
 * rectangles and the grid as it is drawn.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// Each command calls the game stand-in's own action, then one frame runs.
/// </summary>
internal static class Commands
{
    /// <summary>
    /// words must hold at least one word, because words[0] is read unguarded. The local player and
    /// its lookups are fetched before the switch, so they run even for commands that fail their
    /// checks.
    /// </summary>
    internal static bool Run(string[] words, MonsterAI monster)
    {
        Player player = Player.m_localPlayer;
        Character monsterCharacter = monster.GetComponent<Character>();
        Inventory inventory = player.GetInventory();
        InventoryGrid grid = InventoryGui.instance.m_playerGrid;
        // There is one entry per word after the command, and a word that is not an integer becomes
        // int.MinValue, so the >= 0 and > 0 checks reject it. For example, "use 2 x" gives [2,
        // int.MinValue] and falls through to default.
        int[] numbers = words.Skip(1).Select(word => int.TryParse(word, out int value) ? value : int.MinValue).ToArray();
        // Only a single argument that parses with the invariant culture counts, so "1.5" is
        // accepted and "1,5" is not. Any other case gives -1, which fails the seconds > 0 checks
        // of run and wait.
        float seconds = words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : -1f;
        switch (words[0])
        {
            // The count is optional and defaults to 1. numbers[1] is read only when there are
            // three words, because the || short-circuits. A count of 0 or below, as in "give wood
            // 0", falls to default.
            case "give" when words.Length is 2 or 3 && (words.Length == 2 || numbers[1] > 0):
                Give(player, words[1], words.Length == 3 ? numbers[1] : 1);
                break;
            case "use" when numbers.Length == 2 && numbers.All(n => n >= 0):
                player.UseItem(inventory, inventory.GetItemAt(numbers[0], numbers[1]), false);
                break;
            // Element returns null for a position outside the grid, so this check keeps a missing
            // element from reaching OnRightClick.
            case "click" when numbers.Length == 2 && Element(grid, numbers[0], numbers[1]) != null:
                grid.OnRightClick(Element(grid, numbers[0], numbers[1]));
                break;
            // Both elements must exist before either click happens. The first left click is on the
            // first pair of coordinates and the second on the other pair, in that order.
            case "drag" when numbers.Length == 4 && Element(grid, numbers[0], numbers[1]) != null && Element(grid, numbers[2], numbers[3]) != null:
                grid.OnLeftClick(Element(grid, numbers[0], numbers[1]));
                grid.OnLeftClick(Element(grid, numbers[2], numbers[3]));
                break;
            case "attack" when words.Length == 1:
                Console.WriteLine(player.StartAttack() ? "attack started" : "attack refused");
                break;
            // The when clause covers both words. Block raises the guard half a second before the
            // 10-point hit from the monster, while parry takes the hit in the same frame the guard
            // goes up. Blocking is lowered afterwards in both cases.
            case "block" or "parry" when words.Length == 1:
                player.SetBlocking(true);
                if (words[0] == "block")
                    FrameLoop.RunFor(0.5f);
                player.Damage(new HitData { m_damage = 10f, m_attacker = monsterCharacter });
                player.SetBlocking(false);
                break;
            case "hit" when numbers.Length == 1 && numbers[0] > 0:
                player.Damage(new HitData { m_damage = numbers[0], m_attacker = monsterCharacter });
                break;
            case "target" when words.Length == 1:
                monster.SetTarget(player);
                break;
            case "run" when seconds > 0f:
                // Forward movement and running hold only for the given seconds. They are cleared
                // afterwards so later frames stand still.
                player.m_moveDir = new Vector3(0f, 0f, 1f);
                player.m_run = true;
                FrameLoop.RunFor(seconds);
                player.m_moveDir = Vector3.zero;
                player.m_run = false;
                break;
            case "jump" when words.Length == 1:
                player.Jump();
                break;
            case "dodge" when words.Length == 1:
                player.Dodge();
                break;
            case "holster" when words.Length == 1:
                ZInput.PressButton("Hide");
                break;
            case "wait" when seconds > 0f:
                FrameLoop.RunFor(seconds);
                break;
            case "die" when words.Length == 1:
                // The damage equals the current health and names no attacker.
                player.Damage(new HitData { m_damage = player.GetHealth() });
                break;
            case "takeall" when words.Length == 1:
                // Only the first tombstone found is used. TakeAll returning false is reported as
                // items that did not fit.
                TombStone tombStone = UnityEngine.Object.FindFirstObjectByType<TombStone>();
                Console.WriteLine(tombStone == null ? "no tombstone" : tombStone.TakeAll(player) ? "took all" : "some items did not fit");
                break;
            case "language" when words.Length == 2:
                Localization.instance.SetLanguage(words[1]);
                break;
            case "peer" when words.Length == 1:
                // Spawns a second player 2 units along x. PeerClient makes that player copy the
                // local player's published equipment bytes every frame.
                Game.SpawnPlayer(new Vector3(2f, 0f, 0f), false).gameObject.AddComponent<PeerClient>();
                break;
            case "status" when words.Length == 1:
                PrintStatus(player);
                break;
            case "hud" when words.Length == 1:
                PrintHud();
                break;
            case "grid" when words.Length == 1:
                PrintGrid(grid);
                break;
            default:
                return false;
        }

        // Every accepted command ends here, print commands included, so "wait 1" runs one second
        // of frames and then one more frame.
        FrameLoop.RunFrame();
        return true;
    }

    /// <summary>
    /// The index is row-major. With a width of 8, (3,2) gives 2*8+3 = 19. x must lie in [0, width)
    /// and y must be at least 0, and an index past the last element gives null, so a y below the
    /// last row is refused.
    /// </summary>
    private static InventoryElement Element(InventoryGrid grid, int x, int y)
    {
        Inventory inventory = grid.GetInventory();
        int index = y * inventory.GetWidth() + x;
        return x >= 0 && y >= 0 && x < inventory.GetWidth() && index < grid.GetElements().Count ? grid.GetElements()[index] : null;
    }

    /// <summary>
    /// The items come into the world in stacks of at most their stack size, and the player picks
    /// each up.
    /// </summary>
    private static void Give(Player player, string name, int count)
    {
        // The name match ignores case, and the first matching prefab wins.
        GameObject prefab = ObjectDB.instance.m_items.FirstOrDefault(item => string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));
        if (prefab == null)
        {
            Console.WriteLine("no such item: " + name + " (" + string.Join(", ", ObjectDB.instance.m_items.Select(item => item.name.ToLowerInvariant())) + ")");
            return;
        }

        ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
        int picked = 0;
        while (picked < count)
        {
            // The count is split into stacks no larger than the maximum stack size. For example,
            // 120 items with a stack size of 50 drop as 50, 50 and 20.
            int amount = Math.Min(count - picked, template.m_shared.m_maxStackSize);
            ItemDrop drop = ItemDrop.DropItem(template, amount, player.transform.position);
            // A refused pickup destroys only that drop and stops. Stacks already picked up stay in
            // the inventory, and picked counts only those.
            if (!player.Pickup(drop.gameObject))
            {
                UnityEngine.Object.Destroy(drop.gameObject);
                Console.WriteLine($"pickup refused after {picked} {prefab.name}");
                return;
            }

            picked += amount;
        }

        Console.WriteLine($"picked up {picked} {prefab.name}");
    }

    private static void PrintStatus(Player player)
    {
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
        // Prints the real health, the tracker's virtual health and the value stored under the ZDO
        // key side by side, so that they can be compared.
        Console.WriteLine($"health={player.GetHealth():F1}/{player.GetMaxHealth():F0} virtual={BetterBeginnings.VirtualHealthTracker.GetVirtualHealth():F1} zdoVirtual={zdo.GetFloat("MyFirstMod_VirtualHealth"):F1}");
        Console.WriteLine($"stamina={player.GetStamina():F1}/{player.m_maxStamina:F0} adrenaline={player.GetAdrenaline():F2}/{player.GetMaxAdrenaline():F2}");
        Console.WriteLine($"weight={player.GetInventory().GetTotalWeight():F1} max={player.GetMaxCarryWeight():F0} equipment={player.GetEquipmentWeight():F1} swimming={player.IsSwimming()} onGround={player.IsOnGround()}");
        Console.WriteLine($"hands: right={Name(player.m_rightItem)} left={Name(player.m_leftItem)} hidden={Name(player.m_hiddenRightItem)}/{Name(player.m_hiddenLeftItem)} triggers=[{string.Join(",", player.m_zanim.m_triggers)}]");
        // Items are listed row by row, then by column.
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x))
            Console.WriteLine($"  {item.m_gridPos} {item.m_dropPrefab.name} x{item.m_stack} worn={player.IsItemEquiped(item)}");
        foreach (Player each in Player.GetAllPlayers())
        {
            // A demister effect also shows its force field's end range and its ball velocity. The
            // range shows "-" when there is no ball or no field.
            string effects = string.Join(", ", each.GetSEMan().GetStatusEffects().Select(effect => effect is SE_Demister demister
                ? $"{effect.name}(range={demister.GetBall()?.GetComponentInChildren<ParticleSystemForceField>()?.endRange.ToString("F2", CultureInfo.InvariantCulture) ?? "-"}, ball={demister.GetBallVelocity()})"
                : effect.name));
            Console.WriteLine($"{(each == player ? "local" : "peer")} player effects: [{effects}]");
        }
    }

    /// <summary>
    /// An empty hand shows "-".
    /// </summary>
    private static string Name(ItemDrop.ItemData item) => item?.m_dropPrefab.name ?? "-";

    private static void PrintHud()
    {
        Hud hud = UnityEngine.Object.FindFirstObjectByType<Hud>();
        Console.WriteLine($"health root {Describe(hud.m_healthBarRoot)} parent={hud.m_healthBarRoot.parent.name}");
        Console.WriteLine($"stamina root {Describe(hud.m_staminaBar2Root)} parent={hud.m_staminaBar2Root.parent.name}");
        Console.WriteLine($"guardian power {Describe(hud.m_gpRoot)}; quick slots {Describe((RectTransform)hud.transform.Find("hudroot/CDEV_QuickSlots"))}");
        Console.WriteLine($"stamina text rotation={hud.m_staminaText.rectTransform.localRotation.eulerAngles.z:F0} stamina bkg width={((RectTransform)hud.m_staminaBar2Root.Find("Stamina/bkg")).rect.width:F1} bar widths={BarWidth(hud.m_staminaBar2Slow)}/{BarWidth(hud.m_staminaBar2Fast)}");
        Console.WriteLine($"stamina Visible={hud.m_staminaAnimator.GetBool("Visible")} adrenaline Visible={hud.m_adrenalineAnimator.GetBool("Visible")}");
        // The image is looked up only when the overlay exists, so the null case prints "none"
        // instead.
        RectTransform overlay = (RectTransform)hud.m_healthBarRoot.Find("VirtualHealth");
        UnityEngine.UI.Image image = overlay?.GetComponent<UnityEngine.UI.Image>();
        Console.WriteLine(overlay == null ? "virtual health overlay: none" : $"virtual health overlay: anchors {overlay.anchorMin.x:F3}-{overlay.anchorMax.x:F3} shown={image.enabled}");
    }

    private static string BarWidth(GuiBar bar)
    {
        // GuiBar gives no public access to the full bar width, so it is read from its private
        // field by reflection. If the field is renamed, GetField returns null and this line
        // throws.
        return typeof(GuiBar).GetField("m_width", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(bar).ToString();
    }

    private static string Describe(RectTransform rect)
    {
        Vector3[] corners = new Vector3[4];
        // The minimum and maximum over the four world corners give the on-screen box of the
        // rectangle.
        rect.GetWorldCorners(corners);
        return $"screen x {corners.Min(c => c.x):F1}..{corners.Max(c => c.x):F1} y {corners.Min(c => c.y):F1}..{corners.Max(c => c.y):F1} size {rect.rect.width:F1}x{rect.rect.height:F1}";
    }

    private static void PrintGrid(InventoryGrid grid)
    {
        Inventory inventory = grid.GetInventory();
        // Rows are grouped by where each element is drawn, not by where it is stored. For example,
        // anchoredPosition.y = -140 with a spacing of 70 falls in row 2. Each element then prints
        // its logical position and the item held there, which shows any mismatch between the
        // layout and the inventory.
        var rows = grid.GetElements()
            .GroupBy(element => (int)Math.Round(-element.GetElementRectTransform().anchoredPosition.y / grid.m_elementSpace))
            .OrderBy(group => group.Key);
        foreach (var row in rows)
        {
            var text = new StringBuilder($"drawn row {row.Key}:");
            foreach (InventoryElement element in row.OrderBy(element => element.GetElementRectTransform().anchoredPosition.x))
            {
                Vector2i pos = grid.GetButtonPos(element.gameObject);
                ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);
                text.Append($" {pos}{(item == null ? "" : "=" + item.m_dropPrefab.name)}");
            }

            Console.WriteLine(text);
        }

        // Only labels whose object name starts with MyFirstMod_ are listed.
        foreach (TMP_Text label in grid.m_gridRoot.GetComponentsInChildren<TMP_Text>().Where(text => text.gameObject.name.StartsWith("MyFirstMod_")))
            Console.WriteLine($"label \"{label.text}\" at {label.rectTransform.anchoredPosition}");
        Console.WriteLine($"panel height={InventoryGui.instance.m_player.sizeDelta.y:F0}");
    }
}

/// <summary>
/// The peer's own client: it wears what the local player wears, so it writes the special-equipment
/// bytes that the local player published into the peer's ZDO whenever they change.
/// </summary>
internal sealed class PeerClient : MonoBehaviour
{
    /// <summary>
    /// Must match the key under which the local player's equipment bytes are published.
    /// </summary>
    private const string SpecialEquipmentKey = "MyFirstMod_SpecialEquipment";

    private void Update()
    {
        // Gives null when there is no local player or nothing has been published yet.
        byte[] published = Player.m_localPlayer?.GetComponent<ZNetView>().GetZDO().GetByteArray(SpecialEquipmentKey);
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        // Nothing is written while nothing is published. The != compares array references, not
        // their contents.
        if (published != null && published != zdo.GetByteArray(SpecialEquipmentKey))
            zdo.Set(SpecialEquipmentKey, published);
    }
}
