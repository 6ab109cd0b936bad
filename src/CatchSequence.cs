/*
 * Plays a catch attempt as a self-contained object: Begin clones the rune model at the throw point
 * and sets the fields, and Unity's Start launches the Run coroutine. Run lifts the clone to a
 * hover point and plays one wiggle per check passed plus one. It then either binds the creature to
 * a rune and records it in the Pokedex, or respawns it where it stood through Release; in both
 * cases the clone destroys itself. Hold, Bob, Side and Pose only place and orient the clone each
 * frame relative to the camera.
 */
using System.Collections;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    // The thrown rune's big round trip home: hanging in the air, shaking left and right, snapping open with a star burst on a catch.
    internal class CatchSequence : MonoBehaviour
    {
        /// <summary>
        /// Times are in seconds, MaxRoll in degrees and Hop in metres. Rise is used both for the
        /// lift and for the pause after a catch.
        /// </summary>
        private const float Rise = 0.8f;
        private const float WiggleTime = 1f;
        private const int Shakes = 2;
        private const float Gap = 1f;
        private const float MaxRoll = 42f;
        private const float Hop = 0.07f;

        /// <summary>
        /// Set by Begin right after AddComponent. Start runs later, before the first frame update,
        /// so Run sees them filled.
        /// </summary>
        private Mon _mon;
        private RuneDef _rune;
        private int _wiggles;
        private bool _caught;
        private Vector3 _pos;
        private Vector3 _scale;
        private Vector3 _standAt;
        private Quaternion _standRot;
        private Color _color;

        public static void Begin(Transform runeModel, Vector3 at, Transform stood, Mon mon, RuneDef rune, int passed)
        {
            var holder = UnityEngine.Object.Instantiate(runeModel.gameObject, at, Quaternion.identity);
            holder.name = "PH_CatchRune";
            holder.transform.localScale = runeModel.lossyScale * 1.5f;
            var seq = holder.AddComponent<CatchSequence>();
            seq._mon = mon;
            seq._rune = rune;
            // passed counts the checks passed. 3 or more is a catch with 3 wiggles; 1 gives 2
            // wiggles that break on the second; 0 gives a single wiggle that breaks.
            seq._caught = passed >= Shakes + 1;
            seq._wiggles = seq._caught ? Shakes + 1 : passed + 1;
            seq._pos = at + Vector3.up * 0.4f;
            seq._standAt = stood.position;
            seq._standRot = stood.rotation;
            seq._scale = holder.transform.localScale;
            seq._color = ItemIcons.Parse(GameData.BiomeColor(rune.biome), Color.white);
        }

        private void Start()
        {
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            Vector3 from = transform.position;
            Fx.Play(Fx.BallIn, from);
            MoveVfx.Sparks(from + Vector3.up * 0.5f, Color.white, new Color(1f, 0.3f, 0.3f), 0.35f, 30, 0.6f);
            MoveVfx.Sparks(from, _color, Color.white, 0.18f, 16, 0.9f);
            // The lift lerps by t / Rise. The last frame can stop just short of _pos, which the
            // next Hold covers by posing at Bob().
            for (float t = 0f; t < Rise; t += Time.deltaTime)
            {
                Pose(Vector3.Lerp(from, _pos, t / Rise), 0f);
                yield return null;
            }
            for (int i = 1; i <= _wiggles; i++)
            {
                yield return Hold(Gap);
                Fx.Play(Fx.Wiggle, _pos);
                MoveVfx.Sparks(_pos, _color, Color.white, 0.1f, 10, 0.6f);
                // Only the last wiggle of a failed catch breaks, and it runs 0.5 s instead of
                // WiggleTime.
                bool breaks = !_caught && i == _wiggles;
                float len = breaks ? 0.5f : WiggleTime;
                Vector3 side = Side();
                for (float t = 0f; t < len; t += Time.deltaTime)
                {
                    // k uses WiggleTime even for the shorter breaking wiggle, so that one stops
                    // halfway through its wave. The sine gives two full swings per wiggle, and
                    // fade lowers the amplitude toward 60%: at k 0.625 the roll peaks at 0.75 × 42
                    // = 31.5 degrees.
                    float k = t / WiggleTime;
                    float wave = Mathf.Sin(k * Mathf.PI * 2f * 2f);
                    float fade = 1f - k * 0.4f;
                    Pose(Bob() + side * (wave * Hop * fade), wave * MaxRoll * fade);
                    yield return null;
                }
                if (breaks) break;
            }
            string name = _mon.Def.name;
            if (_caught)
            {
                yield return Hold(Gap);
                Fx.Play(Fx.Wiggle, _pos);
                MoveVfx.Sparks(_pos, Color.white, _color, 0.3f, 24, 0.7f);
                MoveVfx.Stars(_pos);
                Fx.Play(Fx.Caught, _pos);
                Fx.Cry(_mon.Def, _pos);
                var player = Player.m_localPlayer;
                // Without a local player the creature is neither given nor recorded, and only a
                // warning is logged.
                if (player)
                {
                    BoundRune.Give(player, _rune, _mon);
                    Pokedex.Caught(_mon.species);
                    Sightings.OnCaught(_mon.Def);
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Gotcha! " + name + " was caught!");
                    Logger.LogInfo($"[Pokeheim] caught {_mon.Summary()} in a {_rune.name}");
                }
                else Logger.LogWarning($"[Pokeheim] {_mon.Summary()} caught with no local player: lost");
                // Keeps the clone visible for Rise seconds after the burst before it is destroyed.
                yield return Hold(Rise);
            }
            else
            {
                Fx.Play(Fx.Fled, _pos);
                Fx.Play(Fx.BallOut, _pos);
                MoveVfx.Sparks(_pos, Color.white, new Color(1f, 0.3f, 0.3f), 0.4f, 36, 0.7f);
                MoveVfx.Sparks(_pos, _color, Color.white, 0.15f, 20, 1f);
                Fx.Cry(_mon.Def, _pos);
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Oh no! " + name + " broke free!");
                Logger.LogInfo($"[Pokeheim] {_mon.Summary()} broke free during wiggle {_wiggles}; {_rune.name} broke");
                Release();
            }
            UnityEngine.Object.Destroy(gameObject);
        }

        // Back out with its exact moves, HP and stats.
        private void Release()
        {
            var prefab = ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(_mon.Def));
            if (!prefab)
            {
                Logger.LogWarning($"[Pokeheim] {_mon.Summary()} broke free but has no prefab: lost");
                return;
            }
            // Where it stood when the ball was thrown, not where it was caught two seconds later.
            var go = UnityEngine.Object.Instantiate(prefab, _standAt, _standRot);
            // The Mon goes both into the network object's data as JSON under ph_mon and straight
            // onto the PokeCreature.
            go.GetComponent<ZNetView>().GetZDO().Set("ph_mon", _mon.ToJson());
            var creature = go.GetComponent<PokeCreature>();
            creature.Mon = _mon;
            creature.ProvokedUntil = Time.time + 60f;
            // Health is the Mon's values times HealthScale: MaxHp 40, hp 10 and a scale of 5 give
            // 200 max and 50 current, logged as 25%.
            creature.Character.SetMaxHealth(_mon.MaxHp * creature.HealthScale);
            creature.Character.SetHealth(_mon.hp * creature.HealthScale);
            Logger.LogInfo($"[Pokeheim] {_mon.Summary()} is back out at {creature.Character.GetHealthPercentage():P0} health");
        }

        private IEnumerator Hold(float seconds)
        {
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                // Pulses the scale by up to 6% while waiting, then sets it back exactly so no
                // pulse leaves it enlarged.
                transform.localScale = _scale * (1f + 0.06f * Mathf.Sin(Time.time * 6f));
                Pose(Bob(), 0f);
                yield return null;
            }
            transform.localScale = _scale;
        }

        private Vector3 Side()
        {
            var cam = Utils.GetMainCamera();
            Vector3 right = cam ? cam.transform.right : Vector3.right;
            right.y = 0f;
            // Uses the camera's right vector flattened onto the ground. World right is the
            // fallback when there is no camera or that vector is nearly vertical.
            return right.sqrMagnitude > 0.001f ? right.normalized : Vector3.right;
        }

        private Vector3 Bob()
        {
            // Moves up and down by 4 cm around _pos.
            return _pos + Vector3.up * Mathf.Sin(Time.time * 2.5f) * 0.04f;
        }

        private void Pose(Vector3 pos, float roll)
        {
            var cam = Utils.GetMainCamera();
            Vector3 face = cam ? cam.transform.position - pos : Vector3.back;
            face.y = 0f;
            // Keeps the facing level, with Vector3.back as the fallback when the camera is
            // straight above the rune.
            if (face.sqrMagnitude < 0.001f) face = Vector3.back;
            // X first so the tilt happens after the facing is set: the hovering rune rocks instead of spinning to face the camera.
            transform.SetPositionAndRotation(pos,
                Quaternion.LookRotation(face) * Quaternion.Euler(0f, 0f, roll) * Quaternion.Euler(90f, 0f, 0f));
        }
    }
}
