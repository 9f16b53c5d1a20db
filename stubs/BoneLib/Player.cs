// Stands in for BoneLib's Player: quick access to the local player's rig (head, hands,
// controllers) and to what each hand holds. The host builds the rig and hands it over with
// SetRig (ClearRig when leaving a level); what a hand holds is the hand's m_CurrentAttachedGO.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static Transform? Head { get; private set; }
        public static Hand? LeftHand { get; private set; }
        public static Hand? RightHand { get; private set; }
        public static BaseController? LeftController { get; private set; }
        public static BaseController? RightController { get; private set; }

        public static bool HandsExist => LeftHand != null && RightHand != null;
        public static bool ControllersExist => LeftController != null && RightController != null;

        public static GameObject? GetObjectInHand(Hand? hand)
        {
            if (hand == null) return null;
            GameObject? held = hand.m_CurrentAttachedGO;
            return held == null ? null : held;
        }

        public static void SetRig(Transform head, Hand leftHand, Hand rightHand,
            BaseController leftController, BaseController rightController)
        {
            Head = head;
            LeftHand = leftHand;
            RightHand = rightHand;
            LeftController = leftController;
            RightController = rightController;
        }

        public static void ClearRig()
        {
            Head = null;
            LeftHand = RightHand = null;
            LeftController = RightController = null;
        }
    }
}
