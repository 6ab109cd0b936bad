using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim
{
    // The Master's window: a hand-built canvas panel with tabs for items, stones, shrines and mythicals.
    public class MasterHud : MonoBehaviour
    {
        const float W = 720f, H = 560f;
        const float CloseDistance = 5f;
        const int Cols = 2, Rows = 8;
        const int MythsPerPage = 5;

        static readonly Dictionary<string, string> Bosses = new()
        {
            { "defeated_eikthyr", "Eikthyr" }, { "defeated_gdking", "The Elder" },
            { "defeated_bonemass", "Bonemass" }, { "defeated_dragon", "Moder" },
            { "defeated_goblinking", "Yagluth" }, { "defeated_queen", "The Queen" },
            { "defeated_fader", "Fader" },
        };
        enum Tab { Items, Stones, Shrines, Mythicals }

        static MasterHud _instance;
        GameObject _panel;
        RectTransform _body;
        RectTransform _tabRow;
        Trader _trader;
        Tab _tab;
        int _page;
        float _nextRefresh;
        string _shown;

        public static bool IsOpen => (_instance && _instance._panel && _instance._panel.activeSelf);

        void Awake() => _instance = this;

        public static void Open(Trader trader)
        {
            // Build fails until Jotunn's front GUI canvas exists; opening before then does nothing
            // rather than leaving a half-built panel.
            if (!_instance || !_instance.Build()) return;
            _instance._trader = trader;
            _instance._tab = Tab.Items;
            _instance._page = 0;
            _instance._panel.SetActive(true);
            _instance.Refresh();
            Jotunn.Logger.LogInfo("[Pokeheim] The Master's window opened");
        }

        void Close()
        {
            if (_panel) _panel.SetActive(false);
            _trader = null;
        }

        void Update()
        {
            if (!IsOpen) return;
            var player = Player.m_localPlayer;
            // The window closes on its own once the player walks more than 5 units from the
            // trader, dies, teleports, enters a cutscene, or the trader is gone.
            if (!player || !_trader || player.IsDead() || player.InCutscene() || player.IsTeleporting()
                || Vector3.Distance(player.transform.position, _trader.transform.position) > CloseDistance)
            {
                Close();
                return;
            }
            // While the console or chat has focus, Escape belongs to them, so it must not also
            // close this window.
            if (Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus())) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            // Check a couple of times a second whether coins, fossils, bosses or catches changed.
            if (Time.time > _nextRefresh)
            {
                _nextRefresh = Time.time + 0.5f;
                // Refresh destroys and recreates every child, so it runs only when the snapshot
                // differs, at most twice a second.
                if (Snapshot() != _shown) Refresh();
            }
        }

        /// <summary>
        /// The compared string joins coins, whether any fossil is carried, each boss key and each
        /// mythical's caught flag. Any change in these rebuilds the window; other changes wait
        /// until the next click or tab switch.
        /// </summary>
        static string Snapshot()
        {
            var player = Player.m_localPlayer;
            // With no local player the snapshot is empty, so a later real snapshot always differs
            // and forces a rebuild.
            if (!player) return "";
            return Coins(player) + "|" + (Master.FirstFossil(player) != null)
                + "|" + string.Join(",", Bosses.Keys.Select(k => ZoneSystem.instance.GetGlobalKey(k)))
                + "|" + string.Join(",", Sightings.Mythicals.Select(d => Sightings.Caught(d)));
        }

        static ItemDrop CoinPrefab => ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();

        static int Coins(Player player)
        {
            var coin = CoinPrefab;
            return coin ? player.GetInventory().CountItems(coin.m_itemData.m_shared.m_name) : 0;
        }

        bool Build()
        {
            // The panel is built once and reused; later opens only reset tab, page and trader.
            if (_panel) return true;
            if (GUIManager.Instance == null || !GUIManager.CustomGUIFront) return false;

            var mid = new Vector2(0.5f, 0.5f);
            _panel = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform, mid, mid, Vector2.zero, W, H, true);
            _panel.name = "PokeheimMaster";
            var panelImage = _panel.GetComponent<Image>();
            panelImage.raycastTarget = true;
            panelImage.color = new Color(0.72f, 0.66f, 0.6f);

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
            _tabRow = PokeHud.Rect("Tabs", _panel.transform, new Vector2(0, top - 52f), new Vector2(W - 40f, TabsH));

            // Inset panel under the tabs for the item grid or the codex text.
            float insetTop = top - 52f - TabsH / 2f - 4f;
            float insetBottom = -H / 2f + 20f;
            var inset = PokeHud.Img("Inset", _panel.transform,
                new Vector2(0, (insetTop + insetBottom) / 2f), new Vector2(W - 36f, insetTop - insetBottom),
                new Color(0.07f, 0.05f, 0.035f, 0.88f));
            PokeHud.Img("Border", inset.transform, Vector2.zero, inset.rectTransform.sizeDelta,
                new Color(0.66f, 0.45f, 0.23f), PokeHud.Spr("panel_border_128"));
            _body = PokeHud.Rect("Content", inset.transform, Vector2.zero,
                new Vector2(W - 60f, insetTop - insetBottom - 10f));
            // The panel starts hidden so IsOpen stays false until Open sets it active after the
            // trader is assigned.
            _panel.SetActive(false);
            return true;
        }

        void Refresh()
        {
            if (!_body) return;
            _shown = Snapshot();
            // Tabs are rebuilt on every refresh because the selected tab changes its sprite and
            // text colour.
            foreach (Transform child in _tabRow) Destroy(child.gameObject);
            foreach (Transform child in _body) Destroy(child.gameObject);

            var tabs = new[] { (Tab.Items, "Evolution items"), (Tab.Stones, "Mega Stones"),
                               (Tab.Shrines, "Legendary shrines"), (Tab.Mythicals, "Mythicals") };
            // The starting x is half the summed tab widths, so the row is centred. Each tab takes
            // its text width plus 30 and a 6 gap, which is the 36 used here. For "Mythicals", 9
            // chars give 9 × 8.5 + 30 = 106.5 wide.
            float tx = -tabs.Sum(t => t.Item2.Length * 8.5f + 36f) / 2f;
            foreach (var (tab, name) in tabs)
            {
                bool selected = tab == _tab;
                float width = name.Length * 8.5f + 30f;
                var plate = PokeHud.Img("Tab", _tabRow, new Vector2(tx + width / 2f, 0),
                    new Vector2(width, 32f), Color.white,
                    PokeHud.Spr(selected ? "button_tab_selected" : "button_tab"));
                PokeHud.Txt(name, plate.transform, Vector2.zero, width, 15, selected ? PokeHud.Gold : PokeHud.Muted);
                var kind = tab;
                // Copying tab into kind gives each lambda its own value. Switching tabs goes back
                // to page 0, because the new list may have fewer pages.
                PokeHud.Click(plate, () => { _tab = kind; _page = 0; Refresh(); });
                tx += width + 6f;
            }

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
        void BuildItems(IEnumerable<(string, int, string, string)> forSale)
        {
            var player = Player.m_localPlayer;
            if (!player) return;
            const int perPage = Cols * Rows;
            float width = _body.sizeDelta.x, height = _body.sizeDelta.y;
            // Items priced at zero or below are hidden, as are entries whose prefab id does not
            // resolve to an ItemDrop, so a bad id never shows an iconless row.
            var items = forSale
                .Where(e => e.Item2 > 0)
                .Select(e => (row: e, drop: ObjectDB.instance.GetItemPrefab(e.Item4)?.GetComponent<ItemDrop>()))
                .Where(i => i.drop)
                .ToList();
            int coins = Coins(player);
            // This is ceiling division with at least one page. With perPage 16, 17 items give 2
            // pages and 0 items give 1. Clamping keeps a stale page number in range after the list
            // shrinks.
            int pages = Mathf.Max(1, (items.Count + perPage - 1) / perPage);
            _page = Mathf.Clamp(_page, 0, pages - 1);

            float colW = width / Cols, rowH = 40f, top = height / 2f - 26f;
            int shown = 0;
            foreach (var (row, drop) in items.Skip(_page * perPage).Take(perPage))
            {
                // The grid fills column by column. Entries 0–7 go in the left column and 8–15 in
                // the right.
                int col = shown / Rows, line = shown % Rows;
                shown++;
                float x = -width / 2f + colW * (col + 0.5f);
                float y = top - line * rowH;
                // An empty unlock key means the item is for sale from the start. Otherwise the
                // named global key must be set.
                bool unlocked = string.IsNullOrEmpty(row.Item3) || ZoneSystem.instance.GetGlobalKey(row.Item3);
                bool affordable = coins >= row.Item2;

                var slot = PokeHud.Img("Slot", _body, new Vector2(x - colW / 2f + 26f, y),
                    new Vector2(36f, 36f), new Color(0, 0, 0, 0.5f), PokeHud.Spr("item_background"));
                var icon = PokeHud.Img("Icon", slot.transform, Vector2.zero, new Vector2(30f, 30f),
                    unlocked ? Color.white : new Color(1f, 1f, 1f, 0.3f), drop.m_itemData.GetIcon());
                icon.preserveAspect = true;

                float textX = x - colW / 2f + 52f;
                float textW = colW - 52f - 74f;
                PokeHud.Txt(row.Item1, _body, new Vector2(textX + textW / 2f, y + 8f), textW, 14,
                    unlocked ? PokeHud.Cream : PokeHud.Dim, TextAnchor.MiddleLeft);
                string cost = unlocked ? row.Item2 + " coins"
                    : "Unlocks after " + (Bosses.GetValueOrDefault(row.Item3) ?? row.Item3);
                PokeHud.Txt(cost, _body, new Vector2(textX + textW / 2f, y - 9f), textW, 12,
                    unlocked ? (affordable ? PokeHud.Gold : PokeHud.Fainted) : PokeHud.Dim,
                    TextAnchor.MiddleLeft);
                // Locked items get no Buy button, so Buy is only reachable for unlocked rows.
                if (!unlocked) continue;

                var buy = PokeHud.Plate("Buy", _body, new Vector2(x + colW / 2f - 40f, y), new Vector2(64f, 30f));
                buy.color = affordable ? Color.white : new Color(0.6f, 0.6f, 0.6f);
                PokeHud.Txt("Buy", buy.transform, Vector2.zero, 64f, 14,
                    affordable ? PokeHud.Cream : PokeHud.Dim);
                // Each button captures its own row and prefab so that clicks do not all refer to
                // the last loop value.
                var captured = (row, drop);
                PokeHud.Click(buy, () => Buy(captured.row.Item1, captured.row.Item2, captured.drop));
            }

            if (pages > 1)
            {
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
            PokeHud.Txt($"Your coins: {coins}", _body, new Vector2(-width / 4f, -height / 2f + 28f),
                width / 2f - 20f, 15, PokeHud.Gold, TextAnchor.MiddleLeft);
            var fossil = Master.FirstFossil(player);
            var revive = PokeHud.Plate("Revive", _body, new Vector2(width / 2f - 110f, -height / 2f + 28f), new Vector2(200f, 34f));
            revive.color = fossil != null ? Color.white : new Color(0.6f, 0.6f, 0.6f);
            PokeHud.Txt(fossil != null ? "Revive " + Localization.instance.Localize(fossil.m_shared.m_name)
                : "No fossil to revive", revive.transform, Vector2.zero, 196f, 14,
                fossil != null ? PokeHud.Cream : PokeHud.Dim);
            // The fossil is looked up again at click time, because the one shown may have left the
            // inventory since the window was drawn.
            if (fossil != null) PokeHud.Click(revive, () => { Master.Revive(_trader, player, Master.FirstFossil(player)); Refresh(); });
        }

        void Buy(string name, int price, ItemDrop drop)
        {
            var player = Player.m_localPlayer;
            var coin = CoinPrefab;
            if (!player || !coin) return;
            // Coins are counted again here, since they may have changed after the button was
            // drawn.
            if (Coins(player) < price)
            {
                PokeHud.Say($"Not enough coins ({price} needed)");
                return;
            }

            var inv = player.GetInventory();
            // The bought item carries the same cheated flag as the coins paying for it.
            bool cheat = inv.ItemCheated(coin.m_itemData.m_shared.m_name);
            var added = inv.AddItem(drop.name, 1, drop.m_itemData.m_quality, drop.m_itemData.m_variant, 0L, "", cheat);
            // The item is added before coins are taken, so a full inventory costs nothing.
            if (added == null)
            {
                PokeHud.Say("$inventory_full");
                return;
            }

            inv.RemoveItem(coin.m_itemData.m_shared.m_name, price);
            player.ShowPickupMessage(drop.m_itemData, 1);
            if (_trader) Master.Say(_trader, GameData.Items.master.buy);
            Jotunn.Logger.LogInfo($"[Pokeheim] bought {name} from The Master for {price} coins ({player.GetPlayerName()})");
            Refresh();
        }

        /// <summary>Lists the legendary altars; unlocked ones can be pinned on the map or unpinned.</summary>
        void BuildShrines()
        {
            Altars.AskForPins();
            // The callback is set each time the shrines tab is drawn, so pin replies that come in
            // later redraw the window. It stays assigned after leaving the tab, and then simply
            // refreshes whichever tab is shown.
            Altars.PinsChanged = Refresh;

            float height = _body.sizeDelta.y;
            var heading = PokeHud.Txt("Legendary altars", _body, new Vector2(0, height / 2f - 26f),
                _body.sizeDelta.x, 26, PokeHud.Gold);
            var zs = ZoneSystem.instance;
            // Altars with an unknown tier are dropped. An altar that needs other altars first
            // stays hidden until its tier's key is set. The list is sorted by tier order, then by
            // fewer prerequisites, then by original order.
            var shown = Altars.All.Select((a, i) => (altar: a, index: i, tier: Legendary.Tier(a.tier)))
                .Where(x => x.tier != null && (x.altar.after.Length == 0 || (zs && zs.GetGlobalKey(x.tier.key))))
                .OrderBy(x => GameData.Items.legendaryTiers.IndexOf(x.tier)).ThenBy(x => x.altar.after.Length)
                .ThenBy(x => x.index).ToList();
            float y = height / 2f - 66f;
            foreach (var (altar, _, tier) in shown)
            {
                if (Altars.Unlocked(altar))
                {
                    string status = Altars.IsPinned(altar) ? "pinned on your map, click to remove" : "click to pin on your map";
                    var toggled = altar;
                    PokeHud.Click(PokeHud.Txt(altar.title + ": " + status, _body, new Vector2(0, y),
                        _body.sizeDelta.x - 80f, 15, PokeHud.Cream), () => Altars.TogglePin(toggled));
                }
                else
                {
                    // If the tier's key is set and the altar is still locked, its prerequisite
                    // altars are what remain. Otherwise the boss for the tier key is named,
                    // falling back to the tier's own boss text.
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
            // Ordinary mythicals come first, sorted by biome tier and then dex number. The ones
            // sealed until all others are caught come last, so their riddle numbers are the
            // highest.
            var all = Sightings.Mythicals
                .OrderBy(d => d.sighting.afterOthers).ThenBy(d => GameData.Tier(d.sighting.biome)).ThenBy(d => d.dex)
                .ToList();
            int others = all.Count(d => !d.sighting.afterOthers);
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
                // A final mythical is revealed once every non-final mythical is caught. Any other
                // one is revealed by its boss key, or at once if it has no boss.
                bool revealed = caught || (s.afterOthers ? all.All(o => o == def || o.sighting.afterOthers || Sightings.Caught(o))
                    : s.boss == null || ZoneSystem.instance.GetGlobalKey(s.boss));
                // Riddle numbers come from the position in the full sorted list, not the page, so
                // they stay the same across pages.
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
                // Separators are drawn between entries only, so the last slot on a full page has
                // none.
                if (line < MythsPerPage)
                    PokeHud.Img("Line", _body, new Vector2(0, y - lineH / 2f + 2f), new Vector2(width - 20f, 2f),
                        new Color(1, 1, 1, 0.15f));
            }

            if (pages > 1)
            {
                // This sits lower than the item tab's pager, since this tab has no coin and revive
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
        /// Roman numerals go no higher than X, so larger numbers are repeated X's. For example 14 →
        /// XIV and 23 → XXIII. Zero gives an empty string.
        /// </summary>
        static string Roman(int n)
        {
            string s = "";
            foreach (var (value, sym) in new[] { (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
                while (n >= value) { s += sym; n -= value; }
            return s;
        }

        /// <summary>
        /// Two biomes get hand-written names. Others are split at lower-to-upper case changes, so
        /// "BlackForest" becomes "Black Forest". A null biome gives an empty string.
        /// </summary>
        static string BiomeName(string biome) => biome == "AshLands" ? "Ashlands"
            : biome == "Mountain" ? "Mountains" : System.Text.RegularExpressions.Regex.Replace(biome ?? "", "(?<=[a-z])(?=[A-Z])", " ");

    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    static class MasterInteractPatch
    {
        static bool Prefix(Trader __instance, bool hold, ref bool __result)
        {
            // Only the Master's trader is taken over; every other trader falls through to the
            // game's own Interact. Returning false skips the original, so the vanilla store never
            // opens for the Master.
            if (!Master.Is(__instance)) return true;
            __result = false;
            // A held interact key fires Interact every frame; ignoring it keeps the window from
            // reopening and the greeting from repeating while the key is down.
            if (hold) return false;
            MasterHud.Open(__instance);
            Master.Say(__instance, GameData.Items.master.startTrade);
            return false;
        }
    }
}
