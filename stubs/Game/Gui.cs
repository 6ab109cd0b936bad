// Stand-in for the game: the game and menu objects, camera, HUDs, messages and chat (printed), the console's command
// registry and cheats, the inventory screen with crafting at a station, enemy bars, tooltips, localization of the game's
// tokens, world options and the minimap's pins.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_enemySpeedSize = 1f;
    public static float m_resourceRate = 1f;
    public static int m_worldLevel;
    public float m_worldLevelEnemyMoveSpeedMultiplier = 0.1f;

    private void Awake() => instance = this;
    private void Start() { }
    public int ScaleDrops(GameObject drop, int amount) => Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));

    // A logout and the join after it, one process being both: the local player is saved as its profile keeps it
    // (id, name and data) and removed, with its followers the world does not keep (not persistent); a new local
    // player spawns where it stood and loads the profile.
    public void Relog()
    {
        var old = Player.m_localPlayer;
        if (!old) return;
        var profile = new ZPackage();
        old.Save(profile);
        var (id, name, at, rot) = (old.GetPlayerID(), old.GetPlayerName(), old.transform.position, old.transform.rotation);
        foreach (var ai in FindObjectsByType<MonsterAI>(FindObjectsSortMode.None))
            if (ai.GetFollowTarget() == old.gameObject && ai.GetComponent<ZNetView>()?.GetZDO() is { Persistent: false })
                ZNetScene.instance.Destroy(ai.gameObject);
        ZNetScene.instance.Destroy(old.gameObject);
        var player = Instantiate(ZNetScene.instance.GetPrefab("Player"), at, rot).GetComponent<Player>();
        player.SetPlayerID(id, name);
        player.Load(new ZPackage(profile.GetArray()));
        Player.m_localPlayer = player;
        player.OnSpawned();
    }
}

// The main menu; its scene holds the menu seal and the menu camera's marker.
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private void Awake()
    {
        instance = this;
        var seal = new GameObject("Menu_Seal");
        seal.transform.SetParent(transform, false);
        seal.transform.localPosition = new Vector3(0f, 0f, 20f);
        new GameObject("Visual").AddComponent<SkinnedMeshRenderer>().transform.SetParent(seal.transform, false);
        new GameObject("CameraMarker_Main").transform.SetParent(transform, false);
    }
    public void Start() { }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
    /// <summary>
    /// Does nothing in this stub, whereas the game shakes the camera for a player near the point.
    /// </summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous) { }

    // Sits at the local player's eyes and looks where the player faces.
    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        // This gives a first-person view, unlike the game's camera, which follows the player from
        // behind.
        if (player) transform.SetPositionAndRotation(player.GetEyePoint(), player.transform.rotation);
        UpdateMouseCapture();
    }

    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.Visible = free;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; set; }
    public static void Show() => Visible = true;
}

public class PlayerController : MonoBehaviour
{
    // A screen that takes the mouse and keys is open.
    private bool InInventoryEtc() => InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || TextInput.IsVisible();
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_gpRoot;
    public Image m_gpIcon;
    public TextMeshProUGUI m_gpName, m_gpCooldown;

    private void Awake()
    {
        instance = this;
        m_gpRoot = new GameObject("GuardianPower", typeof(RectTransform)).GetComponent<RectTransform>();
        m_gpRoot.SetParent(transform, false);
        m_gpIcon = Gui.Child<Image>(m_gpRoot, "Icon");
        m_gpName = Gui.Child<TextMeshProUGUI>(m_gpRoot, "Name");
        m_gpCooldown = Gui.Child<TextMeshProUGUI>(m_gpRoot, "TimeText");
    }
}

