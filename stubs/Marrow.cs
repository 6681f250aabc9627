// Stands in for BONELAB's Il2CppSLZ.Marrow: the player's rig and the head it tracks.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager
    {
        public PhysicsRig physicsRig;
    }

    public class PhysicsRig
    {
        public Transform m_head;
    }
}
