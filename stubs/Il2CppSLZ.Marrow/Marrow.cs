// Stand-in for the game's Marrow rig types: a hand with its palm, controller grip and attachment,
// and the physics rig. The host places and drives them.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class BaseController
    {
        // How hard the grip button is squeezed, 0 to 1.
        public float GripForce;

        public float GetGripForce() => GripForce;
    }

    public class Hand : MonoBehaviour
    {
        public Transform palmPositionTransform;
        public BaseController Controller;
        // What the game itself has put in this hand, if anything.
        public GameObject AttachedObject;

        public bool HasAttachedObject() => AttachedObject != null;
    }

    public class PhysicsRig : MonoBehaviour { }
}