// Builds the small UI pieces of the HUDs.
internal static class Gui
{
    internal static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertAtFront = false, bool silent = false)
    {
        // The text is only printed to standard output with its amount. Type, icon, insertAtFront
        // and silent are ignored, whereas the game shows the message on its HUD.
        if (!string.IsNullOrEmpty(text)) System.Console.WriteLine("[message] " + Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : ""));
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public int TryParameterInt(int parameterIndex, int defaultValue = 1) =>
            parameterIndex < Args.Length && int.TryParse(Args[parameterIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        public float TryParameterFloat(int parameterIndex, float defaultValue = 1f) =>
            parameterIndex < Args.Length && float.TryParse(Args[parameterIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        // A command registers itself under its name when made.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    private static bool m_cheat;

    static Terminal()
    {
        new ConsoleCommand("devcommands", "toggle cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        // Some of the game's own cheats, so a player can unlock what a vanilla boss unlocks and end a fight.
        new ConsoleCommand("setkey", "[name] set a global key", args =>
        {
            if (args.Length < 2) return;
            ZoneSystem.instance.SetGlobalKey(args[1]);
            args.Context.AddString("Setting global key " + args[1]);
        }, isCheat: true);
        new ConsoleCommand("killall", "kill nearby enemies", args =>
        {
            var me = Player.m_localPlayer;
            int n = 0;
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c.IsPlayer() || c.IsTamed() || c.IsDead() || Vector3.Distance(c.transform.position, me.transform.position) > 50f) continue;
                var hit = new HitData();
                hit.m_damage.m_damage = 1e10f;
                hit.SetAttacker(me);
                c.Damage(hit);
                n++;
            }
            args.Context.AddString($"Killed {n} monsters");
        }, isCheat: true);
        // The game's spawn cheat: the prefab in front of the player; an item comes in stacks to pick up, its level as quality.
        new ConsoleCommand("spawn", "[amount] [level] spawn something", args =>
        {
            var me = Player.m_localPlayer;
            if (args.Length < 2 || !me) return;
            var prefab = ZNetScene.instance.GetPrefab(args[1]);
            if (!prefab)
            {
                me.Message(MessageHud.MessageType.TopLeft, "Missing object " + args[1]);
                return;
            }
            int amount = Mathf.Max(1, args.TryParameterInt(2, 1)), level = args.TryParameterInt(3, 1);
            var drop = prefab.GetComponent<ItemDrop>();
            int max = drop ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
            var at = me.transform.position + me.transform.forward * 2f + Vector3.up;
            me.Message(MessageHud.MessageType.TopLeft, "Spawning object " + args[1]);
            for (int left = amount; left > 0; left -= max)
            {
                var go = Object.Instantiate(prefab, left == amount ? at : at + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
                if (go.GetComponent<ItemDrop>() is not ItemDrop item) continue;
                item.SetStack(Math.Min(left, max));
                item.m_itemData.m_quality = Mathf.Clamp(level, 1, item.m_itemData.m_shared.m_maxQuality);
            }
        }, isCheat: true);
    }

    public bool IsCheatsEnabled() => m_cheat;
    /// <summary>
    /// Output goes to standard output, whereas the game adds the line to the console window's text.
    /// </summary>
    public virtual void AddString(string text) => System.Console.WriteLine(text);

    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return false;
        }
        if (cmd.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            if (!silentFail) AddString("'" + cmd.Command + "' is a cheat command: run devcommands first.");
            return false;
        }
        cmd.RunAction(args);
        return true;
    }
}

public class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;
    private bool m_visible;
    private void Awake() => m_instance = this;
    /// <summary>
    /// Nothing sets m_visible, so this stays false, whereas the game's console reports whether its
    /// window is open.
    /// </summary>
    public static bool IsVisible() => m_instance && m_instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    private void Awake() => instance = this;
    /// <summary>
    /// This is always false, whereas the game's chat reports whether its input field has focus.
    /// </summary>
    public bool HasFocus() => false;

    // An NPC's line is printed as "name: text".
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // Offset, cull distance, ttl, topic and size are ignored, whereas the game shows the text
        // floating over the talker for a while.
        string name = talker ? talker.GetComponent<Hoverable>()?.GetHoverName() ?? Utils.GetPrefabName(talker) : "";
        System.Console.WriteLine(Localization.instance.Localize(name) + ": " + Localization.instance.Localize(text));
    }
    /// <summary>
    /// There is nothing to clear, since SetNpcText only prints.
    /// </summary>
    public void ClearNpcText(GameObject talker) { }
}

