// Stands in for Il2CppSLZ.Marrow.Hand (BONELAB's physical rig hand): a component on each of the
// rig's hands. m_CurrentAttachedGO is what the hand holds right now (null when empty); the host
// sets it when the player grabs or lets go, and BoneLib's Player.GetObjectInHand reads it.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Hand : Component
    {
        public GameObject? m_CurrentAttachedGO;
    }
}
