// Stands in for Il2CppSLZ.Marrow.BaseController (BONELAB's VR controller) and its Haptor (the
// controller's vibration motor). The buttons are read by the mod through one method each:
// GetTriggerButton, GetGrabbingGrip, GetPrimaryInteractionButton (A/X) and
// GetSecondaryInteractionButton (B/Y). The host holds a button down with SetPressed. The motor
// buzzes with haptor.Haptic_Tap(amplitude); each buzz is announced through Haptor.Buzzed, for the
// host to show.
using System;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class BaseController : Component
    {
        public enum Button { Trigger, Grip, Primary, Secondary }

        private readonly bool[] pressed = new bool[4];

        public readonly Haptor haptor;

        public BaseController()
        {
            haptor = new Haptor(this);
        }

        public void SetPressed(Button button, bool down) => pressed[(int)button] = down;

        public bool GetTriggerButton() => pressed[(int)Button.Trigger];
        public bool GetGrabbingGrip() => pressed[(int)Button.Grip];
        public bool GetPrimaryInteractionButton() => pressed[(int)Button.Primary];
        public bool GetSecondaryInteractionButton() => pressed[(int)Button.Secondary];
    }

    public class Haptor
    {
        private readonly BaseController controller;

        internal Haptor(BaseController controller)
        {
            this.controller = controller;
        }

        public static event Action<BaseController, float>? Buzzed;

        public void Haptic_Tap(float amplitude)
        {
            Buzzed?.Invoke(controller, amplitude);
        }
    }
}
