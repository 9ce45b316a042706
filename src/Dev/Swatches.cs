/*
 * A contact sheet of the city's materials: one square swatch per Surface, each with the material
 * the MaterialLibrary chose from this island, laid out in rows at a spot in the world and shot
 * whole and row by row (shots/swatches_<tag>*.png). swatches_<tag>.txt says which surface, material
 * and shader sits at which row and column. The swatches are removed again at once.
 */
using System;
using System.IO;
using System.Text;
using LostCity.Game;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Dev;

public static class Swatches
{
    private const int Columns = 6;
    private const float Size = 1.6f, Pitch = 1.8f;

    public static void ContactSheet(Vector3 worldPos, string tag)
    {
        MaterialLibrary materials = CityRuntime.Current?.Materials;
        if (materials == null)
        {
            Plugin.Log.LogInfo("Swatches: no city materials on this island.");
            return;
        }
        Quaternion facing = CityRuntime.Current.Frame != null ? CityRuntime.Current.Frame.Rotation : Quaternion.identity;
        Vector3 right = facing * Vector3.right, forward = facing * Vector3.forward;
        var surfaces = (Surface[])Enum.GetValues(typeof(Surface));
        int rows = (surfaces.Length + Columns - 1) / Columns;
        var holder = new GameObject("LostCity_Swatches");
        var txt = new StringBuilder();
        txt.AppendLine($"swatches '{tag}' at {worldPos}: {surfaces.Length} surfaces, {Columns} a row, top row first");
        for (int i = 0; i < surfaces.Length; i++)
        {
            int row = i / Columns, col = i % Columns;
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
            quad.name = "Swatch_" + surfaces[i];
            quad.transform.SetParent(holder.transform, false);
            quad.transform.SetPositionAndRotation(worldPos + right * ((col - (Columns - 1) * 0.5f) * Pitch)
                + Vector3.up * (((rows - 1) * 0.5f - row) * Pitch), facing);
            quad.transform.localScale = new Vector3(Size, Size, 1f);
            Material m = materials.For(surfaces[i]);
            quad.GetComponent<MeshRenderer>().sharedMaterial = m;
            txt.AppendLine($"  row {row} col {col}: {surfaces[i]} = {(m != null ? m.name + " [" + m.shader.name + "]" : "none")}");
        }
        DevTools.Shot("swatches_" + tag, worldPos - forward * (rows * Pitch + 4f), worldPos, 1920, 1080);
        for (int row = 0; row < rows; row++)
        {
            Vector3 centre = worldPos + Vector3.up * (((rows - 1) * 0.5f - row) * Pitch);
            DevTools.Shot($"swatches_{tag}_row{row}", centre - forward * (Columns * Pitch * 0.6f), centre, 1920, 540);
        }
        UnityEngine.Object.Destroy(holder);
        string dir = Path.Combine(DevDump.Folder, "shots");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "swatches_" + tag + ".txt"), txt.ToString());
        Plugin.Log.LogInfo($"Swatches '{tag}': {surfaces.Length} surfaces shot.");
    }
}
