// Stands in for BoneLib's Hooking: the game events a mod subscribes to. Here the host raises them:
// RaiseGrabObject when a rig hand takes hold of an object, RaiseLevelUnloaded when a level goes away.
// (BoneLib has no gun-fire event here; a mod watches Gun.Fire itself.)
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Hooking
    {
        public static event Action<GameObject, Hand>? OnGrabObject;
        public static event Action? OnLevelUnloaded;

        public static void RaiseGrabObject(GameObject grabbed, Hand hand) => OnGrabObject?.Invoke(grabbed, hand);

        public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
    }
}
