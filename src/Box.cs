/*
 * Keeps the local player's Runemon party and species record as one BoxData, stored as JSON in the
 * player's custom data under Key. Box.Data loads it lazily and caches it per player. Each change
 * (Pokedex.Seen, Caught, Socket, Unsocket, Replace) edits that cache and then calls Save, which
 * writes the whole object back. Party slots hold mon uids, which Find resolves against mons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using Newtonsoft.Json;

namespace Pokeheim;

[Serializable]
public class BoxData
{
    public int trainer;
    public bool band;
    public float stanceLeft;
    public float specialLeft;
    public BagEntry[] bag;
    public int tip;
    public List<Mon> mons = new();

    /// <summary>Up to three, null when empty.</summary>
    public List<string> party = new();

    /// <summary>
    /// Holds mon uids; Unsocket drops a mon's uid from it.
    /// </summary>
    public List<string> active = new();
    /// <summary>Pokedex, seen.</summary>
    public List<string> seen = new();
    public List<string> caught = new();
}

/// <summary>Species record of seen and caught, not the mons kept.</summary>
public static class Pokedex
{
    public static void Seen(string species)
    {
        BoxData d = Box.Data;
        if (d == null || d.seen.Contains(species)) return;
        d.seen.Add(species);
        Box.Save();
    }

    public static void Caught(string species)
    {
        // Seen runs first, so every caught species is also in seen; a new catch can therefore save
        // twice.
        Seen(species);
        BoxData d = Box.Data;
        if (d == null || d.caught.Contains(species)) return;
        d.caught.Add(species);
        Box.Save();
    }
}

public static class Box
{
    public const string Key = "Pokeheim.Party.v2";
    public const int PartySize = 3;

    private static Player _owner;
    private static BoxData _data;

    public static BoxData Data
    {
        get
        {
            Player p = Player.m_localPlayer;
            if (!p) return null;
            // A different local player causes a reload from that player's data, replacing the
            // cache.
            if (p != _owner)
            {
                _owner = p;
                _data = Load(p);
            }

            return _data;
        }
    }

    private static BoxData Load(Player p)
    {
        BoxData d = new();
        if (p.m_customData.TryGetValue(Key, out string json))
        {
            try
            {
                d = JsonConvert.DeserializeObject<BoxData>(json) ?? new BoxData();
                Logger.LogInfo($"[Pokeheim] sockets loaded: {d.mons.Count} Runemon, Warden Rune {d.trainer}");
            }
            catch (Exception e)
            {
                // Bad JSON is kept under Key plus ".broken" while d stays a fresh BoxData, so the
                // next Save writes the empty box over Key. In either case party is padded with
                // nulls up to PartySize.
                p.m_customData[Key + ".broken"] = json;
                Logger.LogError("[Pokeheim] sockets could not be read, saved a copy as " +
                                $"{Key}.broken: {e.Message}");
            }
        }

        while (d.party.Count < PartySize) d.party.Add(null);
        return d;
    }

    public static void Save()
    {
        if (_owner && _data != null) _owner.m_customData[Key] = JsonConvert.SerializeObject(_data);
    }

    public static Mon Find(string uid) => uid == null ? null : Data?.mons.Find(m => m.uid == uid);

    /// <summary>
    /// Returns null for a slot outside 0 to 2, when there is no local player, or for an empty slot.
    /// </summary>
    public static Mon InSocket(int slot) =>
        Data != null && slot >= 0 && slot < PartySize ? Find(Data.party[slot]) : null;

    public static int Count => Data?.party.Count(uid => uid != null) ?? 0;


    public static void Socket(int slot, Mon mon)
    {
        Data.mons.Add(mon);
        Data.party[slot] = mon.uid;
        Save();
        Logger.LogInfo($"[Pokeheim] socket {slot + 1} + {mon.Summary()} ({mon.rune} rune)");
    }

    public static void Unsocket(int slot, Mon mon)
    {
        Data.mons.Remove(mon);
        Data.party[slot] = null;
        Data.active.Remove(mon.uid);
        Save();
        Logger.LogInfo($"[Pokeheim] socket {slot + 1} - {mon.Summary()}");
    }

    public static void Replace(BoxData data)
    {
        // Reading Data first binds _owner to the current player, so the next read doesn't reload
        // and discard the replacement.
        _ = Data;
        _data = data;
        while (_data.party.Count < PartySize) _data.party.Add(null);
        Save();
        Logger.LogInfo($"[Pokeheim] sockets replaced: {data.mons.Count} Runemon, Warden Rune {data.trainer}");
    }
}
