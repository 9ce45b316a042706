/*
 * AutoTestLab 'end': the city's end. It notes where the end campfire stands against the layout's
 * end point, the end wall and the plateau, how far the end was lifted and what the slot survey
 * found there; shoots the end from the city, both sides, above and from the fire looking back;
 * then warps the scout onto the end point, beside the fire and onto the measured landings of the
 * end cliff and notes for each whether the scout stands there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LostCity.Game;
using LostCity.Gen;
using UnityEngine;

namespace LostCity.Dev;

public static class EndLab
{
    public static IEnumerator Run(Action<string> note)
    {
        CityState s = CityRuntime.Current;
        if (s == null || s.EndFire == null)
        {
            note("end lab: no city on this island");
            yield break;
        }
        SlotFrame f = s.Frame;
        CityLayout lay = s.Layout;
        Vector3 fire = s.ToLocal(s.EndFire.transform.position);
        note($"end lab: fire at local {fire}, layout end point {lay.EndPoint} ({Vector3.Distance(fire, lay.EndPoint):F1} apart), "
            + $"end wall z {lay.WallZ:F1}, plateau {lay.PlateauTop:F1}, end lifted {s.EndLift:F1}, "
            + $"{s.Descent?.Count ?? 0} descent boulders, {(s.Ends != null ? s.Ends.Landings.Count + " landings measured on the end cliff" : "own dam (no slot ends)")}");

        Vector3 toward = lay.EndPoint - lay.StartPoint;
        toward.y = 0f;
        toward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, toward);
        DevTools.Shot("end_front", f.ToWorld(fire - toward * 60f + Vector3.up * 15f), f.ToWorld(fire), 1600, 900);
        DevTools.Shot("end_left", f.ToWorld(fire - side * 70f + Vector3.up * 10f - toward * 10f), f.ToWorld(fire + Vector3.down * 15f), 1600, 900);
        DevTools.Shot("end_right", f.ToWorld(fire + side * 70f + Vector3.up * 10f - toward * 10f), f.ToWorld(fire + Vector3.down * 15f), 1600, 900);
        DevTools.Shot("end_above", f.ToWorld(fire + Vector3.up * 80f - toward * 30f), f.ToWorld(fire), 1600, 900);
        DevTools.Shot("end_from_fire", f.ToWorld(fire + Vector3.up * 3f + toward * 2f), f.ToWorld(fire - toward * 80f + Vector3.down * 30f), 1600, 900);

        var stands = new List<(string name, Vector3 local)>
        {
            ("end point", lay.EndPoint),
            ("beside the fire", fire - toward * 2.5f),
        };
        if (s.Ends != null)
        {
            List<Vector3> landings = s.Ends.Landings;
            for (int i = 0; i < landings.Count; i += Mathf.Max(1, landings.Count / 3))
            {
                stands.Add(($"landing {i}", landings[i]));
            }
        }
        int ok = 0;
        foreach (var (name, local) in stands)
        {
            DevTools.WarpLocal(f.ToWorld(local + Vector3.up * 1.5f));
            yield return new WaitForSecondsRealtime(2.5f);
            Character c = Character.localCharacter;
            float dy = c.Center.y - f.ToWorld(local).y;
            bool good = c.data.isGrounded && dy > -1.5f && dy < 3f;
            if (good)
            {
                ok++;
            }
            note($"end lab: {name} at local {local}: {(good ? "ok " : "BAD")} dy {dy:F2}, grounded {c.data.isGrounded}, "
                + $"{Vector3.Distance(c.Center, s.EndFire.transform.position):F1} from the fire");
            Camera cam = Camera.main;
            if (cam != null)
            {
                DevTools.Shot("end_stand_" + name.Replace(' ', '_'), cam.transform.position, cam.transform.position + cam.transform.forward * 10f, 1600, 900);
            }
        }
        note($"end lab: done, {ok}/{stands.Count} spots standable");
    }
}
