using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace LostCity.Dev;

/// What the level costs, by place -- renderers, LOD0 triangles and colliders for every child of each map
/// segment, for the City as a whole and for each of the City's children.
/// Triangles count once per renderer; a shared mesh is not de-duplicated, so read the total as an upper bound.
public static class PerfReport
{
    public static string Describe(Transform cityRoot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("== Geometry budget (renderers / LOD0 triangles / colliders)");
        var map = GameObject.Find("Map");
        if (map != null)
            foreach (Transform segment in map.transform)
                foreach (Transform child in segment)
                    sb.AppendLine($"  {segment.name}/{child.name,-16} {Count(child)}");
        if (cityRoot != null) sb.AppendLine($"  {"LostCity",-24} {Count(cityRoot)}");
        if (cityRoot != null) foreach (Transform child in cityRoot)
                sb.AppendLine($"    {child.name,-22} {Count(child)}");

        return sb.ToString();
    }

    private static string Count(Transform root)
    {
        var inLod = new HashSet<Renderer>();
        foreach (var lod in root.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = lod.GetLODs();
            for (var i = 1; i < lods.Length; i++)
                foreach (var r in lods[i].renderers) if (r != null) inLod.Add(r);
        }

        var draws = 0;
        long triangles = 0;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (inLod.Contains(r)) continue;
            Mesh mesh = null;
            if (r is MeshRenderer) { var mf = r.GetComponent<MeshFilter>(); if (mf != null) mesh = mf.sharedMesh; }
            else if (r is SkinnedMeshRenderer s) mesh = s.sharedMesh;
            if (mesh == null) continue;
            draws++;
            for (var i = 0; i < mesh.subMeshCount; i++)
                if (mesh.GetTopology(i) == MeshTopology.Triangles) triangles += mesh.GetIndexCount(i) / 3;
        }

        var colliders = root.GetComponentsInChildren<Collider>(true).Length;
        return $"{draws,6} / {triangles,9:N0} / {colliders,6}";
    }
}
