/*
 * Shows the local player's party as a column of slots on Jotunn's front GUI canvas. The column is
 * built the first frame that canvas exists and is redrawn every frame from Box's sockets, using
 * Party's live instance for a member that is out. Update also reads the configured shortcuts and
 * toggles the matching socket's member, unless the console or chat has focus or the player is
 * dead. ShowXp and ShowMiss go through the one registered instance to add labels, which Drift
 * raises, fades and then destroys. IconFor keeps one sprite per species id, and Prepare fills that
 * cache ahead of time for an inventory.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim
{
    /// <summary>
    /// The party on screen: a slot per belt socket at the left edge with the Runemon's picture, name,
    /// level and health. Its keys send out / call back each socket, a click on a slot opens the
    /// Runemon's summary, and "+N XP" and "Miss" float up beside a member's slot.
    /// </summary>
    public class PartyOverlay : MonoBehaviour
    {
        /// <summary>
        /// Entry i toggles socket i. Update reads this array with no null check, so it must be
        /// assigned before a local player exists.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut>[] Keys;

        /// <summary>
        /// Gap is the step between slot centres. At 58 against SlotH 52, it leaves 6 px between
        /// slots. FloatSeconds is how long a floating label lives.
        /// </summary>
        private const float SlotW = 220f, SlotH = 52f, Gap = 58f, BarW = 140f, FloatSeconds = 1.5f;
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Awake sets this field. Until an overlay has woken, ShowXp and ShowMiss do nothing.
        /// </summary>
        private static PartyOverlay _instance;

        private class Slot { public Image Back, Icon, Fill; public Text Name, Status; public string Uid; }
        private readonly Slot[] _slots = new Slot[Box.PartySize];
        private readonly List<(Text text, float born)> _floats = new List<(Text, float)>();
        private RectTransform _root;

        private void Awake() => _instance = this;

        private void Update()
        {
            var me = Player.m_localPlayer;
            // Build returns false until the GUI canvas exists, so keys, redraw and drift all wait
            // for it.
            if (!me || !Build()) return;
            bool typing = Console.IsVisible() || Chat.instance && Chat.instance.HasFocus();
            if (!typing && !me.IsDead())
                for (int i = 0; i < Keys.Length; i++)
                    if (Input.GetKeyDown(Keys[i].Value.MainKey) && Keys[i].Value.Modifiers.All(Input.GetKey)
                        && Box.InSocket(i) is Mon mon)
                        PokeHud.Say(Party.Toggle(mon));
            // Three slots are cheap to redraw every frame, so health and countdowns follow the fight.
            Refresh();
            Drift();
        }

        private bool Build()
        {
            if (_root) return true;
            if (GUIManager.Instance == null || !GUIManager.CustomGUIFront) return false;
            _root = PokeHud.Rect("PokeheimParty", GUIManager.CustomGUIFront.transform, new Vector2(16, 60), new Vector2(SlotW, Gap * Box.PartySize));
            // Anchoring at the left middle makes the (16, 60) offset mean 16 px from the left edge
            // and 60 px above centre.
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0, 0.5f);
            for (int i = 0; i < Box.PartySize; i++)
            {
                var s = _slots[i] = new Slot();
                s.Back = PokeHud.Img("Slot", _root, SlotPos(i), new Vector2(SlotW, SlotH), new Color(0, 0, 0, 0.55f), PokeHud.Spr("item_background"));
                // The handler reads s.Uid when clicked, so it follows whichever member the slot
                // shows at that moment. An empty slot has a null Uid and does nothing.
                PokeHud.Click(s.Back, () => { if (s.Uid != null) PokeHud.OpenSummary(s.Uid); });
                s.Icon = PokeHud.Img("Icon", s.Back.transform, new Vector2(-SlotW / 2 + 26, 0), new Vector2(44, 44), Color.white);
                s.Icon.preserveAspect = true;
                s.Name = PokeHud.Txt("", s.Back.transform, new Vector2(28, 12), BarW + 20, 14, PokeHud.Cream, TextAnchor.MiddleLeft);
                s.Status = PokeHud.Txt("", s.Back.transform, new Vector2(28, -6), BarW + 20, 11, PokeHud.Muted, TextAnchor.MiddleLeft);
                var track = PokeHud.Img("Bar", s.Back.transform, new Vector2(18, -19), new Vector2(BarW, 5), new Color(0, 0, 0, 0.7f));
                s.Fill = PokeHud.Img("Fill", track.transform, new Vector2(-BarW / 2, 0), new Vector2(BarW, 5), PokeHud.Teal);
                // Pivoting at the left end, whose x of -BarW/2 lines up with the track's left
                // edge, makes a narrower sizeDelta empty the bar from the right.
                s.Fill.rectTransform.pivot = new Vector2(0, 0.5f);
            }
            return true;
        }

        /// <summary>
        /// Centres the column on y = 0. With 3 slots, (3-1)/2*58 = 58, so the slots sit at 58, 0
        /// and -58.
        /// </summary>
        private static Vector2 SlotPos(int i) => new Vector2(0, (Box.PartySize - 1) / 2f * Gap - i * Gap);

        private void Refresh()
        {
            _root.gameObject.SetActive(Box.Count > 0);
            for (int i = 0; i < Box.PartySize; i++)
            {
                var s = _slots[i];
                var mon = Box.InSocket(i);
                s.Back.gameObject.SetActive(mon?.Def != null);
                // An empty socket or an unknown species hides the slot and clears Uid, so clicks
                // on it stop working.
                if (mon?.Def == null) { s.Uid = null; continue; }
                s.Uid = mon.uid;
                var pc = Party.Instance(mon);
                // The health fraction is 0 when fainted. When out, it is the live body's
                // percentage; otherwise it is the stored hp over MaxHp, floored at 1.
                float hp = mon.fainted ? 0f : pc ? pc.Character.GetHealthPercentage() : mon.hp / Mathf.Max(1, mon.MaxHp);
                s.Icon.sprite = IconFor(mon.Def);
                s.Icon.enabled = s.Icon.sprite;
                s.Icon.color = mon.fainted ? Color.gray : Color.white;
                s.Name.text = $"{i + 1}  {mon.Def.name}  Lv {mon.level}";
                // A fraction of 0.75 with MaxHp 40 reads "HP 30/40", because CeilToInt rounds up.
                // A fainted member shows its healing countdown, or "Fainted" when there is none.
                s.Status.text = mon.fainted ? Healing.Countdown(mon) ?? "Fainted"
                    : $"HP {Mathf.CeilToInt(hp * mon.MaxHp)}/{mon.MaxHp}{(Party.IsOut(mon) ? "  ·  Out" : "")}";
                s.Status.color = mon.fainted ? PokeHud.Fainted : pc ? PokeHud.Teal : PokeHud.Muted;
                s.Fill.rectTransform.sizeDelta = new Vector2(BarW * Mathf.Clamp01(hp), 5);
                // Teal above 0.5, gold above 0.2, otherwise the fainted colour. Exactly 0.2 shows
                // the fainted colour.
                s.Fill.color = hp > 0.5f ? PokeHud.Teal : hp > 0.2f ? PokeHud.Gold : PokeHud.Fainted;
            }
        }

        public static void ShowXp(Mon mon, int xp) { if (_instance) _instance.Float(mon, $"+{xp} XP", PokeHud.XpBlue); }
        public static void ShowMiss(Mon mon) { if (_instance) _instance.Float(mon, "Miss", PokeHud.Cream); }

        // Beside the member's slot; a member not in a socket has nowhere to show it.
        private void Float(Mon mon, string label, Color color)
        {
            // The slot is the member's index in the saved party list. A null mon, missing data or
            // an unlisted uid gives -1, and no label is made.
            int slot = mon != null && Box.Data != null ? Box.Data.party.IndexOf(mon.uid) : -1;
            if (slot < 0 || !Build()) return;
            // Places the label 155 px right of the column centre (SlotW/2 + 45), level with the
            // slot.
            var text = PokeHud.Txt(label, _root, SlotPos(slot) + new Vector2(SlotW / 2 + 45, 0), 90, 16, color);
            _floats.Add((text, Time.time));
        }

        private void Drift()
        {
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = _floats.Count - 1; i >= 0; i--)
            {
                var (text, born) = _floats[i];
                float age = Time.time - born;
                // Labels destroyed elsewhere test as null and are dropped as well.
                if (!text || age > FloatSeconds)
                {
                    if (text) Destroy(text.gameObject);
                    _floats.RemoveAt(i);
                    continue;
                }
                text.rectTransform.anchoredPosition += Vector2.up * 30f * Time.deltaTime;
                var c = text.color;
                // Rises 30 px a second and fades linearly: at 0.75 s of 1.5, alpha is 0.5.
                c.a = 1f - age / FloatSeconds;
                text.color = c;
            }
        }

        /// <summary>The species' picture: Icons/&lt;species&gt;.png beside the plug-in, else a ball in the
        /// colour of its first type. Cached.</summary>
        public static Sprite IconFor(SpeciesDef def)
        {
            if (def == null) return null;
            if (!Icons.TryGetValue(def.id, out var icon))
                Icons[def.id] = icon = ItemIcons.Item(def.id) ?? ItemIcons.Ball(ItemIcons.TypeColor(def.types?.FirstOrDefault()));
            return icon;
        }

        /// <summary>Makes the pictures of the bound runes in an inventory before their tooltips ask.</summary>
        public static void Prepare(Inventory inventory)
        {
            if (inventory == null) return;
            // An item with no bound Runemon gives a null Def, which IconFor ignores.
            foreach (var item in inventory.GetAllItems()) IconFor(BoundRune.MonOf(item)?.Def);
        }
    }
}
