namespace SlingMod;

using UnityEngine;

// The buzz in the hand that holds a stretched strap.
internal sealed partial class Strap
{
    private const float BuzzFrom = 1.04f;     // stretch where the buzz starts
    private const float BuzzEvery = 0.12f;    // seconds between pulses

    // Pulses each hand holding the strap while it is stretched, stronger the
    // more it is stretched.
    private void UpdateBuzz(float stretch)
    {
        if (!SlingSettings.TensionBuzz.Value || stretch < BuzzFrom || Time.time < nextBuzz)
            return;
        float amount = Mathf.Clamp01((stretch - BuzzFrom) * 3f) * 0.5f * SlingSettings.StretchBuzz.Value;
        bool buzzed = false;
        for (int h = 0; h < 2; h++)
        {
            if (HandIdx[h] < 0)
                continue;
            Feedback.Pulse(h == 1, amount);
            buzzed = true;
        }
        if (buzzed)
            nextBuzz = Time.time + BuzzEvery;
    }
}
