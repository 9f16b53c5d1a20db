namespace SlingMod
{
    // The choices the menu cycles through. Each enum mirrors, value for value, the names
    // list or the numbers its setting already uses; the menu shows the value's name.

    internal enum TapePatternKind // TapePatterns.Names
    {
        Plain, Stripes, Camo, Checker, Carbon, Cloth, Chevron, Dots, Net, Zigzag, Caution, Leopard, Flames, Scales, DigitalCamo
    }

    internal enum TapeFinishKind // TapePatterns.Kind / Rough
    {
        Matte, Satin, Glossy, Chrome, Reflective
    }

    internal enum TapeAxisKind
    {
        Auto, X, Y, Z
    }

    internal enum TapeColorModeKind // TapeTool.WrapColour
    {
        Picked, MatchGun, StandOut
    }

    internal enum TapeWearKind
    {
        None, Light, Medium, Heavy
    }

    internal enum CarryPickKind // CarryChoice.ModeNames
    {
        NearestSpot, WhereWornLast, LastPlaceElseBySize
    }

    internal enum MountModeKind
    {
        Off, WhileHolding, Always
    }

    internal enum MountStyleKind // Mounts.StyleNames
    {
        DRingOnTab, RoundRing, WebbingLoops
    }

    internal enum BreakawayKind // Strap.UpdateBreakaway: easy lets go at less stretch
    {
        Off, Easy, Medium, Hard
    }

    internal enum StrapModelKind // StrapKinds.Names
    {
        TacticalWebbing, SimpleLine, Leather, Padded, Paracord, TwistedRope, Chain, Neon, CobraWeave, Bungee,
        WideCombat, CarSeatBelt, StuddedLeather, BeadChain, KnottedRope
    }

    internal enum CharmKind // StrapKinds.CharmNames
    {
        None, DogTag, Carabiner, Tassel, Cartridge, Skull, GoldCoin, Key, Whistle, Magazine, Grenade,
        Flashlight, Bell, Feather, Compass, GlowStick, RubberDuck, Die, Lighter, KeyCard, Horseshoe, Medal
    }

    internal enum FittingKind // 0 = the model's own, then FitKinds.Names
    {
        Model, Ring, QuickDetachSwivel, SnapHook, ClawHook, Carabiner, Shackle
    }

    internal enum AdjusterKind // 0 = the model's own, then AdjKinds.Names
    {
        Model, None, SlideBuckle, Triglide, LadderLock, TongueBuckle, CordLock
    }

    internal enum FinishKind // 0 = the model's own, then Finishes.Names
    {
        Model, Steel, Black, Brass, Gold, Chrome, Gunmetal, Nickel, Copper, Titanium, BluedSteel, RoseGold, AgedBrass
    }

    internal enum StripeKind // StrapKinds.StripeNames
    {
        ModelsOwn, None, CentreStripe, EdgeStripes, ThreeStripes
    }

    internal enum StripeFxKind // Shading.StripeEffect
    {
        None, EdgeLit, Chrome
    }

    internal enum WearLevelKind
    {
        None, Light, Medium, Heavy
    }

    internal enum PatchKind // TextArt.PatchNames
    {
        None, NameTape, Chevrons, RedCross, Star, Flag, Roundel, Arrow, Diamond, MyPicture
    }

    internal enum NeonModeKind // StrapModel: 0 flows along the strap
    {
        Pulse, Steady, Breathe, Rainbow
    }

    internal enum LanguageKind // Lang.Names
    {
        English, Russian
    }

    internal enum LookButtonKind
    {
        Off, A, B
    }

    internal enum TextureKind // Textures.Names
    {
        Webbing, Plain, WoodlandCamo, MyPicture, DesertCamo, UrbanCamo, SnowCamo, CobraWeave, Braid, Neoprene, Carbon
    }

    internal enum DirtModeKind // Strap.SecondsToFilthy
    {
        Off, Slow, Normal, Fast
    }

    internal enum HandChoice
    {
        Left, Right
    }

    internal enum AutoMode // StrapManager.OnGrabbed: 1 = only guns that wore a strap before
    {
        Off, RememberedGuns, Always
    }
}
