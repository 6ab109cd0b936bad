using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim
{
    /// <summary>
    /// The belt menu, built in code at runtime on a Jotunn woodpanel. One panel, five tabs: the Belt (three
    /// rune sockets and the trainer socket, with a live countdown under each fainted Runemon), the Bag, the
    /// Runedex, the species coming soon, and those not in the mod yet. A species' entry shows its artwork,
    /// base stats and moves; a held Runemon's summary adds its IVs, nature and XP.
    /// The configured key toggles it. Esc closes it.
    /// </summary>
    public class PokeHud : MonoBehaviour
    {
        public static ConfigEntry<KeyboardShortcut> Key;

        private const float W = 720f, H = 560f;
        private const int DexCols = 10, DexRows = 4, TotalDex = 1025, MissCols = 5, MissRows = 12;

        private GameObject _panel;
        private RectTransform _body, _tabRow;
        private float BodyH => _body.sizeDelta.y;
        // Fainted countdowns tick in place rather than rebuilding the panel.
        private readonly List<(Text, Mon)> _countdowns = new List<(Text, Mon)>();
        private Tab _tab;
        private string _summary;
        private string _dexEntry;
        private int _page, _region;
        private float _nextRefresh;
        private string _shown;
        private static PokeHud _instance;

        private static readonly (string, int, int)[] Regions =
        {
            ("Kanto", 1, 151), ("Johto", 152, 251), ("Hoenn", 252, 386), ("Sinnoh", 387, 493),
            ("Unova", 494, 649), ("Kalos", 650, 721), ("Alola", 722, 809), ("Galar", 810, 905),
            ("Paldea", 906, 1025),
        };

        private static readonly int[] HexOrder = { 0, 1, 2, 5, 4, 3 };
        private static readonly string[] StatNames = { "HP", "Atk", "Def", "SpA", "SpD", "Spe" };

        internal static readonly Color Cream = Hex("#EDE3CC"), Gold = Hex("#FFB75C"), Muted = Hex("#B8A88A");
        internal static readonly Color Dim = Hex("#7A6C5A"), Teal = Hex("#5DCAA5"), Fainted = Hex("#E24B4A");
        internal static readonly Color XpBlue = Hex("#58A6FF"), MegaViolet = Hex("#B98CFF");

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory =
            AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount =
            AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDragItem =
            AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));

        private enum Tab { Belt, Bag, Pokedex, ComingSoon, Unincluded }
        private const float SocketSize = 150f, TrainerSize = 170f, RuneZoom = 1.15f;
        private const int BagCols = 8;

        // The panel's face; Build checks it for the gender symbols.
        private static Font _font => Jotunn.Managers.GUIManager.Instance.AveriaSerifBold;

        private void Update()
        {
            var open = _panel && _panel.activeSelf;
            var me = Player.m_localPlayer;
            bool canOpen = me && !Console.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus());
            if (!canOpen) return;
            // A dead, cutscene-bound or teleporting player gets the menu closed.
            if (me.IsDead() || me.InCutscene() || me.IsTeleporting())
            {
                if (open) Show(false);
                return;
            }

            if (KeyPressed()) Show(!open);
            else if (open && Input.GetKeyDown(KeyCode.Escape)) Show(false);

            if (open)
            {
                foreach (var (text, mon) in _countdowns)
                    if (text) text.text = Healing.Countdown(mon) ?? "Fainted";
            }

            // The belt's state changes outside the menu, so poll cheaply and rebuild only when something changed.
            if (open && Time.time > _nextRefresh)
            {
                _nextRefresh = Time.time + 0.5f;
                if (Snapshot() != _shown) Refresh();
            }
        }

        /// <summary>The configured key, pressed with all its modifiers held.</summary>
        private static bool KeyPressed() => Input.GetKeyDown(Key.Value.MainKey)
                                            && Key.Value.Modifiers.All(Input.GetKey);

        // Each Runemon's state - socket, out, fainted, level, health, evolutions, forms - plus the trainer rune,
        // the belt, the dex counts and the bag, so the menu updates without being closed and reopened.
        private string Snapshot()
        {
            var box = Box.Data;
            if (box == null) return "";
            var mons = string.Join("|", box.mons.Select(m =>
                $"{m.uid}{box.party.IndexOf(m.uid)}{Party.IsOut(m)}{m.fainted}{m.reviveIn > 0}" +
                $"{m.level}{Mathf.RoundToInt(Hp(m) * 60)}{Evolution.Available(m).Count()}{Evolution.Evolving(m)}" +
                $"{m.species}{Mega.Forms(m).Count()}"));
            return mons + box.trainer + Belt.Worn() + box.seen.Count + box.caught.Count + Bag.Version;
        }

        private void Awake() => _instance = this;

        public static bool IsOpen => _instance && _instance._panel && _instance._panel.activeSelf;

        /// <summary>True while the belt or bag is showing - their cells and sockets are drag sources.</summary>
        public static bool DragTabOpen => IsOpen && (_instance._tab == Tab.Belt || _instance._tab == Tab.Bag)
                                                  && _instance._summary == null && _instance._dexEntry == null;
        public static bool BagOpen => IsOpen && _instance._tab == Tab.Bag
                                           && _instance._summary == null && _instance._dexEntry == null;
        public static void OpenSummary(string uid)
        {
            if (!_instance) return;
            _instance.Show(true);
            _instance._summary = uid;
            _instance._dexEntry = null;
            _instance.Refresh();
        }

        private void Show(bool show)
        {
            if (show && !Build()) return;
            if (!_panel) return;
            _panel.SetActive(show);
            if (show) { _summary = null; _dexEntry = null; Refresh(); InventoryForBag(); }
        }

        /// <summary>Opening the Bag tab opens your inventory too - the bag is drag-and-drop, not buttons.</summary>
        private static void InventoryForBag()
        {
            if (BagOpen && InventoryGui.instance && !InventoryGui.IsVisible())
                InventoryGui.instance.Show(null, 1);
        }

        private static Color Hex(string hex) => ItemIcons.Parse(hex, Color.magenta);

        internal static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            return r;
        }

        internal static Image Img(string name, Transform parent, Vector2 pos, Vector2 size, Color color, Sprite sprite = null)
        {
            var img = Rect(name, parent, pos, size).gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            if (sprite)
            {
                img.sprite = sprite;
                if (sprite.border != Vector4.zero) img.type = Image.Type.Sliced;
            }
            return img;
        }

        /// <summary>A rounded pill, for the type chips.</summary>
        private static Image Pill(string name, Transform parent, Vector2 pos, Vector2 size, Color color)
            => Img(name, parent, pos, size, color, ItemIcons.Rounded((int)Mathf.Min(14, size.y / 2)));

        internal static Text Txt(string text, Transform parent, Vector2 pos, float w, int size, Color color,
            TextAnchor align = TextAnchor.MiddleCenter, float h = 0)
        {
            var t = Rect("Text", parent, pos, new Vector2(w, h > 0 ? h : size * 1.6f)).gameObject.AddComponent<Text>();
            Jotunn.Managers.GUIManager.Instance.ApplyTextStyle(t, _font, color, size, bold: true);
            t.alignment = align;
            t.text = text;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        internal static T Click<T>(T g, Action left, Action right = null) where T : Graphic
        {
            g.raycastTarget = true;
            var c = g.gameObject.AddComponent<Clicks>();
            c.Left = left;
            c.Right = right;
            return g;
        }

        internal static Sprite Spr(string name) => Jotunn.Managers.GUIManager.Instance.GetSprite(name);
        internal static Image Plate(string name, Transform parent, Vector2 pos, Vector2 size, bool on = false)
            => Img(name, parent, pos, size, Color.white, Spr(on ? "button_tab_selected" : "button"));

        private static void Bar(Transform parent, Vector2 pos, float w, float h, float fill, Color color)
        {
            // A dark track with a fill swept along it from the left.
            var track = Img("Bar", parent, pos, new Vector2(w, h + 6), Color.white, Spr("skill_bkg"));
            var f = Img("Fill", track.transform, new Vector2(3, 0), new Vector2((w - 6) * Mathf.Clamp01(fill), h),
                color, Spr("bar_gradient"));
            f.rectTransform.pivot = f.rectTransform.anchorMax = f.rectTransform.anchorMin = new Vector2(0, 0.5f);
            f.enabled = fill > 0;
        }

        private static Color HpColor(float hp) => hp > 0.5f ? Teal : hp > 0.2f ? Hex("#EF9F27") : Fainted;

        /// <summary>The species' artwork in a framed tile; a black silhouette when asked for one.</summary>
        private static Image Slot(Transform parent, Vector2 pos, float size, SpeciesDef def, Color frame, bool silhouette = false)
        {
            var tile = Img("Slot", parent, pos, new Vector2(size, size), new Color(0, 0, 0, 0.5f), Spr("item_background"));
            var art = def != null ? PartyOverlay.IconFor(def) : null;
            if (art)
            {
                var icon = Img("Icon", tile.transform, Vector2.zero, new Vector2(size - 10, size - 10),
                    silhouette ? Color.black : Color.white, art);
                icon.preserveAspect = true;
            }
            Img("Frame", tile.transform, Vector2.zero, new Vector2(size, size), frame, Spr("selection_frame"));
            return tile;
        }

        internal static void Say(string text)
        {
            if (!string.IsNullOrEmpty(text)) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }

        private bool Build()
        {
            if (_panel) return true;
            if (Jotunn.Managers.GUIManager.Instance == null || !Jotunn.Managers.GUIManager.CustomGUIFront) return false;

            Mon.GenderSymbols = _font && _font.HasCharacter('♂') && _font.HasCharacter('♀');
            Jotunn.Logger.LogInfo("[Pokeheim] menu font " + (Mon.GenderSymbols ? "has" : "lacks")
                                  + " the gender symbols (" + (Mon.GenderSymbols ? "♂/♀" : "M/F") + " shown)");

            var anchor = new Vector2(1, 0.5f);
            _panel = Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(
                Jotunn.Managers.GUIManager.CustomGUIFront.transform, anchor, anchor, new Vector2(-400, 40), W, H, true);
            _panel.name = "PokeheimMenu";
            // The panel catches clicks and is tinted a little darker.
            var plate = _panel.GetComponent<Image>();
            plate.raycastTarget = true;
            plate.color = new Color(0.72f, 0.66f, 0.6f);

            float top = H / 2;
            var title = Txt("Runemons", _panel.transform, new Vector2(0, top - 30), 300, 30, Gold);
            title.font = Jotunn.Managers.GUIManager.Instance.NorseBold;
            Img("Braid", _panel.transform, new Vector2(0, top - 54), new Vector2(420, 14), Cream, Spr("BraidLineHorisontalMedium"));
            Click(Txt("X", _panel.transform, new Vector2(330, top - 28), 30, 20, Muted), () => Show(false));

            _tabRow = Rect("Tabs", _panel.transform, new Vector2(0, top - 52 - 30), new Vector2(680, 32));

            // The content box sits on the wood as an inset plaque: a dark translucent panel with a border around it.
            float plateTop = top - 102, plateBottom = -top + 20;
            var plaque = Img("Inset", _panel.transform, new Vector2(0, (plateTop + plateBottom) / 2),
                new Vector2(684, plateTop - plateBottom), new Color(0.07f, 0.05f, 0.035f, 0.88f), null);
            Img("Border", plaque.transform, Vector2.zero, plaque.rectTransform.sizeDelta,
                new Color(0.66f, 0.45f, 0.23f), Spr("panel_border_128"));
            _body = Rect("Content", plaque.transform, Vector2.zero, new Vector2(660, plateTop - plateBottom - 10));

            _panel.SetActive(false);
            return true;
        }

        private void Refresh()
        {
            var box = Box.Data;
            if (box == null || !_body) return;
            _shown = Snapshot();
            foreach (Transform c in _tabRow) Destroy(c.gameObject);
            foreach (Transform c in _body) Destroy(c.gameObject);

            int total = GameData.Species.Values.Count(d => d.InDex && d.inGame);
            int caught = GameData.Species.Values.Count(d => d.InDex && d.inGame && box.caught.Contains(d.id));
            int inMod = GameData.Species.Values.Count(d => d.InDex);
            int covered = GameData.Species.Values.Where(d => d.InDex).Select(d => d.dex).Distinct().Count();
            var tabs = new[] { (Tab.Belt, "Belt"), (Tab.Bag, "Bag"), (Tab.Pokedex, $"Runedex {caught}/{total}"),
                               (Tab.ComingSoon, $"Coming Soon {inMod - total}"),
                               (Tab.Unincluded, $"Unincluded {TotalDex - covered}") };
            float tx = -tabs.Sum(t => t.Item2.Length * 8.5f + 36) / 2;
            foreach (var (tab, label) in tabs)
            {
                bool on = tab == _tab && _summary == null && _dexEntry == null;
                float w = label.Length * 8.5f + 30;
                var b = Img("Tab", _tabRow, new Vector2(tx + w / 2, 0), new Vector2(w, 32), Color.white,
                    Spr(on ? "button_tab_selected" : "button_tab"));
                Txt(label, b.transform, Vector2.zero, w, 15, on ? Gold : Muted);
                Tab t = tab;
                Click(b, () => { _tab = t; _summary = null; _dexEntry = null; _page = 0; Refresh(); InventoryForBag(); });
                tx += w + 6;
            }

            var summarised = _summary != null ? Box.Find(_summary) : null;
            if (summarised?.Def != null) BuildSummary(summarised);
            else if (_dexEntry != null && GameData.Species.TryGetValue(_dexEntry, out var entry)) BuildDexEntry(entry);
            else if (_tab == Tab.Belt) BuildBelt();
            else if (_tab == Tab.Bag) BuildBag();
            else if (_tab == Tab.Pokedex) BuildDex(true);
            else if (_tab == Tab.ComingSoon) BuildDex(false);
            else BuildUnincluded();
        }

        private void Footer(string text)
        {
            Img("Line", _body, new Vector2(0, -BodyH / 2 + 38), new Vector2(_body.sizeDelta.x, 4), Color.white, Spr("panel_separator"));
            Txt(text, _body, new Vector2(0, -BodyH / 2 + 19), _body.sizeDelta.x, 13, Muted);
        }

        private void Pager(int pages)
        {
            if (pages <= 1) return;
            float y = -BodyH / 2 + 58;
            Click(Txt("‹", _body, new Vector2(-70, y), 40, 26, _page > 0 ? Cream : Dim), () => { _page = Mathf.Max(0, _page - 1); Refresh(); });
            Txt($"{_page + 1} / {pages}", _body, new Vector2(0, y), 100, 14, Muted);
            Click(Txt("›", _body, new Vector2(70, y), 40, 26, _page < pages - 1 ? Cream : Dim), () => { _page = Mathf.Min(pages - 1, _page + 1); Refresh(); });
        }

        // --- Belt ---

        private void BuildBelt()
        {
            _countdowns.Clear();
            var box = Box.Data;
            bool worn = Belt.Worn();

            // Three sockets in a row, each with its Runemon's name, health and status underneath,
            // and the trainer socket beside them.
            float socketY = 40;
            for (int i = 0; i < 3; i++)
            {
                var pos = new Vector2(-235 + i * SocketSize, socketY);
                var mon = Box.InSocket(i);
                int slot = i;
                var socket = Socket(pos, SocketSize, false, mon != null ? ItemIcons.Rune(mon.rune, true) : null, worn);
                // The socket takes drops, hands its rune to the cursor, and opens the summary on right-click.
                var clicks = socket.gameObject.AddComponent<SocketClicks>();
                clicks.Left = () =>
                {
                    if (!DropOnSocket(slot) & worn) StartDrag(Belt.TakeOut(slot));
                    Refresh();
                };
                clicks.Right = () =>
                {
                    var m = Box.InSocket(slot);
                    if (m != null) { _summary = m.uid; Refresh(); }
                };
                clicks.Drag = () =>
                {
                    if (worn && DragItem(InventoryGui.instance) == null) StartDrag(Belt.TakeOut(slot));
                };

                if (mon?.Def == null)
                {
                    Txt("Empty", _body, pos + new Vector2(0, -88), 140, 15, Dim);
                    continue;
                }

                bool isOut = Party.IsOut(mon);
                var icon = Slot(socket.transform, new Vector2(-53, 53), 44, mon.Def,
                    mon.fainted ? Fainted : isOut ? Teal : Dim, false);
                Click(icon,
                    () => { if (!DropOnSocket(slot))
                    { var held = Box.InSocket(slot); if (held != null) Say(Party.Toggle(held)); } Refresh(); },
                    () => { _summary = mon.uid; Refresh(); });

                Txt($"{mon.Def.name} {mon.GenderMark}  <color=#B8A88A>Lv {mon.level}</color>",
                    _body, pos + new Vector2(0, -88), 146, 15, Cream).supportRichText = true;
                float hp = mon.fainted ? 0 : Hp(mon);
                Bar(_body, pos + new Vector2(0, -108), 120, 6, hp, HpColor(hp));
                string status = mon.fainted ? Healing.Countdown(mon) ?? "Fainted" : isOut ? "Out" : "Resting";
                var st = Txt(status, _body, pos + new Vector2(0, -126), 146, 12,
                    mon.fainted ? Fainted : isOut ? Teal : Muted);
                if (mon.fainted) _countdowns.Add((st, mon));
                EvolveButtons(mon, pos + new Vector2(0, -152));
            }

            var trainerPos = new Vector2(225, socketY + 30);
            var trainer = GameData.Items.trainerRunes.runes.Find(r => r.tier == box.trainer);
            var trainerSocket = Socket(trainerPos, TrainerSize, true,
                trainer != null ? ItemIcons.TrainerRune(trainer.tier) : null, worn);
            var trainerClicks = trainerSocket.gameObject.AddComponent<SocketClicks>();
            trainerClicks.Left = () =>
            {
                if (!DropOnSocket(-1) & worn) StartDrag(Belt.TakeOutTrainer());
                Refresh();
            };
            trainerClicks.Drag = () =>
            {
                if (worn && DragItem(InventoryGui.instance) == null) StartDrag(Belt.TakeOutTrainer());
            };
            Txt(trainer?.name ?? "Warden socket", _body, trainerPos + new Vector2(0, -98), 180, 15,
                trainer != null ? Gold : Dim);
            Txt($"Level cap {Belt.LevelCap}", _body, trainerPos + new Vector2(0, -118), 180, 12, Muted);

            if (!worn) Txt(Belt.LockedText, _body, new Vector2(0, BodyH / 2 - 24), 600, 15, Fainted);
            Footer("Click a rune to pick it up, click a socket to put it in  ·  click the Runemon's icon: send out / recall  ·  right-click: summary");
        }

        // --- Bag ---

        private void BuildBag()
        {
            if (!Belt.Worn())
            {
                Txt("Your bag is locked", _body, new Vector2(0, 40), 500, 18, Cream);
                Txt("Wear a Rune Belt (right-click it) to use your sockets and bag.", _body, new Vector2(0, 12), 500, 13, Muted);
                return;
            }

            var entries = Bag.Read();
            // Plain inventory slots, drag the rune in and out like any other item.
            for (int n = 0; n < 48; n++)
            {
                var pos = new Vector2((n % BagCols - 3.5f) * 68, BodyH / 2 - 46 - (n / BagCols) * 62);
                var entry = entries[n];
                var cell = Img("Cell", _body, pos, new Vector2(58, 58), new Color(0, 0, 0, 0.5f), Spr("item_background"));
                cell.raycastTarget = true;
                var prefab = entry != null ? ObjectDB.instance.GetItemPrefab(entry.prefab) : null;
                if (prefab)
                {
                    var icon = Img("Icon", cell.transform, Vector2.zero, new Vector2(50, 50), Color.white,
                        prefab.GetComponent<ItemDrop>().m_itemData.GetIcon());
                    icon.preserveAspect = true;
                    if (entry.stack > 1) Txt($"{entry.stack}", cell.transform, new Vector2(12, -18), 30, 12, Cream, TextAnchor.MiddleRight);
                    Mon mon = entry.data != null && entry.data.TryGetValue("ph_mon", out var s)
                        ? Mon.FromJson(s) : null;
                    if (mon?.Def != null)
                        Txt($"{mon.Def.name} {mon.level}", cell.transform, new Vector2(0, 22), 60, 9, Muted);
                }
                int slot = n;
                var click = cell.gameObject.AddComponent<SocketClicks>();
                click.Left = () =>
                {
                    if (DropInBag(slot)) { }
                    else if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) Bag.Take(slot);
                    else PickUpFromBag(slot);
                    Refresh();
                };
                click.Drag = () => { if (DragItem(InventoryGui.instance) == null) PickUpFromBag(slot); };
            }
            Footer("Click a rune to pick it up, click a slot to put it in  ·  ctrl+click: move between bag and inventory");
        }

        /// <summary>Picks a bag slot's rune up onto the cursor, exactly as an inventory slot's would be.</summary>
        private static void PickUpFromBag(int slot)
        {
            var gui = InventoryGui.instance;
            var bag = Bag.Inv();
            var item = bag?.GetItemAt(slot % BagCols, slot / BagCols);
            if (!gui || item == null) return;
            InventoryForBag();
            SetupDragItem(gui, item, bag, item.m_stack);
            Jotunn.Logger.LogInfo($"[Pokeheim] bag slot {slot}: picked up {item.m_dropPrefab?.name} x{item.m_stack} "
                                  + $"(inventory open {InventoryGui.IsVisible()}, on cursor {DragItem(gui) == item})");
        }

        /// <summary>Dropped from the cursor into a bag slot: the bag takes it, or says why not.</summary>
        private bool DropInBag(int slot)
        {
            var gui = InventoryGui.instance;
            var held = gui ? DragItem(gui) : null;
            if (held == null) return false;

            // A stale drag - its inventory gone or no longer holding the item - is just cancelled.
            var from = DragInventory(gui);
            if (from == null || !from.ContainsItem(held))
            {
                SetupDragItem(gui, null, null, 1);
                return true;
            }
            if (from == Bag.Inv())
            {
                // Within the bag it is a move between its own slots.
                MoveInBag(from, held, DragAmount(gui), slot);
                SetupDragItem(gui, null, null, 1);
                return true;
            }
            string failure = Bag.Put(slot, held, from);
            if (failure == null) SetupDragItem(gui, null, null, 1);  // the bag took it
            Say(failure);
            return true;
        }

        /// <summary>
        /// Moves an item between two bag slots, swapping a different or unstackable occupant into the
        /// mover's old slot when the whole stack moves.
        /// </summary>
        private static void MoveInBag(Inventory inv, ItemDrop.ItemData item, int amount, int slot)
        {
            int gx = slot % BagCols, gy = slot / BagCols;
            var occupant = inv.GetItemAt(gx, gy);
            if (occupant == item) return;

            if (occupant != null && (occupant.m_shared.m_name != item.m_shared.m_name
                                     || occupant.m_shared.m_maxStackSize == 1) && item.m_stack == amount)
            {
                inv.RemoveItem(item);
                inv.MoveItemToThis(inv, occupant, occupant.m_stack, item.m_gridPos.x, item.m_gridPos.y);
            }
            inv.MoveItemToThis(inv, item, amount, gx, gy);
        }

        /// <summary>
        /// A socket: the socket sprite (or a drawn circle), greyed out while the belt isn't worn, with its
        /// rune drawn over it.
        /// </summary>
        private Image Socket(Vector2 pos, float size, bool trainer, Sprite rune, bool worn)
        {
            var socket = ItemIcons.Socket(trainer);
            var slot = Img("Socket", _body, pos, new Vector2(size, size),
                worn ? Color.white : new Color(0.5f, 0.5f, 0.5f), socket ?? ItemIcons.Circle(128, 6, 0));
            slot.preserveAspect = true;
            slot.raycastTarget = true;   // drag-and-drop targets this
            if (rune)
            {
                // Sized to sit inside the socket sprite's ring; the trainer's rune a little smaller.
                float art = (socket ? size / RuneZoom : size * 0.7f) * (trainer ? 0.9f : 1);
                var img = Img("Rune", slot.transform, Vector2.zero, new Vector2(art, art),
                    worn ? Color.white : new Color(0.5f, 0.5f, 0.5f), rune);
                img.preserveAspect = true;
            }
            return slot;
        }

        /// <summary>
        /// Drops the rune held on the cursor into a socket - the trainer socket for a negative slot.
        /// False when nothing is held.
        /// </summary>
        private bool DropOnSocket(int slot)
        {
            var gui = InventoryGui.instance;
            ItemDrop.ItemData held = gui ? DragItem(gui) : null;
            if (held == null) return false;

            var from = DragInventory(gui);
            if (from == null || !from.ContainsItem(held))
            {
                SetupDragItem(gui, null, null, 1);
                return true;
            }

            string failure = slot < 0 ? Belt.SocketTrainer(held, from) : Belt.SocketRune(slot, held, from);

            // An accepted rune ends the drag; a refused one stays on the cursor.
            if (failure == null) SetupDragItem(gui, null, null, 1);
            Say(failure);
            return true;
        }

        private static void StartDrag(ItemDrop.ItemData item)
        {
            var gui = InventoryGui.instance;
            var me = Player.m_localPlayer;
            if (item == null || !gui || !me) return;

            var inv = me.GetInventory();
            int amount = 1;
            if (!inv.ContainsItem(item))
            {
                amount = item.m_stack;
                string name = item.m_shared.m_name;
                item = inv.GetAllItems().Find(i => i.m_shared.m_name == name && i.m_stack >= amount);
                if (item == null) return;
            }
            SetupDragItem(gui, item, inv, amount);
        }

        private static float Hp(Mon mon)
        {
            var c = Party.Instance(mon);
            // A species that isn't loaded has no max HP: its bar shows empty.
            return c ? c.Character.GetHealthPercentage() : mon.Def != null ? mon.hp / Mathf.Max(1, mon.MaxHp) : 0f;
        }

        // --- Pokédex ---

        private void BuildDex(bool wild)
        {
            var box = Box.Data;
            var grid = GameData.Species.Values.Where(d => d.InDex && d.inGame == wild)
                .OrderBy(d => d.dex).ThenBy(d => d.IsForm).ToList();  // a form right after its own species
            int perPage = 40, pages = Mathf.Max(1, (grid.Count + perPage - 1) / perPage);
            _page = Mathf.Clamp(_page, 0, pages - 1);
            for (int n = 0; n < perPage && _page * perPage + n < grid.Count; n++)
            {
                var def = grid[_page * perPage + n];
                bool caught = box.caught.Contains(def.id);
                var pos = new Vector2((n % DexCols - (DexCols - 1) / 2.0f) * 66, BodyH / 2 - 48 - (n / DexCols) * 84);
                var tile = Slot(_body, pos, 48, def, caught ? Gold : Dim, !caught);
                Click(tile, () => { _dexEntry = def.id; Refresh(); });
                Txt($"#{def.dex:000}", _body, pos + new Vector2(0, -32), 64, 10, Dim);
                Txt(def.name, _body, pos + new Vector2(0, -45), 66, 11, caught ? Cream : Muted);
            }
            Pager(pages);
            Footer(wild
                ? $"Seen {grid.Count(d => box.seen.Contains(d.id))}  ·  caught {grid.Count(d => box.caught.Contains(d.id))} of {grid.Count}  ·  seen = met in the wild, caught = bound in a rune  ·  click one for info"
                : $"{grid.Count} in the mod but not in the game yet  ·  click one for its moves and info");
            if (grid.Count == 0) Txt("Nothing here yet.", _body, new Vector2(0, 20), 500, 15, Muted);
        }

        private void BuildDexEntry(SpeciesDef d)
        {
            bool caught = Box.Data.caught.Contains(d.id);
            float top = BodyH / 2;

            Click(Txt("‹ Back", _body, new Vector2(-_body.sizeDelta.x / 2 + 40, top - 22), 80, 14, Muted),
                () => { _dexEntry = null; Refresh(); });
            var art = new Vector2(-170, top - 115);
            Slot(_body, art, 120, d, caught ? Gold : Dim, !caught);
            Txt(d.name, _body, art + new Vector2(0, -82), 260, 22, Cream);
            Txt($"#{d.dex:000}   ·   {(caught ? "caught" : Box.Data.seen.Contains(d.id) ? "seen" : "not seen yet")}",
                _body, art + new Vector2(0, -106), 260, 13, Muted);
            TypeBadges(d, art + new Vector2(0, -130));
            var band = GameData.BandFor(d);
            string how = d.fossil ? "Revived from a fossil"
                : d.sighting != null ? "A mythical: The Master has a riddle about it"
                : !d.wild ? (d.inGame ? "Evolves from one you can find" : "Can't be found in the game yet")
                : $"Lives in the {band.biome}{(global::Pokeheim.Regions.IsWaterSpecies(d) ? " (in water)" : "")}";
            string evos = EvoText(d, null);
            Txt($"{how}\nHeight {d.height:0.#} m  ·  catch rate {d.catchRate}{(evos != "" ? "\n" + evos : "")}",
                _body, art + new Vector2(0, -200), 300, 12, Muted, TextAnchor.UpperCenter, 110);

            var at = new Vector2(150, top - 135);
            var g = Rect("Hex", _body, at, new Vector2(170, 170)).gameObject.AddComponent<HexGraph>();
            for (int i = 0; i < 6; i++) g.Values[i] = Mathf.Clamp01(d.baseStats[HexOrder[i]] / 150f);
            g.color = Teal;
            g.SetVerticesDirty();
            for (int i = 0; i < 6; i++)
            {
                int stat = HexOrder[i];
                float a = (90 - 60 * i) * Mathf.Deg2Rad;
                var labelAt = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 118;
                Txt($"{StatNames[stat]} <b>{d.baseStats[stat]}</b>", _body, labelAt, 90, 12, Cream).supportRichText = true;
            }
            Bst(d, at);
            Moves(d, null, top - 270);
        }

        /// <summary>Each type as a coloured pill with its icon and name.</summary>
        private void TypeBadges(SpeciesDef d, Vector2 at)
        {
            float offset = -(d.types.Length - 1) * 42;
            foreach (var type in d.types)
            {
                var badge = Pill("Type", _body, at + new Vector2(offset, 0), new Vector2(78, 22), ItemIcons.TypeColor(type));
                Img("Icon", badge.transform, new Vector2(-28, 0), new Vector2(18, 18), Color.white, ItemIcons.TypeIcon(type));
                Txt(type, badge.transform, new Vector2(9, 0), 60, 12, Color.white);
                offset += 84;
            }
        }

        /// <summary>A species's moves under a heading; all but damage moves show a panel on hover saying what they do.</summary>
        private void Moves(SpeciesDef d, Mon m, float my)
        {
            Txt("Moves", _body, new Vector2(150, my), 260, 13, Muted);
            foreach (var name in (d.moves ?? new string[0]).Concat(string.IsNullOrEmpty(d.special) ? new string[0] : new[] { d.special }))
            {
                if (!GameData.Moves.TryGetValue(name, out var mv)) continue;
                mv = Support.Tiered(mv, d.Bst);
                my -= 30;
                var badge = Pill("Type", _body, new Vector2(70, my), new Vector2(70, 20), ItemIcons.TypeColor(mv.type));
                Txt(mv.type, badge.transform, Vector2.zero, 70, 11, Color.white);
                string power = mv.kind == "damage" || (mv.IsSpecial && mv.power > 0)
                    ? " · " + Pretty(MoveRunner.DamageKind(mv.type)) + (mv.area ? " · Area" : "") : "";
                var entry = Txt($"{mv.name}  <color=#B8A88A>{mv.Category}{(mv.power > 0 ? " · " + mv.power : "")}{power}</color>",
                    _body, new Vector2(232, my), 234, 13, Cream, TextAnchor.MiddleLeft);
                entry.supportRichText = true;
                if (mv.kind == "damage") continue;  // its line says it all

                entry.raycastTarget = true;
                var tip = Plate("Tip", _body, new Vector2(_body.sizeDelta.x / 2 - 140, -BodyH / 2 + 48), new Vector2(270, 70));
                Txt(MoveTip(m, mv), tip.transform, Vector2.zero, 250, 12, Cream, TextAnchor.MiddleCenter, 60);
                tip.gameObject.SetActive(false);
                entry.gameObject.AddComponent<Hover>().Target = tip.gameObject;
            }
        }

        // --- Unincluded (not in this mod yet) ---

        private void BuildUnincluded()
        {
            var have = new HashSet<int>(GameData.Species.Values.Where(d => d.InDex).Select(d => d.dex));
            // One tile per region along the top, each as wide as its name.
            float rowLeft = -_body.sizeDelta.x / 2 + 4;  // just inside the content box
            for (int i = 0; i < Regions.Length; i++)
            {
                var (name, from, to) = Regions[i];
                int missing = Enumerable.Range(from, to - from + 1).Count(n => !have.Contains(n));
                bool on = i == _region;
                float w = name.Length * 7.5f + 18;
                var tile = Plate("Region", _body, new Vector2(rowLeft + w / 2, BodyH / 2 - 16), new Vector2(w, 26), on);
                Txt(name, tile.transform, Vector2.zero, w, 12, on ? Gold : missing == 0 ? Teal : Muted);
                int pick = i;
                Click(tile, () => { _region = pick; _page = 0; Refresh(); });
                rowLeft += w + 4;
            }

            var (region, first, last) = Regions[_region];
            var missingInRegion = Enumerable.Range(first, last - first + 1).Where(n => !have.Contains(n)).ToList();
            const int perPage = 60;  // five 12-row columns
            int pages = Mathf.Max(1, (missingInRegion.Count + perPage - 1) / perPage);
            _page = Mathf.Clamp(_page, 0, pages - 1);
            if (missingInRegion.Count == 0)
                Txt($"Every {region} Runemon is in the mod.", _body, new Vector2(0, 20), 500, 15, Teal);
            for (int n = 0; n < perPage && _page * perPage + n < missingInRegion.Count; n++)
            {
                int dex = missingInRegion[_page * perPage + n];
                string name = dex - 1 < GameData.DexNames.Count ? Pretty(GameData.DexNames[dex - 1]) : "?";
                var pos = new Vector2((n / MissRows - (MissCols - 1) / 2.0f) * 128, BodyH / 2 - 52 - (n % MissRows) * 22);
                Txt($"<color=#7A6C5A>#{dex:000}</color> {name}", _body, pos, 126, 12, Cream, TextAnchor.MiddleLeft).supportRichText = true;
            }
            Pager(pages);
            Footer($"{region} #{first:000}-#{last:000}  ·  {missingInRegion.Count} not in the mod yet  ·  {TotalDex - have.Count} in all");
        }

        private static string Pretty(string apiName) => string.Join(" ",
            apiName.Split('-').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p.Substring(1)));

        // --- Summary ---

        private void BuildSummary(Mon m)
        {
            var d = m.Def;
            var box = Box.Data;
            bool inSocket = box.party.Contains(m.uid);
            bool isOut = Party.IsOut(m);
            float top = BodyH / 2;

            Click(Txt("‹ Back", _body, new Vector2(-_body.sizeDelta.x / 2 + 40, top - 22), 80, 14, Muted),
                () => { _summary = null; Refresh(); });

            // Left: the picture and the identity.
            var art = new Vector2(-170, top - 115);
            Slot(_body, art, 120, d, m.fainted ? Fainted : isOut ? Teal : Dim);
            Txt($"{d.name} {m.GenderMark}", _body, art + new Vector2(0, -82), 260, 22, Cream).supportRichText = true;
            Txt($"Lv {m.level}   ·   {m.nature}   ·   #{d.dex:000}", _body, art + new Vector2(0, -106), 260, 13, Muted);
            TypeBadges(d, art + new Vector2(0, -130));

            // Health and experience bars.
            float hp = m.fainted ? 0 : Hp(m);
            Txt($"HP {Mathf.CeilToInt(hp * m.MaxHp)} / {m.MaxHp}", _body, art + new Vector2(-50, -158), 160, 12, Muted, TextAnchor.MiddleLeft);
            Bar(_body, art + new Vector2(0, -174), 200, 6, hp, HpColor(hp));

            int cur = Stats.XpForLevel(d.growthRate, m.level), next = Stats.XpForLevel(d.growthRate, m.level + 1);
            bool maxed = m.level >= Stats.MaxLevel;
            Txt(maxed ? "XP  max level" : $"XP  {next - m.xp} to Lv {m.level + 1}", _body, art + new Vector2(-50, -190), 160, 12, Muted, TextAnchor.MiddleLeft);
            Bar(_body, art + new Vector2(0, -206), 200, 4, maxed ? 1 : (m.xp - cur) / (float)Mathf.Max(1, next - cur), XpBlue);

            var evos = EvoText(d, m);
            Txt(evos, _body, art + new Vector2(0, -248), 300, 11, Muted, TextAnchor.UpperCenter, 60).supportRichText = true;

            // Right: the base-stat hexagon, with each stat, its nature colour and IV around it.
            var at = new Vector2(150, top - 135);
            var g = Rect("Hex", _body, at, new Vector2(170, 170)).gameObject.AddComponent<HexGraph>();
            for (int i = 0; i < 6; i++) g.Values[i] = Mathf.Clamp01(d.baseStats[HexOrder[i]] / 150f);
            g.color = Teal;
            g.SetVerticesDirty();
            for (int i = 0; i < 6; i++)
            {
                int stat = HexOrder[i];
                float a = (90 - 60 * i) * Mathf.Deg2Rad;
                var labelAt = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 118;
                int nat = Stats.NatureEffect(m.nature, stat);
                string colour = nat > 0 ? "<color=#FF7B6B>" + StatNames[stat] + "</color>"
                    : nat < 0 ? "<color=#6BA8FF>" + StatNames[stat] + "</color>" : StatNames[stat];
                Txt($"{colour} <b>{m.Stat(stat)}</b>\n<color=#7A6C5A>IV {m.ivs[stat]}</color>",
                    _body, labelAt, 90, 12, Cream, TextAnchor.MiddleCenter, 34).supportRichText = true;
            }
            Bst(d, at);

            Moves(d, m, top - 270);

            float by = -BodyH / 2 + 30;
            // Send out or recall, for a Runemon in a socket.
            if (inSocket) Action(m.fainted ? "Fainted" : isOut ? "Recall" : "Send out", new Vector2(0, by),
                () => { Say(Party.Toggle(m)); Refresh(); });
            if (inSocket) EvolveButtons(m, new Vector2(170, by));
        }

        /// <summary>Up to three Evolve buttons and up to two Mega buttons for one Runemon, stacked downwards.</summary>
        private void EvolveButtons(Mon m, Vector2 pos)
        {
            if (Evolution.Evolving(m))
            {
                Txt("Evolving...", _body, pos, 146, 13, XpBlue);
                return;
            }
            foreach (var evo in Evolution.Available(m).Take(3))
            {
                var b = Plate("Evolve", _body, pos, new Vector2(146, 26));
                Txt($"Evolve → {Evolution.TargetName(evo)}", b.transform, Vector2.zero, 146, 12, XpBlue);
                Click(b, () => { string failure = Evolution.Start(m, evo); Say(failure);
                    if (failure == null) Show(false); else Refresh(); });
                pos.y -= 28;
            }
            // A mega form offers to turn back; otherwise up to two forms are offered.
            var forms = m.Def?.IsMega == true ? new SpeciesDef[] { null } : Mega.Forms(m).Take(2).ToArray();
            foreach (var form in forms)
            {
                var b = Plate("Mega", _body, pos, new Vector2(146, 26));
                Txt(form == null ? "Turn back" : $"→ {form.name}", b.transform, Vector2.zero, 146, 12, MegaViolet);
                Click(b, () => { string failure = Mega.Start(m, form); Say(failure);
                    if (failure == null) Show(false); else Refresh(); });
                pos.y -= 28;
            }
        }

        /// <summary>What the species evolves into, limited to species in the data files.</summary>
        private static string EvoText(SpeciesDef d, Mon m)
        {
            var lines = d.evolutions.Where(e => GameData.Species.ContainsKey(e.to))
                .Select(e =>
                {
                    string name = Evolution.TargetName(e) + " " + Evolution.Describe(e);
                    // Blue when this Runemon could take it right now.
                    return m != null && Evolution.Blocker(m, e) == null ? "<color=#58A6FF>" + name + "</color>" : name;
                }).ToList();
            return lines.Count == 0 ? ""
                : lines.Count == 1 ? "Evolves into " + lines[0]
                : "Evolves into:\n" + string.Join("\n", lines);
        }

        private void Bst(SpeciesDef d, Vector2 center)
            => Txt($"<color=#7A6C5A>BST</color>\n<b>{d.Bst}</b>", _body, center, 60, 13, Cream, TextAnchor.MiddleCenter, 36).supportRichText = true;

        // --- The move panel's wording ---

        private static string MoveTip(Mon m, MoveDef mv)
        {
            if (mv.IsSpecial) return Special.Tip(mv, withKey: true);
            if (mv.kind == "stance") return Stance.Tip(mv, withKey: true);
            return Support.Tip(mv, m != null ? Support.Strength(m) : Support.Best, m == null);
        }

        private static string StatusName(string s) =>
            s == "fire" ? "Burns it" : s == "lightning" ? "Shocks it" : s == "poison" ? "Poisons it" : s == "frost" ? "Freezes it" : s;

        private void Action(string label, Vector2 pos, Action onClick)
        {
            var b = Plate("Action", _body, pos, new Vector2(124, 34));
            Txt(label, b.transform, Vector2.zero, 124, 14, Cream);
            Click(b, onClick);
        }
    }
}