public class Menu : MonoBehaviour
{
    /// <summary>
    /// This is always false, so a pause menu never frees the cursor, whereas the game reports
    /// whether its menu is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class TextInput : MonoBehaviour
{
    /// <summary>
    /// This is always false, whereas the game reports whether its text input dialog is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Localization
{
    public static Localization instance { get; } = new();
    // The English words of the game's own tokens that the plug-in shows; other $tokens come back as they are.
    private readonly Dictionary<string, string> m_translations = new() { ["hud_ready"] = "Ready" };
    private static readonly System.Text.RegularExpressions.Regex s_token = new(@"\$([A-Za-z0-9_]+)");
    public string Localize(string text) => string.IsNullOrEmpty(text) ? text
        : s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class InventoryElement
{
    public GameObject m_go;
    public Vector2i m_pos;
    public Image m_icon;
    public Image m_equiped;
    public UITooltip m_tooltip;
    public Text m_name;
}

// A click on a cell hands it to the inventory screen, as a move-click while Ctrl is held.
public class InventoryCell : MonoBehaviour, IPointerClickHandler
{
    public InventoryGrid m_grid;
    public Vector2i m_pos;
    public void OnPointerClick(PointerEventData eventData)
    {
        var mod = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Select;
        InventoryGui.instance.OnSelectedItem(m_grid, m_grid.GetInventory().GetItemAt(m_pos.x, m_pos.y), m_pos, mod);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new();
    private int m_width;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // One element per grid cell; an equipped item's cell shows its equipped mark.
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        m_width = m_inventory.GetWidth();
        int count = m_width * m_inventory.GetHeight();
        while (m_elements.Count < count)
        {
            int i = m_elements.Count;
            var go = new GameObject("Element", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var pos = new Vector2i(i % m_width, i / m_width);
            var cell = go.AddComponent<InventoryCell>();
            cell.m_grid = this;
            cell.m_pos = pos;
            m_elements.Add(new InventoryElement { m_go = go, m_pos = pos,
                m_icon = Gui.Child<Image>(go.transform, "icon"), m_equiped = Gui.Child<Image>(go.transform, "equiped"),
                m_tooltip = go.AddComponent<UITooltip>(), m_name = Gui.Child<Text>(go.transform, "name") });
        }
        foreach (var e in m_elements) { e.m_icon.sprite = null; e.m_equiped.enabled = false; e.m_tooltip.Set("", ""); e.m_name.text = ""; }
        foreach (var item in m_inventory.GetAllItems())
        {
            var e = GetElement(item.m_gridPos.x, item.m_gridPos.y, m_width);
            if (e == null) continue;
            e.m_icon.sprite = item.GetIcon();
            e.m_equiped.enabled = item.m_equipped;
            e.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip());   // what shows while the cell is hovered
            e.m_name.text = Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "");
        }
    }

    private InventoryElement GetElement(int x, int y, int width)
    {
        int i = y * width + x;
        return i >= 0 && i < m_elements.Count ? m_elements[i] : null;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public GameObject m_inventoryRoot;
    public RectTransform m_crafting, m_recipeListRoot, m_requirementsRoot;
    public TextMeshProUGUI m_craftingStationName, m_recipeName;
    public Button m_craftButton;
    private Container m_currentContainer;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private CraftingStation m_craftStation;
    private Recipe m_selectedRecipe;
    private readonly List<GameObject> m_recipeList = new();
    private readonly List<TextMeshProUGUI> m_requirementTexts = new();

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = new GameObject("root", typeof(RectTransform));
        m_inventoryRoot.transform.SetParent(transform, false);
        // The crafting panel comes first, so a recipe shows before the inventory cell of the same item.
        m_crafting = Gui.Child<RectTransform>(m_inventoryRoot.transform, "Crafting");
        m_craftingStationName = Gui.Child<TextMeshProUGUI>(m_crafting, "StationName");
        m_recipeListRoot = Gui.Child<RectTransform>(m_crafting, "RecipeList");
        m_recipeName = Gui.Child<TextMeshProUGUI>(m_crafting, "RecipeName");
        m_requirementsRoot = Gui.Child<RectTransform>(m_crafting, "Requirements");
        m_craftButton = Gui.Child<Button>(m_crafting, "CraftButton");
        Gui.Child<TextMeshProUGUI>(m_craftButton.transform, "Text").text = "Craft";
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_crafting.gameObject.SetActive(false);
        m_playerGrid = Gui.Child<InventoryGrid>(m_inventoryRoot.transform, "PlayerGrid");
        m_containerGrid = Gui.Child<InventoryGrid>(m_inventoryRoot.transform, "ContainerGrid");
        m_inventoryRoot.SetActive(false);
    }

    public static bool IsVisible() => instance && instance.m_inventoryRoot.activeSelf;

    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_inventoryRoot.SetActive(true);
    }

    public void Hide()
    {
        SetupDragItem(null, null, 1);
        m_currentContainer = null;
        m_inventoryRoot.SetActive(false);
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player && Input.GetKeyDown(KeyCode.Tab)) { if (IsVisible()) Hide(); else Show(null); }   // the game's inventory key
        if (!IsVisible() || !player) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateCraftingPanel(player);
    }

