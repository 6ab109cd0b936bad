/*
 * Builds the Master, an NPC trader cloned from the player prefab, and replaces his trade window
 * with a hand-built canvas panel. The panel sells evolution items and mega stones for coins,
 * revives fossils, and lists legendary altars and the riddles of the mythicals. Harmony prefixes
 * on Trader.Interact, Update, RandomTalk and Say check for a MasterNpc component. For him,
 * interaction opens MasterHud and his speech goes through Master.Say; other traders run as usual.
 * Master.Register must run before vanilla prefabs are available, because Build hooks that event.
 * At runtime MasterNpc turns, dresses, greets and spawns companions through MasterDecor, whose
 * Decor components drive their animators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim
{
    // The Master's window: a hand-built canvas panel with tabs for items, stones, shrines and mythicals.
    public class MasterHud : MonoBehaviour
    {
        /// <summary>
        /// Panel size in canvas units; the title, close button, tab row and inset are all placed
        /// from these half-widths and half-heights.
        /// </summary>
        const float W = 720f, H = 560f;
        /// <summary>
        /// Metres between player and Master beyond which Update closes the window.
        /// </summary>
        const float CloseDistance = 5f;
        /// <summary>
        /// Items fill a column first: shown / Rows picks the column and shown % Rows the line, so a
        /// page holds 2 × 8 = 16 entries.
        /// </summary>
        const int Cols = 2, Rows = 8;
        const int MythsPerPage = 5;

        /// <summary>
        /// Maps world global keys to boss display names. Snapshot polls every key here, so a boss
        /// falling redraws the window. Lock texts use the name, or the raw key when a key is
        /// missing.
        /// </summary>
        static readonly Dictionary<string, string> Bosses = new()
        {
            { "defeated_eikthyr", "Eikthyr" }, { "defeated_gdking", "The Elder" },
            { "defeated_bonemass", "Bonemass" }, { "defeated_dragon", "Moder" },
            { "defeated_goblinking", "Yagluth" }, { "defeated_queen", "The Queen" },
            { "defeated_fader", "Fader" },
        };
        enum Tab { Items, Stones, Shrines, Mythicals }

        /// <summary>
        /// The single live window. It is set in Awake, so Open and IsOpen do nothing until a
        /// MasterHud component exists in the scene.
        /// </summary>
        static MasterHud _instance;
        GameObject _panel;
        RectTransform _body;
        RectTransform _tabRow;
        Trader _trader;
        Tab _tab;
        int _page;
        /// <summary>
        /// Time.time of the next snapshot check in Update.
        /// </summary>
        float _nextRefresh;
        /// <summary>
        /// Snapshot string taken when the window was last drawn; Update compares against it to
        /// decide whether to rebuild.
        /// </summary>
        string _shown;

        /// <summary>
        /// False when there is no instance, when the panel has not been built yet, or when the
        /// panel is hidden. MasterNpc reads this to hold back idle talk.
        /// </summary>
        public static bool IsOpen => (_instance && _instance._panel && _instance._panel.activeSelf);

        void Awake() => _instance = this;

        public static void Open(Trader trader)
        {
            // Returns silently if there is no instance or the GUI canvas is not ready yet. Build
            // returns true at once once the panel exists, so a later call can succeed.
            if (!_instance || !_instance.Build()) return;
            _instance._trader = trader;
            // Each opening starts on the items tab, page 0, whatever was shown before.
            _instance._tab = Tab.Items;
            _instance._page = 0;
            _instance._panel.SetActive(true);
            _instance.Refresh();
            Jotunn.Logger.LogInfo("[Pokeheim] The Master's window opened");
        }

        void Close()
        {
            // The panel is only hidden, not destroyed, so the next Open reuses it; dropping the
            // trader makes Update's checks close it again if it is reactivated.
            if (_panel) _panel.SetActive(false);
            _trader = null;
        }

        void Update()
        {
            if (!IsOpen) return;
            var player = Player.m_localPlayer;
            // Any of these ends the session: no local player, trader gone, death, cutscene,
            // teleport, or walking more than CloseDistance away.
            if (!player || !_trader || player.IsDead() || player.InCutscene() || player.IsTeleporting()
                || Vector3.Distance(player.transform.position, _trader.transform.position) > CloseDistance)
            {
                Close();
                return;
            }
            // While the console or chat has focus, Escape belongs to them, and the periodic
            // refresh is skipped too.
            if (Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus())) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            // Check a couple of times a second whether coins, fossils, bosses or catches changed.
            if (Time.time > _nextRefresh)
            {
                // At most one snapshot every half second; the panel is rebuilt only when the
                // string differs from the one drawn.
                _nextRefresh = Time.time + 0.5f;
                if (Snapshot() != _shown) Refresh();
            }
        }

        /// <summary>
        /// Folds every input the window depends on into one string: coin count, whether a fossil is
        /// held, each boss key and each mythical's caught flag. An example shape is
        /// "120|True|True,False,...|False,True". With no player it returns "".
        /// </summary>
        static string Snapshot()
        {
            var player = Player.m_localPlayer;
            if (!player) return "";
            return Coins(player) + "|" + (Master.FirstFossil(player) != null)
                + "|" + string.Join(",", Bosses.Keys.Select(k => ZoneSystem.instance.GetGlobalKey(k)))
                + "|" + string.Join(",", Sightings.Mythicals.Select(d => Sightings.Caught(d)));
        }

        /// <summary>
        /// Null when ObjectDB has no "Coins" prefab or it carries no ItemDrop.
        /// </summary>
        static ItemDrop CoinPrefab => ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();

        static int Coins(Player player)
        {
            var coin = CoinPrefab;
            // Counts inventory items by the coin's shared name; 0 when no coin prefab is found.
            return coin ? player.GetInventory().CountItems(coin.m_itemData.m_shared.m_name) : 0;
        }

        bool Build()
        {
            // Build runs once; later calls just report success.
            if (_panel) return true;
            // Fails until Jotunn's GUIManager and its front canvas exist, which lets Open try
            // again later.
            if (GUIManager.Instance == null || !GUIManager.CustomGUIFront) return false;

            var mid = new Vector2(0.5f, 0.5f);
            _panel = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform, mid, mid, Vector2.zero, W, H, true);
            _panel.name = "PokeheimMaster";
            var panelImage = _panel.GetComponent<Image>();
            panelImage.raycastTarget = true;
            panelImage.color = new Color(0.72f, 0.66f, 0.6f);

            // top = 560 / 2 − 30 = 250. The title sits there, the braid 24 below at 226, and the
            // close X at x = 720 / 2 − 30 = 330.
            float top = H / 2f - 30f;
            var title = PokeHud.Txt(GameData.Items.master.name, _panel.transform,
                new Vector2(0, top), 300f, 30, PokeHud.Gold);
            title.font = GUIManager.Instance.NorseBold;
            var braid = PokeHud.Spr("BraidLineHorisontalMedium");
            PokeHud.Img("Braid", _panel.transform, new Vector2(0, top - 24f),
                new Vector2(420f, 14f), PokeHud.Cream, braid);
            PokeHud.Click(PokeHud.Txt("X", _panel.transform, new Vector2(W / 2f - 30f, top + 2f),
                30f, 20, PokeHud.Muted), Close);

            const float TabsH = 32f;
            // The tab row is centred at y = 250 − 52 = 198. Refresh fills it and clears it each
            // time.
            _tabRow = PokeHud.Rect("Tabs", _panel.transform, new Vector2(0, top - 52f), new Vector2(W - 40f, TabsH));

            // Inset panel under the tabs for the item grid or the codex text.
            float insetTop = top - 52f - TabsH / 2f - 4f;
            // insetTop = 250 − 52 − 16 − 4 = 178 and insetBottom = −260. The inset is therefore
            // 438 tall, centred at y = −41, and 684 wide.
            float insetBottom = -H / 2f + 20f;
            var inset = PokeHud.Img("Inset", _panel.transform,
                new Vector2(0, (insetTop + insetBottom) / 2f), new Vector2(W - 36f, insetTop - insetBottom),
                new Color(0.07f, 0.05f, 0.035f, 0.88f));
            PokeHud.Img("Border", inset.transform, Vector2.zero, inset.rectTransform.sizeDelta,
                new Color(0.66f, 0.45f, 0.23f), PokeHud.Spr("panel_border_128"));
            // _body is the container every tab draws into: 720 − 60 = 660 wide and 438 − 10 = 428
            // tall. Layout code reads these sizes back through sizeDelta.
            _body = PokeHud.Rect("Content", inset.transform, Vector2.zero,
                new Vector2(W - 60f, insetTop - insetBottom - 10f));
            // Built hidden; Open activates it after setting the trader and tab.
            _panel.SetActive(false);
            return true;
        }

        void Refresh()
        {
            if (!_body) return;
            // The snapshot is taken before drawing, so Update compares against exactly the state
            // this pass shows.
            _shown = Snapshot();
            // Everything is torn down and rebuilt on each refresh. Tab plates and body contents
            // keep no state between draws.
            foreach (Transform child in _tabRow) Destroy(child.gameObject);
            foreach (Transform child in _body) Destroy(child.gameObject);

            var tabs = new[] { (Tab.Items, "Evolution items"), (Tab.Stones, "Mega Stones"),
                               (Tab.Shrines, "Legendary shrines"), (Tab.Mythicals, "Mythicals") };
            // Starts at minus half the total row width, centring the tabs. Each tab steps by its
            // width plus 6, that is length × 8.5 + 36, matching the sum. For example, "Mythicals"
            // (9 characters) is 106.5 wide and advances 112.5.
            float tx = -tabs.Sum(t => t.Item2.Length * 8.5f + 36f) / 2f;
            foreach (var (tab, name) in tabs)
            {
                bool selected = tab == _tab;
                float width = name.Length * 8.5f + 30f;
                var plate = PokeHud.Img("Tab", _tabRow, new Vector2(tx + width / 2f, 0),
                    new Vector2(width, 32f), Color.white,
                    PokeHud.Spr(selected ? "button_tab_selected" : "button_tab"));
                PokeHud.Txt(name, plate.transform, Vector2.zero, width, 15, selected ? PokeHud.Gold : PokeHud.Muted);
                // Switching tabs goes back to page 0, because the new list may have fewer pages.
                PokeHud.Click(plate, () => { _tab = tab; _page = 0; Refresh(); });
                tx += width + 6f;
            }

            // Evolution items and mega stones share BuildItems by being projected onto the same
            // (name, price, unlock, prefab) tuple. Any tab other than the first three draws the
            // mythicals.
            if (_tab == Tab.Items)
                BuildItems(GameData.Items.evoItems.Select(e => (e.name, e.price, e.unlock, GameData.EvoItemId(e.id))));
            else if (_tab == Tab.Stones)
                BuildItems(GameData.Items.megaStones.Select(m => (m.name, m.price, m.unlock, GameData.MegaStoneId(m.id))));
            else if (_tab == Tab.Shrines)
                BuildShrines();
            else
                BuildMythicals();
        }

        /// <summary>The things for sale, each with its icon, name, price and a Buy button that lights up when affordable.</summary>
        void BuildItems(IEnumerable<(string name, int price, string unlock, string prefab)> forSale)
        {
            // Rows priced at 0 or less, and rows whose prefab is missing from ObjectDB or has no
            // ItemDrop, are dropped before paging. They are never shown or counted.
            var player = Player.m_localPlayer;
            if (!player) return;
            const int perPage = Cols * Rows;
            float width = _body.sizeDelta.x, height = _body.sizeDelta.y;
            var items = forSale
                .Where(e => e.price > 0)
                .Select(e => (row: e, drop: ObjectDB.instance.GetItemPrefab(e.prefab)?.GetComponent<ItemDrop>()))
                .Where(i => i.drop)
                .ToList();
            int coins = Coins(player);
            // Ceiling division with a floor of one page. For example, 17 items give (17 + 15) / 16
            // = 2 pages, and 0 items still give 1.
            int pages = Mathf.Max(1, (items.Count + perPage - 1) / perPage);
            // Clamping keeps _page valid after the list shrinks, for example after a refresh.
            _page = Mathf.Clamp(_page, 0, pages - 1);

            float colW = width / Cols, rowH = 40f, top = height / 2f - 26f;
            int shown = 0;
            foreach (var (row, drop) in items.Skip(_page * perPage).Take(perPage))
            {
                int col = shown / Rows, line = shown % Rows;
                shown++;
                float x = -width / 2f + colW * (col + 0.5f);
                float y = top - line * rowH;
                // An empty unlock key means the item is always for sale; otherwise the world must
                // hold that global key.
                bool unlocked = string.IsNullOrEmpty(row.unlock) || ZoneSystem.instance.GetGlobalKey(row.unlock);
                bool affordable = coins >= row.price;

                var slot = PokeHud.Img("Slot", _body, new Vector2(x - colW / 2f + 26f, y),
                    new Vector2(36f, 36f), new Color(0, 0, 0, 0.5f), PokeHud.Spr("item_background"));
                var icon = PokeHud.Img("Icon", slot.transform, Vector2.zero, new Vector2(30f, 30f),
                    unlocked ? Color.white : new Color(1f, 1f, 1f, 0.3f), drop.m_itemData.GetIcon());
                icon.preserveAspect = true;

                float textX = x - colW / 2f + 52f;
                // The text column runs from 52 past the cell's left edge to 74 before its right
                // edge, leaving room for the icon and the Buy button.
                float textW = colW - 52f - 74f;
                PokeHud.Txt(row.name, _body, new Vector2(textX + textW / 2f, y + 8f), textW, 14,
                    unlocked ? PokeHud.Cream : PokeHud.Dim, TextAnchor.MiddleLeft);
                // Locked rows show the boss behind the key instead of a price.
                string cost = unlocked ? row.price + " coins"
                    : "Unlocks after " + (Bosses.GetValueOrDefault(row.unlock) ?? row.unlock);
                PokeHud.Txt(cost, _body, new Vector2(textX + textW / 2f, y - 9f), textW, 12,
                    unlocked ? (affordable ? PokeHud.Gold : PokeHud.Fainted) : PokeHud.Dim,
                    TextAnchor.MiddleLeft);
                // Locked rows get no Buy button at all. Unaffordable ones get a greyed button that
                // stays clickable, because Buy checks the coins again.
                if (!unlocked) continue;

                var buy = PokeHud.Plate("Buy", _body, new Vector2(x + colW / 2f - 40f, y), new Vector2(64f, 30f));
                buy.color = affordable ? Color.white : new Color(0.6f, 0.6f, 0.6f);
                PokeHud.Txt("Buy", buy.transform, Vector2.zero, 64f, 14,
                    affordable ? PokeHud.Cream : PokeHud.Dim);
                // Captures the row and prefab for this cell, so the click buys exactly what the
                // cell shows.
                PokeHud.Click(buy, () => Buy(row.name, row.price, drop));
            }

            if (pages > 1)
            {
                // The pager sits at y = −214 + 82 = −132, just above the footer separator at −156.
                // It appears only when there are two or more pages.
                float pageY = -height / 2f + 82f;
                PokeHud.Click(PokeHud.Txt("‹", _body, new Vector2(-70f, pageY), 40f, 26,
                    _page > 0 ? PokeHud.Cream : PokeHud.Dim), () => { _page = Mathf.Max(0, _page - 1); Refresh(); });
                PokeHud.Txt($"{_page + 1} / {pages}", _body, new Vector2(0, pageY), 100f, 14, PokeHud.Muted);
                PokeHud.Click(PokeHud.Txt("›", _body, new Vector2(70f, pageY), 40f, 26,
                    _page < pages - 1 ? PokeHud.Cream : PokeHud.Dim), () => { _page = Mathf.Min(pages - 1, _page + 1); Refresh(); });
            }

            // Footer: your coins and Revive.
            PokeHud.Img("Line", _body, new Vector2(0, -height / 2f + 58f), new Vector2(width, 4f),
                Color.white, PokeHud.Spr("panel_separator"));
            // The footer is drawn on every page, whatever the paging.
            PokeHud.Txt($"Your coins: {coins}", _body, new Vector2(-width / 4f, -height / 2f + 28f),
                width / 2f - 20f, 15, PokeHud.Gold, TextAnchor.MiddleLeft);
            var fossil = Master.FirstFossil(player);
            var revive = PokeHud.Plate("Revive", _body, new Vector2(width / 2f - 110f, -height / 2f + 28f), new Vector2(200f, 34f));
            revive.color = fossil != null ? Color.white : new Color(0.6f, 0.6f, 0.6f);
            PokeHud.Txt(fossil != null ? "Revive " + Localization.instance.Localize(fossil.m_shared.m_name)
                : "No fossil to revive", revive.transform, Vector2.zero, 196f, 14,
                fossil != null ? PokeHud.Cream : PokeHud.Dim);
            // The fossil is looked up again at click time, so the click revives whatever fossil is
            // first then. Refresh redraws the coin count and the button.
            if (fossil != null) PokeHud.Click(revive, () => { Master.Revive(_trader, player, Master.FirstFossil(player)); Refresh(); });
        }

        /// <summary>
        /// The order matters: coins are checked, the item is added, and coins are removed only
        /// after the add succeeds. A full inventory therefore costs nothing.
        /// </summary>
        void Buy(string name, int price, ItemDrop drop)
        {
            var player = Player.m_localPlayer;
            var coin = CoinPrefab;
            if (!player || !coin) return;
            if (Coins(player) < price)
            {
                PokeHud.Say($"Not enough coins ({price} needed)");
                return;
            }

            var inv = player.GetInventory();
            // The new item carries the same cheat flag the inventory reports for coins.
            bool cheat = inv.ItemCheated(coin.m_itemData.m_shared.m_name);
            // One item of the prefab, with its quality and variant; AddItem returns null when
            // there is no room.
            var added = inv.AddItem(drop.name, 1, drop.m_itemData.m_quality, drop.m_itemData.m_variant, 0L, "", cheat);
            if (added == null)
            {
                PokeHud.Say("$inventory_full");
                return;
            }

            inv.RemoveItem(coin.m_itemData.m_shared.m_name, price);
            player.ShowPickupMessage(drop.m_itemData, 1);
            if (_trader) Master.Say(_trader, GameData.Items.master.buy);
            Jotunn.Logger.LogInfo($"[Pokeheim] bought {name} from The Master for {price} coins ({player.GetPlayerName()})");
            // Redraws so the coin count and affordability colours match the new balance.
            Refresh();
        }

        /// <summary>Lists the legendary altars; unlocked ones can be pinned on the map or unpinned.</summary>
        void BuildShrines()
        {
            // Asks Altars for pin state and registers Refresh as the callback. The list redraws
            // when pins arrive or are toggled.
            Altars.AskForPins();
            Altars.PinsChanged = Refresh;

            float height = _body.sizeDelta.y;
            PokeHud.Txt("Legendary altars", _body, new Vector2(0, height / 2f - 26f),
                _body.sizeDelta.x, 26, PokeHud.Gold);
            var zs = ZoneSystem.instance;
            // Keeps altars whose tier resolves. Altars with prerequisites ("after") appear only
            // once their tier's key is set. Order is tier position, then altars without
            // prerequisites first, then original index.
            var shown = Altars.All.Select((a, i) => (altar: a, index: i, tier: Legendary.Tier(a.tier)))
                .Where(x => x.tier != null && (x.altar.after.Length == 0 || (zs && zs.GetGlobalKey(x.tier.key))))
                .OrderBy(x => GameData.Items.legendaryTiers.IndexOf(x.tier)).ThenBy(x => x.altar.after.Length)
                .ThenBy(x => x.index).ToList();
            // Rows start at 214 − 66 = 148 and step down 26 each; this tab has no paging.
            float y = height / 2f - 66f;
            foreach (var (altar, _, tier) in shown)
            {
                if (Altars.Unlocked(altar))
                {
                    string status = Altars.IsPinned(altar) ? "pinned on your map, click to remove" : "click to pin on your map";
                    PokeHud.Click(PokeHud.Txt(altar.title + ": " + status, _body, new Vector2(0, y),
                        _body.sizeDelta.x - 80f, 15, PokeHud.Cream), () => Altars.TogglePin(altar));
                }
                else
                {
                    // A prerequisite altar whose tier key is already set is waiting on the other
                    // altars. Otherwise the text names the boss for the tier key, or the tier's
                    // own boss text when Bosses lacks the key.
                    string unlocks =
                        altar.after.Length > 0 && zs && zs.GetGlobalKey(tier.key) ? "a legendary of every other altar is won"
                        : (Bosses.TryGetValue(tier.key, out var boss) ? boss
                        : tier.boss) + " falls";
                    PokeHud.Txt(altar.title + ": the stone sleeps until " + unlocks, _body,
                        new Vector2(0, y), _body.sizeDelta.x - 80f, 15, PokeHud.Dim);
                }
                y -= 26f;
            }
        }

        /// <summary>The codex of mythicals: each one's riddle, sealed until its boss falls, marked once caught.</summary>
        void BuildMythicals()
        {
            float width = _body.sizeDelta.x, height = _body.sizeDelta.y;
            float lineH = 68f, top = height / 2f - 40f;
            // false sorts before true, so ordinary mythicals come first and those gated on the
            // others last. Within each group the order is by biome tier, then dex number.
            var all = Sightings.Mythicals
                .OrderBy(d => d.sighting.afterOthers).ThenBy(d => GameData.Tier(d.sighting.biome)).ThenBy(d => d.dex)
                .ToList();
            // The number of mythicals not gated on the others, quoted in the seal text of the
            // gated ones.
            int others = all.Count(d => !d.sighting.afterOthers);
            // Ceiling division, for example 12 mythicals give (12 + 4) / 5 = 3 pages.
            int pages = Mathf.Max(1, (all.Count + MythsPerPage - 1) / MythsPerPage);
            _page = Mathf.Clamp(_page, 0, pages - 1);

            int line = 0;
            foreach (var def in all.Skip(_page * MythsPerPage).Take(MythsPerPage))
            {
                var s = def.sighting;
                float y = top - line++ * lineH;
                float textX = -width / 2f + 20f;
                float textW = width - 40f;
                bool caught = Sightings.Caught(def);
                // Caught always reveals. A gated mythical is revealed only when every non-gated
                // one is caught. Any other mythical is revealed when it has no boss or its boss
                // key is set.
                bool revealed = caught || (s.afterOthers ? all.All(o => o == def || o.sighting.afterOthers || Sightings.Caught(o))
                    : s.boss == null || ZoneSystem.instance.GetGlobalKey(s.boss));
                // The number comes from the position in the whole ordered list, not on the page.
                // The first entry on page 2 is therefore "Riddle VI".
                string numeral = "Riddle " + Roman(all.IndexOf(def) + 1);
                if (!revealed)
                {
                    PokeHud.Txt(numeral + "  <i>(sealed)</i>", _body, new Vector2(textX + textW / 2f, y + 12f),
                        textW, 16, PokeHud.Dim, TextAnchor.MiddleLeft).supportRichText = true;
                    string seal = s.afterOthers ? $"Catch the other {others} mythicals"
                        : "Defeat " + (Bosses.GetValueOrDefault(s.boss) ?? "the boss of " + BiomeName(s.biome));
                    PokeHud.Txt(seal + " to read this riddle.", _body, new Vector2(textX + textW / 2f, y - 8f),
                        textW, 13, PokeHud.Dim, TextAnchor.MiddleLeft);
                }
                else
                {
                    PokeHud.Txt(numeral, _body, new Vector2(textX + textW / 2f, y + 18f), textW, 16, PokeHud.Cream, TextAnchor.MiddleLeft);
                    if (caught)
                        PokeHud.Txt(def.name + "  <color=#E8C060>Caught</color>", _body,
                            new Vector2(textX + textW / 2f, y + 18f), textW, 14, PokeHud.Muted, TextAnchor.MiddleRight)
                            .supportRichText = true;
                    PokeHud.Txt("<i>“" + s.hint + "”</i>", _body, new Vector2(textX + textW / 2f + 12f, y - 6f),
                        textW - 24f, 13, PokeHud.Muted, TextAnchor.UpperLeft, 34f).supportRichText = true;
                }
                // line has already been incremented, so the separator is drawn under every entry
                // except the fifth on a page.
                if (line < MythsPerPage)
                    PokeHud.Img("Line", _body, new Vector2(0, y - lineH / 2f + 2f), new Vector2(width - 20f, 2f),
                        new Color(1, 1, 1, 0.15f));
            }

            if (pages > 1)
            {
                // The pager sits lower here, at y = −214 + 22 = −192, since this tab has no
                // footer.
                float pageY = -height / 2f + 22f;
                PokeHud.Click(PokeHud.Txt("‹", _body, new Vector2(-70f, pageY), 40f, 26,
                    _page > 0 ? PokeHud.Cream : PokeHud.Dim), () => { _page = Mathf.Max(0, _page - 1); Refresh(); });
                PokeHud.Txt($"{_page + 1} / {pages}", _body, new Vector2(0, pageY), 100f, 14, PokeHud.Muted);
                PokeHud.Click(PokeHud.Txt("›", _body, new Vector2(70f, pageY), 40f, 26,
                    _page < pages - 1 ? PokeHud.Cream : PokeHud.Dim), () => { _page = Mathf.Min(pages - 1, _page + 1); Refresh(); });
            }
        }

        /// <summary>
        /// Greedy subtraction from the largest value. For example, 14 → "X" then "IV" = "XIV".
        /// Since nothing above X is listed, 40 gives "XXXX", and 0 or less gives "".
        /// </summary>
        static string Roman(int n)
        {
            string s = "";
            foreach (var (value, sym) in new[] { (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
                while (n >= value) { s += sym; n -= value; }
            return s;
        }

        /// <summary>
        /// Two biome names are special-cased. Others get a space at each lower-to-upper case
        /// change, so "BlackForest" becomes "Black Forest"; null becomes "".
        /// </summary>
        static string BiomeName(string biome) => biome == "AshLands" ? "Ashlands"
            : biome == "Mountain" ? "Mountains" : System.Text.RegularExpressions.Regex.Replace(biome ?? "", "(?<=[a-z])(?=[A-Z])", " ");

    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    static class MasterInteractPatch
    {
        /// <summary>
        /// Returning false skips the original Interact for the Master. Any other trader returns
        /// true and behaves as usual.
        /// </summary>
        static bool Prefix(Trader __instance, bool hold, ref bool __result)
        {
            if (!Master.Is(__instance)) return true;
            // The interaction reports false to the caller in every Master case, including the
            // ignored hold.
            __result = false;
            if (hold) return false;
            // Holding the use key does nothing; only a single press opens the window and plays a
            // start-trade line.
            MasterHud.Open(__instance);
            Master.Say(__instance, GameData.Items.master.startTrade);
            return false;
        }
    }

    /// <summary>
    /// The spawn Master: an NPC who greets arrivals and revives a fossil into a random Pokémon of its band, sealed in a
    /// Rune Bound Ball. Built as a trader cloned from the player prefab whose own update and talk are shut off.
    /// </summary>
    internal static class Master
    {
        public const string PrefabName = "PH_Master";
        /// <summary>
        /// Used both for the trader's own dialog height and for the offset in Say, so both place
        /// text at the same height.
        /// </summary>
        private const float DialogHeight = 2.2f;

        public static void Register()
        {
            // Build runs when Jotunn reports vanilla prefabs are available, since the clone needs
            // the "Player" prefab.
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        /// <summary>
        /// The Master is recognised by his MasterNpc component; a null trader gives false.
        /// </summary>
        public static bool Is(Trader t) => t && t.GetComponent<MasterNpc>();

        private static void Build()
        {
            // Unsubscribes first, so a second firing of the event does not build a second prefab.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            try
            {
                var go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Player");
                // Strips the player's control, stats, talk, footstep, sync and physics components
                // from the clone. The model, its ZNetView and the Visual child stay.
                foreach (var t in new[] { typeof(PlayerController), typeof(Player), typeof(Talker), typeof(Skills), typeof(FootStep), typeof(ZSyncAnimation), typeof(ZSyncTransform), typeof(Rigidbody) })
                    UnityEngine.Object.DestroyImmediate(go.GetComponent(t));
                var visual = go.transform.Find("Visual");
                // Assumes a "Visual" child; if it is missing, the exception lands in the catch
                // below and the prefab is never added.
                UnityEngine.Object.DestroyImmediate(visual.GetComponent<CharacterAnimEvent>());
                go.layer = 0;
                var zn = go.GetComponent<ZNetView>();
                // Persistent, so his network object is saved with the world.
                zn.m_persistent = true;
                zn.m_type = ZDO.ObjectType.Default;
                go.AddComponent<SnapToGround>();
                var def = GameData.Items.master;
                var trader = go.AddComponent<Trader>();
                trader.m_name = def.name;
                trader.m_standRange = 8f;
                trader.m_greetRange = 8f;
                trader.m_byeRange = 12f;
                trader.m_hideDialogDelay = 8f;
                trader.m_dialogHeight = DialogHeight;
                trader.m_randomStartTrade = def.startTrade;
                trader.m_randomBuy = def.buy;
                // Sell lines reuse the buy lines.
                trader.m_randomSell = def.buy;
                trader.m_randomGiveItemNo = def.giveNo;
                // MasterNpc is the marker every patch in this file checks through Is.
                go.AddComponent<MasterNpc>();
                PrefabManager.Instance.AddPrefab(go);
                Jotunn.Logger.LogInfo("[Pokeheim] built PH_Master");
            }
            catch (Exception e) { Jotunn.Logger.LogError($"[Pokeheim] The Master build failed: {e}"); }
        }

        /// <summary>A random line from a list, over his head for a short while.</summary>
        public static void Say(Component npc, List<string> lines)
        {
            // A null or empty list, or no chat, makes this a no-op.
            if (lines is not { Count: > 0 } || !Chat.instance) return;
            // Range with int bounds excludes the maximum, so every index from 0 to Count − 1 can
            // be picked.
            Say(npc, lines[UnityEngine.Random.Range(0, lines.Count)]);
        }

        public static void Say(Component npc, string text)
        {
            // Chat draws the text as NPC speech anchored to the object, raised by DialogHeight.
            Chat.instance.SetNpcText(npc.gameObject, Vector3.up * DialogHeight, 20f, 8f, "", text, false);
        }

        /// <summary>A revival's level: the base level, plus a step for each boss key the world has.</summary>
        public static int ReviveLevel()
        {
            var def = GameData.Items.master;
            // Counts how many listed boss keys the world holds. For example, with a base of 5,
            // three keys set and 2 per boss, the level is 5 + 3 × 2 = 11.
            return def.baseLevel + def.bossKeys.Count(k => ZoneSystem.instance.GetGlobalKey(k)) * def.levelPerBoss;
        }

        /// <summary>
        /// The first inventory item whose drop prefab name GameData recognises as a fossil; null
        /// when none is held.
        /// </summary>
        public static ItemDrop.ItemData FirstFossil(Player player) =>
            player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && GameData.Fossil(i.m_dropPrefab.name) != null);

        /// <summary>Consumes the fossil and revives a random Pokémon of its band into a Rune Bound Ball.</summary>
        public static void Revive(Trader t, Player player, ItemDrop.ItemData item)
        {
            var def = GameData.Items.master;
            // A null item or one without a drop prefab counts as no fossil, and the Master answers
            // with his refusal line.
            var fossil = item?.m_dropPrefab ? GameData.Fossil(item.m_dropPrefab.name) : null;
            if (fossil == null) { Say(t, def.giveNo); return; }
            // Only species GameData knows are candidates. If none remain, the fossil is kept and
            // only a warning is logged.
            var ids = fossil.species.Where(GameData.Species.ContainsKey).ToList();
            if (ids.Count == 0) { Jotunn.Logger.LogWarning($"[Pokeheim] fossil {fossil.id}: no known species"); return; }
            var species = GameData.Species[ids[UnityEngine.Random.Range(0, ids.Count)]];
            var mon = Mon.Roll(species, ReviveLevel());
            var band = GameData.BandFor(species);
            // The rune matching the species' band biome; when no rune matches, the first rune in
            // the list is used.
            var rune = GameData.Items.runes.Find(r => r.biome == band.biome) ?? GameData.Items.runes[0];
            mon.rune = rune.biome;
            // The fossil is removed only after species, level and rune are all resolved, so
            // earlier exits keep it.
            player.GetInventory().RemoveItem(item, 1);
            player.ShowRemovedMessage(item, 1);
            BoundRune.Give(player, rune, mon);
            // Reviving also records the species as caught in the Pokédex.
            Pokedex.Caught(species.id);
            Say(t, def.giveFossil);
            player.Message(MessageHud.MessageType.Center, $"{species.name} lives again!");
            Jotunn.Logger.LogInfo($"[Pokeheim] fossil revived: {fossil.name} -> {mon.Summary()} in a Bound {rune.name} for {player.GetPlayerName()}");
        }
    }

    /// <summary>
    /// The Master at runtime: puts on his armour once his object is owned, turns his body toward a player within trade
    /// range, and speaks greeting, goodbye and idle lines from the game data.
    /// </summary>
    public class MasterNpc : MonoBehaviour
    {
        private Trader _trader;
        private Transform _body;
        private bool _greeted;
        private bool _byed;
        private bool _dressed;
        private float _nextTalk;
        private ZNetView _nview;

        /// <summary>
        /// The first idle line comes 30 seconds after spawn. A failure placing his companions only
        /// logs a warning and leaves the Master working.
        /// </summary>
        private void Start()
        {
            _trader = GetComponent<Trader>();
            _body = transform.Find("Visual");
            _nview = GetComponent<ZNetView>();
            _nextTalk = Time.time + 30f;
            try { MasterDecor.Spawn(this); }
            catch (Exception e) { Jotunn.Logger.LogWarning($"[Pokeheim] The Master's Pokémon: {e.Message}"); }
        }

        /// <summary>Padded armour, a Lox cape and a helmet.</summary>
        private void Dress()
        {
            // The flag is set before the VisEquipment check, so dressing is attempted once even if
            // the component is missing.
            _dressed = true;
            var vis = GetComponent<VisEquipment>();
            if (!vis) return;
            vis.SetModel(0);
            vis.SetChestItem("ArmorPaddedCuirass".GetStableHashCode());
            vis.SetLegItem("ArmorPaddedGreaves".GetStableHashCode());
            vis.SetShoulderItem("CapeLox".GetStableHashCode());
            vis.SetHelmetItem("HelmetPadded".GetStableHashCode());
            vis.SetHairItem("Hair3".GetStableHashCode());
            vis.SetBeardItem("Beard5".GetStableHashCode());
            vis.SetHairColor(new Vector3(0.45f, 0.42f, 0.4f));
            Jotunn.Logger.LogInfo("[Pokeheim] The Master dressed (Padded armor and helmet, Lox cape)");
        }

        private void Update()
        {
            // Put his armour on once the owner is settled.
            if (!_dressed && _nview && _nview.IsValid() && _nview.IsOwner()) Dress();
            // The dressing check runs every frame until the network object is valid and owned
            // here.
            var def = GameData.Items.master;
            // Only players within 15 m count. The 999 sentinel puts "no player" beyond the greet
            // and goodbye ranges, so walking away triggers the goodbye.
            var player = Player.GetClosestPlayer(transform.position, 15f);
            float dist = player ? Vector3.Distance(player.transform.position, transform.position) : 999f;
            if (_body)
            {
                // With no one inside the stand range, aim is zero and he turns back to his root's
                // facing. The y component is flattened so he only turns about the vertical axis.
                var aim = player && dist < _trader.m_standRange ? player.transform.position - transform.position : Vector3.zero;
                aim.y = 0f;
                var look = aim.sqrMagnitude > 0.01f ? Quaternion.LookRotation(aim) : transform.rotation;
                // Turns the Visual child, not the root, at up to 180 degrees per second.
                _body.rotation = Quaternion.RotateTowards(_body.rotation, look, 180f * Time.deltaTime);
            }
            // Hysteresis: the greeting fires under 8 m and the goodbye beyond 12 m. Between the
            // two nothing repeats, and each greeting re-arms the goodbye.
            if (!_greeted && dist < _trader.m_greetRange)
            {
                _greeted = true; _byed = false;
                Master.Say(this, def.greets);
            }
            if (_greeted && !_byed && dist > _trader.m_byeRange)
            {
                _byed = true; _greeted = false;
                Master.Say(this, def.goodbyes);
            }
            if (Time.time >= _nextTalk)
            {
                // The timer advances even when no line is spoken, so idle talk comes at most every
                // 30 s and only when someone is near and the window is closed.
                _nextTalk = Time.time + 30f;
                if (dist < _trader.m_greetRange && !MasterHud.IsOpen) Master.Say(this, def.randomTalk);
            }
        }
    }

    // ── the Master's Pokémon ──

    /// <summary>Drives the animator of a Pokémon standing beside the Master: its speed along its heading, always grounded.</summary>
    public class Decor : MonoBehaviour
    {
        public const float WalkSpeed = 1.5f, RunSpeed = 4f;
        public Vector3 Velocity;
        private Animator _animator;
        private void Start() => _animator = GetComponentInChildren<Animator>();

        private void Update()
        {
            if (!_animator || !_animator.runtimeAnimatorController) return;
            // Forward speed is the velocity projected onto the facing. A Velocity left at zero
            // keeps the animator idle, while DecorCircle sets it each frame.
            _animator.SetFloat(ZSyncAnimation.GetHash("forward_speed"), Vector3.Dot(Velocity, transform.forward));
            _animator.SetBool(ZSyncAnimation.GetHash("onGround"), true);
        }
    }

    /// <summary>Walks a companion in a circle around a centre at a steady speed, facing along its path.</summary>
    public class DecorCircle : MonoBehaviour
    {
        public Transform Center;
        public float Radius = 1.6f, Speed = 2.5f;
        public float Angle;
        private Decor _decor;
        private void Start() => _decor = GetComponent<Decor>();

        private void Update()
        {
            if (!Center) return;
            // Angular speed is Speed / Radius radians per second: 2.5 / 1.6 ≈ 1.56, so a lap takes
            // about 4 seconds.
            Angle += Speed / Radius * Time.deltaTime;
            var at = Center.position + new Vector3(Mathf.Cos(Angle), 0f, Mathf.Sin(Angle)) * Radius;
            // The derivative of the circle position, so the companion faces its direction of
            // travel, counter-clockwise seen from above.
            var tangent = new Vector3(-Mathf.Sin(Angle), 0f, Mathf.Cos(Angle));
            transform.SetPositionAndRotation(at, Quaternion.LookRotation(tangent));
            _decor.Velocity = tangent * Speed;
        }
    }

    /// <summary>Parked floating, gently bobbing around its home point.</summary>
    public class DecorHover : MonoBehaviour
    {
        public Vector3 Home;
        /// <summary>
        /// Overwrites the world position every frame, about 0.08 m up and down with a period near
        /// 4.2 s. This overrides any placement relative to the parent.
        /// </summary>
        private void Update() => transform.position = Home + Vector3.up * (Mathf.Sin(Time.time * 1.5f) * 0.08f);
    }

    /// <summary>
    /// The Master's Pokémon: copies of each species' built visual, placed beside him from the data's <c>shoulder</c> and
    /// <c>side</c> keys, with a collider so they can be petted.
    /// </summary>
    internal static class MasterDecor
    {
        public static void Spawn(MasterNpc master)
        {
            var def = GameData.Items.master;
            var body = master.transform;
            // The shoulder companion is placed 1.6 up at 0.7 size; a null return means the species
            // had no model and nothing follows.
            var companion = Make(def.shoulder, body, Vector3.up * 1.6f, Quaternion.identity, size: 0.7f); // over his shoulder
            if (companion) master.StartCoroutine(OverBarrels(body, companion)); // hovers just above the barrels to his right, once the scene has them
            // The side companion is placed at (1.8, 0, 0.4) relative to him, turned −75 degrees.
            Make(def.side, body, new Vector3(1.8f, 0f, 0.4f), Quaternion.Euler(0f, -75f, 0f), size: 1f); // his far side, turned out
        }

        /// <summary>
        /// Looks for barrels near him (colliders and renderers named so), takes the nearest one on his right and floats
        /// the Pokémon just above it and its neighbours, bobbing (<see cref="DecorHover"/>).
        /// </summary>
        private static System.Collections.IEnumerator OverBarrels(Transform root, GameObject mon)
        {
            // Up to ten looks, one second apart. The loop stops early if the companion is
            // destroyed.
            for (int tries = 0; tries < 10 && mon; tries++) // one look a second, ten at most
            {
                // Candidates are colliders within 8 m plus mesh renderers within 8 m (64 = 8²)
                // whose names contain "barrel". Each is resolved to a renderer and duplicates are
                // removed.
                var near = Physics.OverlapSphere(root.position, 8f).Select(c => c.transform)
                    .Concat(UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Where(r => (r.transform.position - root.position).sqrMagnitude < 64f)
                    .Select(r => r.transform))
                    .Where(t => t.name.ToLowerInvariant().Contains("barrel")).Select(t => t.GetComponentInChildren<Renderer>()).Where(r => r)
                    .Distinct().ToList();
                // "Right" means the barrel centre lies more than 0.5 m along his right axis; the
                // nearest such barrel wins.
                var barrel = near.Where(r => Vector3.Dot(r.bounds.center - root.position, root.right) > 0.5f)
                    .OrderBy(r => (r.bounds.center - root.position).sqrMagnitude).FirstOrDefault();
                if (barrel) // the bounds of the barrel and any barrel within 1.5 m of it
                {
                    var box = barrel.bounds;
                    foreach (var r in near)
                        if ((r.bounds.center - barrel.bounds.center).sqrMagnitude < 2.25f) box.Encapsulate(r.bounds);
                    // Half a metre above the top of the whole cluster, at its centre.
                    var over = new Vector3(box.center.x, box.max.y + 0.5f, box.center.z);
                    mon.AddComponent<DecorHover>().Home = over;
                    Jotunn.Logger.LogInfo($"[Pokeheim] The Master's {mon.name} hovers over the barrels at {over:F1} ({near.Count} barrels near him)");
                    yield break;
                }
                yield return new WaitForSeconds(1f);
            }
            // On giving up, the companion keeps the shoulder spot set in Spawn.
            if (mon) Jotunn.Logger.LogWarning("[Pokeheim] no barrels on The Master's right: his hovering Pokémon stays above him");
        }

        /// <summary>Instantiates a copy of a species' built visual under <paramref name="parent"/>, wearing a
        /// <see cref="Decor"/>, with only the rig's own components and no colliders of its own. Null if the species
        /// has no built model.</summary>
        public static GameObject Make(string species, Transform parent, Vector3 localPos, Quaternion localRot, float size)
        {
            // Returns null for an empty or unknown species, so callers must check.
            if (string.IsNullOrEmpty(species) || !GameData.Species.TryGetValue(species, out var def)) return null;
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(def)) : null;
            var anim = prefab ? prefab.GetComponentInChildren<Animator>(true) : null;
            // Requires both an Animator and a ModelPart under it; otherwise the species is left
            // out.
            if (!anim || !anim.GetComponentInChildren<ModelPart>(true))
            {
                Jotunn.Logger.LogWarning($"[Pokeheim] The Master's {species}: no built model, left out");
                return null;
            }
            var holder = new GameObject($"PH_Decor_{def.id}");
            // The holder stays inactive while it is assembled, so the copied components never wake
            // up before they are stripped.
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = localPos;
            holder.transform.localRotation = localRot;
            // Divides by the parent's world scale, so size is relative to world space. For
            // example, with a parent scale of 2 and size 0.7, the prefab scale is multiplied by
            // 0.35.
            float p = parent.lossyScale.y > 0.0001f ? parent.lossyScale.y : 1f;
            holder.transform.localScale = prefab.transform.localScale * (size / p);
            holder.AddComponent<Decor>();
            var visRoot = UnityEngine.Object.Instantiate(anim.gameObject, holder.transform, false);
            visRoot.transform.localPosition = anim.transform.localPosition;
            visRoot.transform.localRotation = anim.transform.localRotation;
            // Every MonoBehaviour except PokeRig, HideVanilla and ModelPart is removed from the
            // copy.
            foreach (var mb in visRoot.GetComponentsInChildren<MonoBehaviour>(true)) // only the rig's parts stay
                if (mb is not PokeRig and not HideVanilla and not ModelPart) UnityEngine.Object.DestroyImmediate(mb);
            // The copy's own colliders go, so the box from MakePetable is its only collider.
            foreach (var c in visRoot.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            holder.SetActive(true);
            MakePetable(holder, def);
            Jotunn.Logger.LogInfo($"[Pokeheim] The Master's {species} placed");
            return holder;
        }

        /// <summary>A box collider over the skinned renderers and a <see cref="Petable"/> that borrows the pet lines and
        /// effects of an existing petable, plus the species' cry.</summary>
        private static void MakePetable(GameObject holder, SpeciesDef def)
        {
            // Only enabled skinned renderers shape the collider; with none, the companion gets no
            // collider and cannot be petted.
            var rr = holder.GetComponentsInChildren<Renderer>().Where(r => r.enabled && r is SkinnedMeshRenderer).ToList();
            if (rr.Count == 0) return;
            Bounds b = rr[0].bounds;
            foreach (var r in rr) b.Encapsulate(r.bounds);
            var t = holder.transform;
            var box = holder.AddComponent<BoxCollider>();
            // The world bounds are brought into the holder's space: the centre through
            // InverseTransformPoint, the size divided by world scale on each axis.
            box.center = t.InverseTransformPoint(b.center);
            box.size = new Vector3(b.size.x / t.lossyScale.x, b.size.y / t.lossyScale.y, b.size.z / t.lossyScale.z);
            holder.layer = LayerMask.NameToLayer("piece_nonsolid");
            // Lines and effects are taken from FossilSites.HalsteinPet when it exists. Otherwise
            // one fallback line is used with no borrowed effects.
            var borrowed = FossilSites.HalsteinPet;
            var pet = holder.AddComponent<Petable>();
            pet.m_name = def.name;
            pet.m_randomPetTexts = borrowed ? new List<string>(borrowed.m_randomPetTexts) : new List<string> { "$hud_tamelove" };
            // Borrowed effects keep only those with a prefab that Voice.SoundOnly rejects, and the
            // species' cry is added when one exists.
            var effects = borrowed ? borrowed.m_petEffect.m_effectPrefabs.Where(e => e.m_prefab && !Voice.SoundOnly(e.m_prefab)).ToList() : new List<EffectList.EffectData>();
            var cry = Fx.CryPrefab(def);
            if (cry) effects.Add(new EffectList.EffectData { m_prefab = cry, m_enabled = true });
            pet.m_petEffect = new EffectList { m_effectPrefabs = effects.ToArray() };
        }
    }

    // ── the Master's talk ──

    /// <summary>The trader's own update and random talk are skipped for the Master; his lines are ours.</summary>
    [HarmonyPatch(typeof(Trader), "Update")]
    internal static class MasterUpdatePatch
    {
        /// <summary>
        /// Skips the trader's own Update for the Master; MasterNpc does his turning and greetings.
        /// </summary>
        private static bool Prefix(Trader __instance) => !Master.Is(__instance);
    }

    [HarmonyPatch(typeof(Trader), "RandomTalk")]
    internal static class MasterRandomTalkPatch
    {
        /// <summary>
        /// Skips the trader's built-in random talk for the Master; MasterNpc plays idle lines from
        /// the game data instead.
        /// </summary>
        private static bool Prefix(Trader __instance) => !Master.Is(__instance);
    }

    /// <summary>The Master's trader lines go over his head through <see cref="Master.Say(Component, string)"/>.</summary>
    [HarmonyPatch(typeof(Trader), "Say", new[] { typeof(string), typeof(string) })]
    internal static class MasterSayPatch
    {
        // Other traders say their lines as usual; the Master's go through Master.Say, and the
        // original is skipped.
        private static bool Prefix(Trader __instance, string text)
        {
            if (!Master.Is(__instance)) return true;
            Master.Say(__instance, text);
            return false;
        }
    }
}
