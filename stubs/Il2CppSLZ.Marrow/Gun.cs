// Stands in for Il2CppSLZ.Marrow.Gun (a BONELAB firearm): a component on a gun's object. The host
// pulls the trigger by calling Fire(); the mod sees each shot through a Harmony postfix on Fire,
// so Fire stays a real method that is never inlined.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Gun : Component
    {
        /// <summary>
        /// Empty here, unlike the game's Fire.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
        }
    }
}
