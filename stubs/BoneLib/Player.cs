// Stand-in for BoneLib, the BONELAB modding library: only Player.GetPhysicsRig, which the mod finds by reflection.
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        // The player's physics rig: the live game object named PhysicsRig, else null.
        public static Transform GetPhysicsRig()
        {
            foreach (Transform transform in Object.FindObjectsOfType<Transform>())
            {
                if (transform.name == "PhysicsRig")
                {
                    return transform;
                }
            }
            return null;
        }
    }
}
