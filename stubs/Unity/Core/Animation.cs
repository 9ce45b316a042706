// Stand-in for UnityEngine (Unity 6) and UnityEngine.Animations.Rigging: Animator and the rig constraints the project touches, holding their values (nothing is animated).
namespace UnityEngine
{
    public class Animator : Behaviour
    {
    }
}

namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        public float weight { get; set; } = 1f;
    }

    public struct TwoBoneIKConstraintData
    {
        public float targetRotationWeight { get; set; }
    }

    public class TwoBoneIKConstraint : MonoBehaviour
    {
        private TwoBoneIKConstraintData m_Data = new TwoBoneIKConstraintData { targetRotationWeight = 1f };

        public ref TwoBoneIKConstraintData data => ref m_Data;

        public float weight { get; set; } = 1f;
    }
}
