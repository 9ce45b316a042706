/*
 * Puts one phone object per character into the world for a fixed span, raising it and lowering it
 * again along a smoothstep curve. Each frame it picks where the phone sits: in the local player's
 * left hand while that pose stays on camera, floating before the camera when the hand is busy or
 * has been off-screen too long once fully raised, or above another character's left hand. A static
 * dictionary keyed by character holds the live phone; Show replaces it, For looks it up, and
 * OnDestroy or Reset clears it. Meshes and body materials are built lazily once and shared by
 * every phone, while the screen materials come from the AlertScreen passed in.
 */
using System.Collections.Generic;
using LostCity.Core;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Game
{
    /// <summary>The evacuation phone: a 16 × 36cm body with a 13 × 26cm
    /// screen showing the 48 × 96 texture that <see cref="AlertScreen"/>
    /// paints. For the local player it rides in the left hand while it can be
    /// seen there, and floats in front of the camera otherwise. Carried by
    /// anyone else, it sits above their left hand, facing away from their
    /// head.</summary>
    public sealed class AlertPhone : MonoBehaviour
    {
        /// <summary>
        /// Body width, height and thickness in metres; with Grip, H sets how far the body centre
        /// sits above the hand point (H / 2 - Grip = 0.16).
        /// </summary>
        private const float W = 0.16f, H = 0.36f, T = 0.022f;
        private const float ScreenW = 0.13f, ScreenH = 0.26f;
        private const float Top = 0.020f;
        private const float Grip = 0.020f;
        private const float ScreenY = 0.030000016f;
        /// <summary>
        /// Seconds spent raising at the start and lowering after the shown span, so a phone lives
        /// from _start to _start + _seconds + RaiseSeconds.
        /// </summary>
        private const float RaiseSeconds = 0.35f;
        /// <summary>
        /// When set, the local player's phone takes the Others path and sits above the hand as
        /// other characters' phones do, instead of using first-person placement.
        /// </summary>
        public static bool DevInHand;

        /// <summary>
        /// The current material set, so Look swaps materials only on a change; None makes the first
        /// call apply.
        /// </summary>
        private enum Mode { None, Floating, Held, Others }
        /// <summary>
        /// Live phone per character; a later Show for the same character destroys the old one, and
        /// OnDestroy removes an entry only while it still points at that phone.
        /// </summary>
        private static readonly Dictionary<Character, AlertPhone> Up =
            new Dictionary<Character, AlertPhone>();
        private static Mesh _bodyMesh, _screenMesh;
        private static Material _bodyOverlay, _bodyWorld, _bodyHeld;

        public Character Scout { get; private set; }
        private AlertScreen _screen;
        private float _start, _seconds;
        private bool _local, _firstPerson;
        private Mode _mode = Mode.None;
        /// <summary>
        /// Seconds in a row that the held pose has been outside the camera view; reset to 0
        /// whenever it is seen.
        /// </summary>
        private float _unseen;
        private MeshRenderer _body, _face;

        public static AlertPhone Show(Character scout, AlertScreen screen,
                                      float start, float seconds)
        {
            // A null character gets no phone, and the caller gets null.
            if (scout == null) return null;
            // The old phone's destruction is deferred to the frame's end, so its OnDestroy runs
            // after the entry has been overwritten and leaves the new phone registered.
            if (Up.TryGetValue(scout, out var old) && old != null)
                Object.Destroy(old.gameObject);
            Meshes();

            var go = new GameObject("LostCity_AlertPhone_" + scout.name);
            var p = go.AddComponent<AlertPhone>();
            p.Scout = scout;
            p._screen = screen;
            p._start = start;
            p._seconds = seconds;
            // Decided once: a phone made for another character never uses first-person placement.
            p._local = scout == Character.localCharacter;

            p._body = Part(go.transform, "Body", _bodyMesh);
            p._face = Part(go.transform, "Screen", _screenMesh);
            // Look needs both renderers, so it can only run after the parts exist; it fixes the
            // materials before the first LateUpdate.
            p.Look(p._local ? Mode.Floating : Mode.Others);
            Up[scout] = p;
            return p;
        }

        /// <summary>
        /// Child object with the shared mesh and no shadows; its material is set later by Look.
        /// </summary>
        private static MeshRenderer Part(Transform parent, string name, Mesh mesh)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        public static AlertPhone For(Character c)
        {
            // The p != null test drops an entry whose phone was destroyed but not yet removed, as
            // a destroyed Unity object compares equal to null.
            return c != null && Up.TryGetValue(c, out var p) && p != null ? p : null;
        }

        public float Raise
        {
            get
            {
                // Ramps from 0 to 1 over RaiseSeconds after _start and from 1 to 0 over
                // RaiseSeconds after _start + _seconds, and the lesser wins. With _seconds 10, f
                // is 0.5 at 0.175 s in and again at 10.175 s in, since (10.35 - 10.175) / 0.35 =
                // 0.5.
                float f = Mathf.Min(
                    Mathf.Clamp01((Time.time - _start) / RaiseSeconds),
                    Mathf.Clamp01((_start + _seconds + RaiseSeconds - Time.time) / RaiseSeconds));
                // Smoothstep eases both ends: f 0.5 stays 0.5, and f 0.25 gives 0.0625 × 2.5 =
                // 0.15625.
                return f * f * (3 - 2 * f);
            }
        }

        /// <summary>0 while the owner's hand is not free; otherwise rises to 1
        /// as the phone is raised.</summary>
        public float Arm => HandFree(Scout) ? Raise : 0;

        /// <summary>
        /// Null counts as busy; any one of these states means the left hand can't take the phone.
        /// </summary>
        public static bool HandFree(Character c)
        {
            if (c == null) return false;
            var d = c.data;
            return !(d.dead || d.passedOut || d.fullyPassedOut || d.isClimbing
                     || d.isRopeClimbing || d.isVineClimbing || d.isCarried || d.fallSeconds > 0);
        }

        /// <summary>
        /// World point that the left hand's IK aims at: closer, lower and near the view centre when
        /// the phone is placed first-person, otherwise out to the left side; c must not be null.
        /// </summary>
        public static Vector3 HoldPoint(Character c)
        {
            var phone = For(c);
            var dir = c.data.lookDirection;
            var right = c.data.lookDirection_Right;
            var up = c.data.lookDirection_Up;
            // A look direction with squared length under 0.5 counts as unset, and the body's own
            // axes with world up are used instead.
            if (dir.sqrMagnitude < .5f) { dir = c.transform.forward; right = c.transform.right; up = Vector3.up; }
            // _firstPerson holds the decision from the most recent LateUpdate.
            if (phone != null && phone._firstPerson)
                return c.Head + dir * 0.5f - right * 0.030f - up * 0.12f;
            return c.Head + dir * 0.55f - right * 0.14f + up * 0.02f;
        }

        private static Camera ViewCamera()
        {
            var mc = MainCamera.instance;
            // Prefers the game's camera and falls back to Camera.main; a null result sends the
            // phone down the Others path.
            return mc != null && mc.cam != null ? mc.cam : Camera.main;
        }

        private void LateUpdate()
        {
            // Removes itself once fully lowered or when the character is gone; OnDestroy then
            // restores the IK weight and clears the registry entry.
            if (Scout == null || Time.time > _start + _seconds + RaiseSeconds)
            {
                Object.Destroy(gameObject);
                return;
            }
            float raise = Raise;
            var cam = ViewCamera();
            // First-person placement needs the local, living character, a camera, and no other
            // character being observed.
            bool both = _local && !DevInHand && cam != null && !Scout.data.dead
                        && (Character.observedCharacter == null || Character.observedCharacter == Scout);
            _firstPerson = both;
            var hand = Scout.GetBodypart(BodypartType.Hand_L);
            // Below 1% raise the parts are hidden, though still moved each frame.
            bool any = raise > 0.01f;

            if (both)
            {
                var eye = cam.transform;
                // Lifted along the camera's up so the grip point lands on the hand; null when
                // there is no hand or it isn't free.
                var pose = hand == null || !HandFree(Scout) ? (Vector3?)null
                    : hand.transform.position + eye.up * (H / 2 - Grip);
                if (pose.HasValue)
                {
                    // Camera space, with z forward; vert is the half-height of the view at
                    // distance 1.
                    var local = eye.InverseTransformPoint(pose.Value);
                    float vert = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                    // Seen when at least 0.25 m ahead, inside both side edges with the half width
                    // added, below the top edge, and above the bottom edge with its lower end
                    // raised by Grip plus 0.06. Example: at fov 60, vert ≈ 0.577, so at z = 0.5
                    // the top limit is 0.289 and local.y may reach 0.289 - 0.18 = 0.109.
                    bool inView = local.z > 0.25f
                                  && Mathf.Abs(local.x) + W / 2 < vert * cam.aspect * local.z
                                  && local.y + H / 2 < vert * local.z
                                  && local.y - H / 2 + Grip + 0.06f > -vert * local.z;
                    // Counts only while a pose exists; with no pose the count keeps its value.
                    _unseen = inView ? 0 : _unseen + Time.deltaTime;
                }
                // While raising or lowering it always stays in hand; once fully raised, it stays
                // until it has been out of view for 0.3 s in a row.
                if (pose.HasValue && (raise < 1 || _unseen < .3f))
                {
                    // While it can be seen in the hand, the screen stays there.
                    Look(Mode.Held);
                    // Faces the eye with a small fixed tilt.
                    transform.SetPositionAndRotation(pose.Value,
                        Quaternion.LookRotation(pose.Value - eye.position, eye.up)
                        * Quaternion.Euler(-8, 0, -5));
                }
                else
                {
                    // Out of view for too long once raised, or no free hand:
                    // it floats in front of the camera, swaying a little.
                    Look(Mode.Floating);
                    // Time since start drives two slow sine sways of a few millimetres.
                    float t = Time.time - _start;
                    var ideal = eye.position + eye.forward * 0.62f - eye.right * ScreenW
                                - eye.up * ScreenW + eye.up * (0.004f * Mathf.Sin(t * 2.1f))
                                + eye.right * (0.003f * Mathf.Sin(t * 1.3f));
                    // Slides up from 0.5 m below its resting spot as raise goes from 0 to 1, and
                    // back down while lowering.
                    var target = Vector3.Lerp(ideal - eye.up * 0.5f, ideal, raise);
                    transform.SetPositionAndRotation(target,
                        Quaternion.LookRotation(target - eye.position, eye.up)
                        * Quaternion.Euler(-4, 6, -9));
                }
            }
            else
            {
                Look(Mode.Others);
                // With no hand there is nothing to hold it, so it is hidden.
                if (hand == null) { any = false; }
                else
                {
                    // Above the grip, turning as the owner turns, facing away
                    // from their head.
                    var up = Scout.data.lookDirection_Up.sqrMagnitude > .5f
                             ? Scout.data.lookDirection_Up : Vector3.up;
                    var pos = hand.transform.position + up * (H / 2 - Grip);
                    var away = pos - Scout.Head;
                    // LookRotation needs a non-zero vector, so within 1 cm of the head the look
                    // direction is used instead.
                    if (away.sqrMagnitude < .0001f) away = Scout.data.lookDirection;
                    transform.SetPositionAndRotation(pos, Quaternion.LookRotation(away, up));
                }
            }
            _body.enabled = _face.enabled = any;
        }

        private void Look(Mode mode)
        {
            if (mode == _mode) return;
            _mode = mode;
            // Floating draws over the world with the ZTest Always body; Held uses a depth-tested
            // unlit body; Others uses the city's metal material when there is one.
            _body.sharedMaterial = mode == Mode.Floating ? BodyOverlay()
                                 : mode == Mode.Held ? BodyHeld() : BodyWorld();
            _face.sharedMaterial = mode == Mode.Floating ? _screen.Overlay : _screen.World;
            gameObject.layer = 0;
        }

        /// <summary>
        /// Negative means nothing is saved; any saved weight is 0 or more.
        /// </summary>
        private float _savedRotationWeight = -1;

        /// <summary>Turns off the target rotation of the left hand's IK while
        /// the phone is raised, keeping the old weight to give back.</summary>
        internal void FreeHandRotation(Character c)
        {
            // Saves only once per phone, so calls on later frames don't overwrite the real weight
            // with the 0 set here.
            if (_savedRotationWeight >= 0 || c.refs.ikLeft == null) return;
            _savedRotationWeight = c.refs.ikLeft.data.targetRotationWeight;
            c.refs.ikLeft.data.targetRotationWeight = 0;
        }

        private void RestoreHandRotation()
        {
            if (_savedRotationWeight < 0 || Scout == null || Scout.refs.ikLeft == null) return;
            Scout.refs.ikLeft.data.targetRotationWeight = _savedRotationWeight;
            _savedRotationWeight = -1;
        }

        private void OnDestroy()
        {
            RestoreHandRotation();
            // Leaves the entry alone if Show has already registered a newer phone.
            if (Scout != null && Up.TryGetValue(Scout, out var p) && p == this)
                Up.Remove(Scout);
        }

        // ---- what it is made of --------------------------------------

        private static void Meshes()
        {
            // Built once for all phones; later calls return at once.
            if (_bodyMesh != null) return;

            // Takes a colour in gamma space and stores its linear value as the vertex colour.
            Color32 Lin(byte r, byte g, byte b) =>
                (Color32)((Color)new Color32(r, g, b, 255)).linear;
            var body = new MeshBuilder();
            // Main body box; the smaller boxes after it add details in darker or lighter greys.
            body.Box(0, Vector3.zero, new Vector3(W, H, T), Lin(38, 38, 44));
            body.Box(0, new Vector3(-W * .24f, .1368f, .013f), new Vector3(.045f, .045f, .005f), Lin(22, 22, 26));
            body.Box(0, new Vector3(.0815f, .0792f, 0), new Vector3(.004f, .05f, .008f), Lin(60, 60, 68));
            body.Box(0, new Vector3(0, .17f, -.012f), new Vector3(.03f, .005f, .002f), Lin(14, 14, 16));
            _bodyMesh = body.ToMesh("LostCity_PhoneBody", 1);

            // The screen itself: a quad just in front of the body's face.
            var sy = ScreenY;
            var sw = ScreenW / 2;
            var sh = ScreenH / 2;
            // Just in front of the body's front face at -T / 2 = -0.011, so the quad isn't buried
            // inside the box.
            float z = -.0122f;
            _screenMesh = new Mesh { name = "LostCity_PhoneScreen" };
            // v runs up the screen, with row 0 of the texture at the bottom.
            _screenMesh.vertices = new[]
            {
                new Vector3(-sw, sy - sh, z), new Vector3(-sw, sy + sh, z),
                new Vector3(sw, sy + sh, z), new Vector3(sw, sy - sh, z),
            };
            _screenMesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            _screenMesh.colors32 = new[] { Piece.White, Piece.White, Piece.White, Piece.White };
            _screenMesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            // Two triangles, clockwise as seen from the -z side, matching the Vector3.back
            // normals.
            _screenMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            _screenMesh.RecalculateBounds();
        }

        /// <remarks>ZTest Always, so it draws over the world.</remarks>
        private static Material BodyOverlay()
        {
            if (_bodyOverlay == null)
                _bodyOverlay = Unlit(Texture2D.whiteTexture, true, 3100, "LostCity_PhoneBodyOverlay");
            return _bodyOverlay;
        }

        private static Material BodyHeld()
        {
            if (_bodyHeld == null)
                _bodyHeld = Unlit(Texture2D.whiteTexture, false, 3000, "LostCity_PhoneBodyHeld");
            return _bodyHeld;
        }

        private static Material BodyWorld()
        {
            // Cached until Reset, because it depends on the current city.
            if (_bodyWorld != null) return _bodyWorld;
            var city = CityRuntime.Current;
            _bodyWorld = city != null && city.Materials != null
                ? city.Materials.For(Surface.Metal)
                : Unlit(Texture2D.whiteTexture, false, 3000, "LostCity_PhoneBody");
            return _bodyWorld;
        }

        /// <summary>An unlit material, the same under any light; an overlay
        /// one ignores depth.</summary>
        internal static Material Unlit(Texture tex, bool overlay, int queue, string name)
        {
            // UI/Default is tried first; its unity_GUIZTestMode property sets the depth test.
            var shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
            var m = new Material(shader) { name = name, mainTexture = tex, renderQueue = queue };
            // Always ignores depth, for overlays; LessEqual depth-tests like ordinary geometry.
            m.SetInt("unity_GUIZTestMode",
                overlay ? (int)UnityEngine.Rendering.CompareFunction.Always
                        : (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            return m;
        }

        internal static void Reset()
        {
            // Iterates a copy so the dictionary can be cleared right after; the phones' deferred
            // OnDestroy then finds no entry to remove.
            foreach (var p in new List<AlertPhone>(Up.Values))
                if (p != null) Object.Destroy(p.gameObject);
            Up.Clear();
            // The world material comes from the city, which may be another one
            // next time.
            _bodyWorld = null;
        }
    }
}
