using HarmonyLib;
using UnityEngine;

namespace LostCity.Game
{
    /// <summary>Raises the left hand to the phone while it is shown: the left
    /// hand's IK target is put at the phone's hold point, and the left arm's
    /// IK is weighted by how far the phone is raised. The right arm's IK is
    /// let go while that hand holds and reaches for nothing.</summary>
    [HarmonyPatch]
    internal static class PhoneIK
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAnimations), "ConfigureIK")]
        private static void Target(CharacterAnimations __instance)
        {
            var c = __instance.character;
            var phone = AlertPhone.For(c);
            if (phone == null || phone.Arm <= 0 || c.refs.IKHandTargetLeft == null) return;
            var dir = c.data.lookDirection.sqrMagnitude > .5f ? c.data.lookDirection : c.transform.forward;
            var up = c.data.lookDirection_Up.sqrMagnitude > .5f ? c.data.lookDirection_Up : Vector3.up;
            c.refs.IKHandTargetLeft.SetPositionAndRotation(
                AlertPhone.HoldPoint(c), Quaternion.LookRotation(dir, up));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAnimations), "HandleIK")]
        private static void Weights(CharacterAnimations __instance)
        {
            var c = __instance.character;
            var phone = AlertPhone.For(c);
            if (phone == null || c.refs.ikRig == null || c.refs.ikLeft == null) return;
            float arm = phone.Arm;
            if (arm <= 0) return;
            phone.FreeHandRotation(c);
            c.refs.ikRig.weight = 1;
            c.refs.ikLeft.weight = arm;
            // The right arm is only let go when nothing is using it.
            if (c.data.currentItem == null && !c.data.isReaching && c.refs.ikRight != null)
                c.refs.ikRight.weight = 0;
        }
    }
}
