/*
 * Plays the labs' button presses into the local scout's input, the same fields the devices fill.
 * After the game has sampled the devices it applies ZiplineLab's and MilkLab's flags: the primary
 * and secondary use are held while their Time.time deadlines lie ahead (pressed on the first poll,
 * released on the first poll after), the scout walks forward while MilkLab.MoveUntil lies ahead,
 * and ZiplineLab.TapInteract is one Interact press that releases on the next poll. Outside a lab
 * every deadline is in the past, so the player's own input passes untouched.
 */
using HarmonyLib;
using UnityEngine;

namespace LostCity.Dev;

[HarmonyPatch(typeof(CharacterInput), "Sample")]
internal static class LabInputPatch
{
    static bool _primary, _secondary, _tapHeld;

    static void Postfix(CharacterInput __instance)
    {
        Character local = Character.localCharacter;
        if (local == null || __instance.gameObject != local.gameObject)
        {
            return;
        }
        float now = Time.time;
        bool primary = now < ZiplineLab.HoldPrimaryUntil || now < MilkLab.HoldPrimaryUntil;
        if (primary || _primary)
        {
            __instance.usePrimaryIsPressed = primary;
            __instance.usePrimaryWasPressed = primary && !_primary;
            __instance.usePrimaryWasReleased = !primary;
        }
        _primary = primary;
        bool secondary = now < MilkLab.HoldSecondaryUntil;
        if (secondary || _secondary)
        {
            __instance.useSecondaryIsPressed = secondary;
            __instance.useSecondaryWasPressed = secondary && !_secondary;
            __instance.useSecondaryWasReleased = !secondary;
        }
        _secondary = secondary;
        if (now < MilkLab.MoveUntil)
        {
            __instance.movementInput = Vector2.up;
        }
        if (ZiplineLab.TapInteract)
        {
            ZiplineLab.TapInteract = false;
            __instance.interactWasPressed = true;
            __instance.interactIsPressed = true;
            __instance.interactWasReleased = false;
            _tapHeld = true;
        }
        else if (_tapHeld)
        {
            _tapHeld = false;
            __instance.interactIsPressed = false;
            __instance.interactWasReleased = true;
        }
    }
}