    // Near a crafting station (and no container open) the panel lists the recipes that station makes; a clicked one
    // shows what it takes and what the player has of it.
    private void UpdateCraftingPanel(Player player)
    {
        var station = m_currentContainer ? null : CraftingStation.GetCraftingStation(player.transform.position);
        if (station != m_craftStation) SetupCrafting(station);
        m_crafting.gameObject.SetActive(station);
        if (!station) return;
        var inv = player.GetInventory();
        m_recipeName.text = m_selectedRecipe ? Localization.instance.Localize(RecipeText(m_selectedRecipe)) : "";
        for (int i = 0; i < m_requirementTexts.Count; i++)
        {
            var req = m_selectedRecipe.m_resources[i];
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            m_requirementTexts[i].text = $"{Localization.instance.Localize(name)} {inv.CountItems(name)}/{req.m_amount}";
        }
        m_craftButton.gameObject.SetActive(m_selectedRecipe);
        m_craftButton.interactable = m_selectedRecipe && HaveRequirements(inv, m_selectedRecipe);
    }

    private void SetupCrafting(CraftingStation station)
    {
        m_craftStation = station;
        foreach (var go in m_recipeList) Destroy(go);
        m_recipeList.Clear();
        SelectRecipe(null);
        if (!station) return;
        m_craftingStationName.text = Localization.instance.Localize(station.m_name);
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe || !recipe.m_enabled || !recipe.m_item || !recipe.m_craftingStation || recipe.m_craftingStation.m_name != station.m_name) continue;
            var button = Gui.Child<Button>(m_recipeListRoot, "RecipeElement");
            Gui.Child<TextMeshProUGUI>(button.transform, "name").text = Localization.instance.Localize(RecipeText(recipe));
            button.onClick.AddListener(() => SelectRecipe(recipe));
            m_recipeList.Add(button.gameObject);
        }
    }

    private static string RecipeText(Recipe recipe) => recipe.m_item.m_itemData.m_shared.m_name + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");

    private void SelectRecipe(Recipe recipe)
    {
        m_selectedRecipe = recipe;
        foreach (var text in m_requirementTexts) Destroy(text.gameObject);
        m_requirementTexts.Clear();
        if (recipe) foreach (var _ in recipe.m_resources) m_requirementTexts.Add(Gui.Child<TextMeshProUGUI>(m_requirementsRoot, "res"));
    }

    private static bool HaveRequirements(Inventory inv, Recipe recipe) =>
        recipe.m_resources.All(r => inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    private void OnCraftPressed() => DoCrafting(Player.m_localPlayer);

    // Takes the resources and adds the made item; with a resource missing, or no room for the item, nothing is made.
    private void DoCrafting(Player player)
    {
        var recipe = m_selectedRecipe;
        if (!player || !recipe) return;
        var inv = player.GetInventory();
        var made = recipe.m_item.m_itemData.Clone();
        made.m_stack = recipe.m_amount;
        if (!HaveRequirements(inv, recipe) || !inv.CanAddItem(made)) return;
        foreach (var req in recipe.m_resources) inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
    }

    // The open container's grid follows its inventory; a drag whose item has left its inventory ends.
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        if (m_dragItem != null && (m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem))) SetupDragItem(null, null, 1);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = new GameObject("DragItem", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
        Gui.Child<Image>(m_dragGo.transform, "icon").sprite = item.GetIcon();
    }

    // A click on a cell: with an item on the cursor it is put there, else the cell's item is picked up.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragGo)
        {
            grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            SetupDragItem(null, null, 1);
        }
        else if (item != null && mod == InventoryGrid.Modifier.Select) SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public float m_maxValue = 1f;
    public void SetValue(float value) => m_value = Mathf.Clamp(value, 0f, m_maxValue);
}

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public GuiBar m_healthFast, m_healthSlow, m_healthFastFriendly;
    }

    public static EnemyHud instance;
    public GameObject m_baseHud, m_baseHudBoss;
    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, HudData> m_huds = new();

    private void Awake()
    {
        instance = this;
        m_baseHud = Template("EnemyHud");
        m_baseHudBoss = Template("BossHud");
    }

    // The bar prefabs: a name and the health bars, kept inactive as templates.
    private GameObject Template(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        Gui.Child<TextMeshProUGUI>(go.transform, "Name");
        var health = new GameObject("Health", typeof(RectTransform));
        health.transform.SetParent(go.transform, false);
        foreach (var bar in new[] { "health_fast", "health_slow", "health_fast_friendly" }) Gui.Child<GuiBar>(health.transform, bar);
        go.SetActive(false);
        return go;
    }

    private void LateUpdate() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    // A bar for each living character near the local player, other than that player.
    public void UpdateHuds(Player player, float dt)
    {
        if (!player) return;
        foreach (var c in Character.GetAllCharacters())
        {
            if (!c || c == player || c.IsDead() || c.m_hideHud || m_huds.ContainsKey(c)
                || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            var gui = Instantiate(c.IsBoss() ? m_baseHudBoss : m_baseHud, transform);
            Transform bars = gui.transform.Find("Health");
            m_huds[c] = new HudData
            {
                m_character = c, m_gui = gui,
                m_name = gui.transform.Find("Name").GetComponent<TextMeshProUGUI>(),
                m_healthFast = bars.Find("health_fast").GetComponent<GuiBar>(),
                m_healthSlow = bars.Find("health_slow").GetComponent<GuiBar>(),
                m_healthFastFriendly = bars.Find("health_fast_friendly").GetComponent<GuiBar>(),
            };
        }
        foreach (var kv in m_huds.ToList())
        {
            Character c = kv.Key;
            HudData hud = kv.Value;
            if (!c || c.IsDead() || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                if (hud.m_gui) Destroy(hud.m_gui);
                m_huds.Remove(c);
                continue;
            }
            hud.m_gui.SetActive(true);
            hud.m_name.text = Localization.instance.Localize(c.GetHoverName());
            float hp = c.GetHealthPercentage();
            hud.m_healthFast.gameObject.SetActive(!c.IsTamed());
            hud.m_healthFastFriendly.gameObject.SetActive(c.IsTamed());
            hud.m_healthFast.SetValue(hp);
            hud.m_healthFastFriendly.SetValue(hp);
            hud.m_healthSlow.SetValue(hp);
        }
    }
}

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private static GameObject m_tooltip;
    private static UITooltip m_current;
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text) { m_topic = topic; m_text = text; }

    public void OnPointerEnter(PointerEventData eventData)
    {
        m_current = this;
        if (!m_tooltip)
        {
            m_tooltip = new GameObject("Tooltip", typeof(RectTransform));
            m_tooltip.transform.SetParent(transform.root, false);
            Gui.Child<TextMeshProUGUI>(m_tooltip.transform, "Text");
        }
        m_tooltip.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current != this) return;
        m_current = null;
        if (m_tooltip) m_tooltip.SetActive(false);
    }

    // The shown tooltip follows this element's text.
    private void LateUpdate()
    {
        if (m_current == this && m_tooltip)
            m_tooltip.GetComponentInChildren<TextMeshProUGUI>(true).text = Localization.instance.Localize(m_text);
    }
}

