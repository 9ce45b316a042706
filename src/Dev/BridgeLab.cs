/*
 * AutoTestLab 'bridges': rope bridges of several lengths, built with different sag values and deck
 * scales and shot from the side and along the deck. Each one is a copy of a rope bridge the city
 * built (the vanilla bridge with its breaking scripts already stripped), stretched high above the
 * city the way DeferredVine stretches the real ones, with the hang and the deck's width scale
 * changed. A ray down at the middle measures where the walkway really sags to; each copy is
 * destroyed again after its shots.
 */
using System;
using System.Collections;
using System.Linq;
using LostCity.Game;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Dev;

public static class BridgeLab
{
    private static readonly float[] Lengths = { 8f, 16f, 28f, 40f };
    private static readonly float[] Sags = { 0.04f, 0.08f, 0.12f };
    private static readonly float[] DeckScales = { 0.8f, 1f, 1.25f };

    public static IEnumerator Run(Action<string> note)
    {
        CityState s = CityRuntime.Current;
        JungleVine template = s?.Root != null
            ? s.Root.GetComponentsInChildren<JungleVine>(true).FirstOrDefault(v => v.name.StartsWith("RopeBridge_", StringComparison.Ordinal)
                && v.GetComponent<BridgeWear>() == null)
            : null;
        if (template == null)
        {
            note("bridges lab: no rope bridge in this city to copy");
            yield break;
        }
        CityLayout lay = s.Layout;
        SlotFrame f = s.Frame;
        var holder = new GameObject("LostCity_BridgeLab");
        float x0 = (lay.XMin + lay.XMax) * 0.5f;
        float y = lay.PlateauTop + 25f;
        float z = lay.WallZ * 0.5f;
        int made = 0;
        foreach (float length in Lengths)
        {
            foreach (float sag in Sags)
            {
                foreach (float scale in DeckScales)
                {
                    Vector3 from = f.ToWorld(new Vector3(x0 - length * 0.5f, y, z));
                    Vector3 to = f.ToWorld(new Vector3(x0 + length * 0.5f, y, z));
                    GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, holder.transform, true);
                    copy.name = $"LabBridge_{length:0}m_sag{sag:0.00}_deck{scale:0.00}";
                    DeferredVine deferred = copy.GetComponent<DeferredVine>();
                    if (deferred != null)
                    {
                        UnityEngine.Object.DestroyImmediate(deferred);
                    }
                    JungleVine vine = copy.GetComponent<JungleVine>();
                    copy.transform.SetPositionAndRotation(from, Quaternion.identity);
                    copy.transform.localScale = Vector3.one;
                    float stretch = length / Mathf.Max(1f, vine.meshLength);
                    vine.boxShape = new Vector2(HangBridges.Strip * scale / Mathf.Max(0.05f, stretch), vine.boxShape.y);
                    float hang = -length * sag;
                    string built;
                    try
                    {
                        vine.ForceBuildVine(from, to, hang, (from + to) * 0.5f + Vector3.up * hang);
                        Transform mesh = copy.transform.Find("Mesh");
                        if (mesh != null)
                        {
                            mesh.localScale = new Vector3(mesh.localScale.x * scale, mesh.localScale.y, mesh.localScale.z);
                        }
                        vine.SetRendererBounds();
                        built = "built";
                    }
                    catch (Exception e)
                    {
                        built = "BUILD FAILED: " + e.Message;
                    }
                    yield return null;

                    Physics.SyncTransforms();
                    Vector3 mid = (from + to) * 0.5f;
                    float dip = float.NaN;
                    foreach (RaycastHit h in Physics.RaycastAll(mid + Vector3.up * 3f, Vector3.down, length + 6f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        if (h.collider.transform.IsChildOf(copy.transform) && (float.IsNaN(dip) || mid.y - h.point.y < dip))
                        {
                            dip = mid.y - h.point.y;
                        }
                    }
                    Vector3 along = (to - from).normalized;
                    Vector3 side = Vector3.Cross(Vector3.up, along);
                    DevTools.Shot(copy.name + "_side", mid - side * (length * 0.9f + 6f) + Vector3.up * 3f, mid + Vector3.up * hang * 0.5f, 1600, 900);
                    DevTools.Shot(copy.name + "_along", from - along * 6f + Vector3.up * 2.5f, mid + Vector3.up * hang, 1600, 900);
                    note($"bridges lab: {length:0} long, sag {sag:0.00} (hang {hang:F2}), deck x{scale:0.00}: {built}, walkway at the middle "
                        + (float.IsNaN(dip) ? "NOT FOUND" : $"{dip:F2} below the ends"));
                    UnityEngine.Object.Destroy(copy);
                    made++;
                }
            }
        }
        UnityEngine.Object.Destroy(holder);
        note($"bridges lab: done, {made} bridges from '{template.name}'");
    }
}
