/*
 * Marks a spawned zipline cable. When the cable's ForceBuildVine_RPC reaches this object it
 * records the cable's ends and which way is downhill, then draws the cable as a thin steel line
 * along the built vine. While the local scout holds this cable it hands the scout to ZiplineRide,
 * and the cable offers "ride" in place of the vine's usual prompt.
 */
using HarmonyLib;
using LostCity.Core;
using Photon.Pun;
using UnityEngine;

namespace LostCity.Game
{
    public sealed class ZiplineRope : MonoBehaviour
    {
        public Vector3 From;
        public Vector3 To;
        /// <summary>How far To lies below From; above 0 the ride ends at To.</summary>
        public float Downhill;
        public bool Built;

        const int Segments = 24;
        const float Radius = 0.035f;

        private JungleVine _vine;
        private GameObject _cable;

        private void Awake()
        {
            _vine = GetComponent<JungleVine>();
        }

        [PunRPC]
        private void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid)
        {
            From = from;
            To = to;
            Downhill = from.y - to.y;
            Built = true;
        }

        private void Update()
        {
            if (!Built || _vine == null) return;
            if (_cable == null) Draw();
            var c = Character.localCharacter;
            if (Holding(c)) ZiplineRide.Step(this, _vine, c);
            else ZiplineRide.Stop(this, c);
        }

        private void LateUpdate()
        {
            var c = Character.localCharacter;
            if (Built && Holding(c)) ZiplineRide.Hold(c);
        }

        private bool Holding(Character c) => c != null && c.data.isVineClimbing && c.data.heldVine == _vine;

        // A four-sided tube through points of the built vine, in the cable material.
        private void Draw()
        {
            var mb = new MeshBuilder();
            Vector3 prev = transform.InverseTransformPoint(_vine.GetPosition(0f, 1, 1));
            for (int i = 1; i <= Segments; i++)
            {
                Vector3 next = transform.InverseTransformPoint(_vine.GetPosition(i / (float)Segments, 1, 1));
                Vector3 along = next - prev;
                if (along.sqrMagnitude > 1e-6f)
                {
                    Vector3 side = Vector3.Cross(along, Vector3.up);
                    if (side.sqrMagnitude < 1e-6f) side = Vector3.right;
                    side = side.normalized * Radius;
                    Vector3 up = Vector3.Cross(side, along).normalized * Radius;
                    foreach (Vector3 o in new[] { side, up, -side, -up })
                    {
                        Vector3 w = Vector3.Cross(along.normalized, o);
                        mb.Face(0, prev + o - w, next + o - w, next + o + w, prev + o + w, o, new Color32(255, 255, 255, 255));
                    }
                }
                prev = next;
            }
            _cable = new GameObject("Cable");
            _cable.transform.SetParent(transform, false);
            _cable.AddComponent<MeshFilter>().sharedMesh = mb.ToMesh("LostCity_ZiplineCable", 1);
            var r = _cable.AddComponent<MeshRenderer>();
            if (Zipline.CableMaterial != null) r.sharedMaterial = Zipline.CableMaterial;
        }
    }

    // A zipline cable is ridden, not climbed: its prompt says so.
    [HarmonyPatch(typeof(JungleVine), "GetInteractionText")]
    internal static class ZiplineRidePrompt
    {
        private static void Postfix(JungleVine __instance, ref string __result)
        {
            if (Zipline.RopeOf(__instance) != null) __result = LocalizedText.GetText(Zipline.RideKey, true);
        }
    }
}