public enum WorldModifiers { Default, Combat, DeathPenalty, Resources, Raids, Portals }
public enum WorldModifierOption { Default, None, Less, More, Easy, Hard }

public static class WorldModifiersExtensions
{
    public static string GetDisplayString(this WorldModifiers modifier) => "$menu_modifier_" + modifier.ToString().ToLowerInvariant();
    public static string GetDisplayString(this WorldModifierOption option) => "$menu_modifier_" + option.ToString().ToLowerInvariant();
}

public class KeyUI : MonoBehaviour { }

public class KeySlider : KeyUI
{
    [Serializable]
    public class SliderSetting
    {
        public string m_name = "";
        public WorldModifierOption m_modifierValue;
        public List<string> m_keys = new();
    }
    public WorldModifiers m_modifier;
    public List<SliderSetting> m_settings = new();
}

public class KeyToggle : KeyUI
{
    public string m_enabledKey = "";
}

public class ServerOptionsGUI : MonoBehaviour
{
    // The world options screen is not built in the stand-in: no option rows.
    private static KeyUI[] m_modifiers = new KeyUI[0];
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public class LocationSpriteData
    {
        public string m_name = "";
        public Sprite m_icon;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.None;
    public GameObject m_largeRoot;
    public RawImage m_mapImageLarge;
    public Toggle m_publicPosition;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_exploreRadius = 100f;
    public List<LocationSpriteData> m_locationIcons = new();
    private List<PinData> m_pins = new();
    private BitArray m_explored, m_exploredOthers;

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_largeRoot = new GameObject("large", typeof(RectTransform));
        m_largeRoot.transform.SetParent(transform, false);
        m_mapImageLarge = Gui.Child<RawImage>(m_largeRoot.transform, "map");
        m_mapImageLarge.uvRect = new Rect(0f, 0f, 1f, 1f);
        var panel = new GameObject("PublicPanel", typeof(RectTransform));
        panel.transform.SetParent(m_largeRoot.transform, false);
        m_publicPosition = Gui.Child<Toggle>(panel.transform, "PublicPosition");
        Gui.Child<TextMeshProUGUI>(m_publicPosition.transform, "Label").text = "Visible to others";
        m_largeRoot.SetActive(false);
    }

