namespace SlingMod
{
    // How one strap model is built: its shape, default hardware and the
    // numbers its band, tube or chain is swept with. Fields left out of an
    // entry stay 0 (or false), which means "none" for every extra.
    internal sealed class Recipe
    {
        public int Shape;                       // StrapModel.ShapeLegacy / Ribbon / Tube / Chain
        public int Fitting, Adjuster, Finish;   // the model's own hardware
        public float AdjAt;                     // where the adjuster sits, 0..1 along the band
        public float WidthScale;

        // Shading: the kind passed to Shading.At and its roughness.
        public byte Kind;
        public float Rough;

        // Ribbon: thickness, edge bevel, padding height and width, cuff lift,
        // stripe layout, stitches and studs.
        public float Tz, Bevel, PadH, PadW, Cuff;
        public int Stripe;
        public bool Stitch;
        public float StudPitch, StudR;

        // Tube: radius (times the width), ring sides, lobes with their depth
        // and twist, whipped ends, glow, beads and knots.
        public float TubeR;
        public int Sides, Lobes;
        public float LobeAmp, Twist;
        public bool Whip, Neon;
        public float BeadPitch, BeadMin;
        public int KnotCount;
        public float KnotAmp, KnotSigma;
    }
}
