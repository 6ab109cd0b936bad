using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The player's side of the start: each input line is a console command as typed into the game's
/// console, or one player action that maps to one game call. The stand-ins print what happens.
/// </summary>
public static class Play
{
    static Player Me => Player.m_localPlayer;

    public static void Start() => Boot.Start(Path.Combine(AppContext.BaseDirectory, "Pokeheim.dll"));

    public static void Line(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        System.Console.WriteLine("> " + line);
        var sp = line.IndexOf(' ');
        var word = sp < 0 ? line : line.Substring(0, sp);
        var rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        switch (word)
        {
            case "key": Input.Press(rest.Split('+').Select(Key).ToArray()); break;
            case "wait": Frames.Run(Number(rest)); return;
            case "goto":
                var xz = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
                Me.TeleportTo(new Vector3(xz[0], WorldGenerator.instance.GetHeight(xz[0], xz[1]), xz[1]), Me.transform.rotation, false);
                break;
            case "face": Face(rest); break;
            case "equip": if (Item(rest) is { } e) Me.EquipItem(e); break;
            case "attack": Me.StartAttack(null, false); break;
            // The attack button held down (a bow draws) and let go (a drawn bow fires).
            case "hold": Me.SetAttackHold(true); break;
            case "release": Me.SetAttackHold(false); break;
            case "use": if (Item(rest) is { } u) Me.UseItem(Me.GetInventory(), u, false); break;
            case "interact":
                var go = Me.GetHoverObject();
                if (go) Me.Interact(go, false, false); else System.Console.WriteLine("nothing to interact with");
                break;
            case "click":
                // "click Ctrl+<text>" keeps Ctrl down through the click (a move-click).
                if (rest.StartsWith("ctrl+", StringComparison.OrdinalIgnoreCase)) { Input.Hold(KeyCode.LeftControl); rest = rest.Substring(5); }
                // "click Right+<text>" is a right-click.
                var button = PointerEventData.InputButton.Left;
                if (rest.StartsWith("right+", StringComparison.OrdinalIgnoreCase)) { button = PointerEventData.InputButton.Right; rest = rest.Substring(6); }
                if (!Frames.Click(rest, button)) System.Console.WriteLine($"no '{rest}' on screen");
                break;
            case "hover": if (!Frames.Hover(rest)) System.Console.WriteLine($"no '{rest}' on screen"); break;
            case "dodge": Me.Dodge(Me.transform.forward); break;
            // Blocking and crouching toggle, as their keys hold or toggle them; sitting down again stands up.
            case "block": Me.SetBlocking(!Me.IsBlocking()); break;
            case "crouch": Me.SetCrouch(!Me.IsCrouching()); break;
            case "sit": if (Me.IsSitting()) Me.StopEmote(); else Me.StartEmote("sit"); break;
            case "sleep": Me.SetSleeping(true); Frames.Run(1f); Me.SetSleeping(false); break;
            case "relog": Game.instance.Relog(); break;
            case "die":
                var hit = new HitData();
                hit.m_damage.m_damage = 1e9f;
                Me.Damage(hit);
                break;
            case "screen": foreach (var t in Frames.Texts()) System.Console.WriteLine("| " + t.Replace("\n", "\n| ")); return;
            default: global::Console.instance.TryRunCommand(line); break;
        }
        Frames.Step();
    }

    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static KeyCode Key(string k) => k.ToLowerInvariant() switch
    {
        "alt" => KeyCode.LeftAlt,
        "ctrl" => KeyCode.LeftControl,
        "shift" => KeyCode.LeftShift,
        "esc" => KeyCode.Escape,
        _ when k.Length == 1 && char.IsDigit(k[0]) => KeyCode.Alpha0 + (k[0] - '0'),
        _ => Enum.Parse<KeyCode>(k, true),
    };

    /// <summary>Turns the player to the nearest creature whose name holds the text, or to a point "x z".</summary>
    static void Face(string what)
    {
        var parts = what.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Vector3 to;
        if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
            to = new Vector3(x, 0f, Number(parts[1]));
        else
        {
            var c = Character.GetAllCharacters().Where(ch => ch != Me && !ch.IsDead() &&
                    (ch.GetHoverName() + " " + ch.name).IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(ch => Vector3.Distance(ch.transform.position, Me.transform.position)).FirstOrDefault();
            if (!c) { System.Console.WriteLine($"no '{what}' around"); return; }
            // At its middle, so a throw meets a small creature too.
            Me.SetLookDir((c.GetCenterPoint() - Me.GetEyePoint()).normalized, 0f);
            return;
        }
        var dir = to - Me.transform.position;
        dir.y = 0f;
        Me.SetLookDir(dir.normalized, 0f);
    }

    /// <summary>The first inventory item whose name or prefab name holds the text.</summary>
    static ItemDrop.ItemData Item(string what)
    {
        var item = Me.GetInventory().GetAllItems().FirstOrDefault(i =>
            (Localization.instance.Localize(i.m_shared.m_name) + " " + (i.m_dropPrefab ? i.m_dropPrefab.name : ""))
            .IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0);
        if (item == null) System.Console.WriteLine($"no '{what}' in the inventory");
        return item;
    }
}