    public void Start() => SetMapMode(MapMode.Small);

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        // The map key (M) opens the large map over the player and closes it again.
        if (Input.GetKeyDown(KeyCode.M))
        {
            if (m_mode == MapMode.Large) SetMapMode(MapMode.Small);
            else if (player) ShowPointOnMap(player.transform.position);
        }
        if (player) Explore(player.transform.position, m_exploreRadius);
    }

    // Marks the map pixels within radius of p as explored.
    private void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Mathf.FloorToInt(p.x / m_pixelSize + m_textureSize / 2f), cy = Mathf.FloorToInt(p.z / m_pixelSize + m_textureSize / 2f);
        for (int y = cy - r; y <= cy + r; y++)
        for (int x = cx - r; x <= cx + r; x++)
            if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                m_explored[y * m_textureSize + x] = true;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
        Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        // The pin is only kept in the list and nothing draws it, whereas the game puts the pin's
        // icon on the map.
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    // Opens the large map over that point.
    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        float span = m_textureSize * m_pixelSize;
        var uv = m_mapImageLarge.uvRect;
        m_mapImageLarge.uvRect = new Rect(point.x / span + 0.5f - uv.width / 2f, point.z / span + 0.5f - uv.height / 2f, uv.width, uv.height);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => new Vector2(v1.x - v0.x, v1.z - v0.z).magnitude;
    public static Camera GetMainCamera() => Camera.main;
}

public static class StringExtensionMethods
{
    // A fixed hash (FNV-1a), the same in every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This gives other numbers than the game's own stable hash for the same string, so a
            // hash stored by the game does not match one made here.
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}
