/*
 * Holds one strap look as plain fields and moves it between the global SlingSettings values and a
 * comma-separated string. FillFromGlobal reads the settings, ApplyToGlobal writes them back, and
 * Serialize and TryParse store and restore the look as text in a slot. Every index is clamped at
 * each crossing, so a look from settings or text stays within its lists. Clone gives an
 * independent copy because every field is an int or a Unity Color struct.
 */
using System.Globalization;
using UnityEngine;

namespace SlingMod;

/// <summary>
/// A look of a strap: model, colours, texture, charms and hardware bundled together,
/// so looks can be saved to a slot and applied later.
/// </summary>
internal sealed class Look
{
    public int Model;                                 // 0..StrapKinds.Names.Length-1
    /// <summary>
    /// Main strap colour. Only r, g and b are saved or applied; alpha is not.
    /// </summary>
    public Color Color = new Color(0.08f, 0.08f, 0.08f);
    public int Texture;                               // 0..Textures.Names.Length-1
    public int Charm;                                 // 0..StrapKinds.CharmNames.Length-1
    public int Charm2;                                // second charm, same list (0 = none)
    public int Fitting;                               // End fitting style 0..6
    public int Adjuster;                              // 0..6
    public int Finish;                                // 0..12 metal palette
    public Color Accent = new Color(0.95f, 0.40f, 0.05f);
    public int Stripe;                                // StrapKinds.StripeNames index

    /// <summary>
    /// Copies field by field through CopyFrom, so a new field must be added there as well as in
    /// Serialize and TryParse.
    /// </summary>
    public Look Clone()
    {
        var copy = new Look();
        copy.CopyFrom(this);
        return copy;
    }

    public void CopyFrom(Look o)
    {
        Model = o.Model; Color = o.Color; Texture = o.Texture; Charm = o.Charm;
        Charm2 = o.Charm2;
        Fitting = o.Fitting; Adjuster = o.Adjuster; Finish = o.Finish; Accent = o.Accent;
        Stripe = o.Stripe;
    }

    /// <summary>Snapshot of the current global choices (for a new slot).</summary>
    public static Look FromGlobal()
    {
        var l = new Look();
        l.FillFromGlobal();
        return l;
    }

    public void FillFromGlobal()
    {
        // Each setting is clamped on read, so an out-of-range stored value cannot reach a Look and
        // later index past a name list in Describe.
        Model = StrapKinds.Clamp(SlingSettings.StrapModel.Value);
        Color = StrapStyle.Current;
        Texture = Textures.Clamp(SlingSettings.TextureMode.Value);
        Charm = Mathf.Clamp(SlingSettings.Charm.Value, 0, StrapKinds.CharmNames.Length - 1);
        Charm2 = Mathf.Clamp(SlingSettings.Charm2.Value, 0, StrapKinds.CharmNames.Length - 1);
        Fitting = Mathf.Clamp(SlingSettings.EndFitting.Value, 0, FitKinds.Count);
        Adjuster = Mathf.Clamp(SlingSettings.Adjuster.Value, 0, AdjKinds.Count);
        Finish = Mathf.Clamp(SlingSettings.Finish.Value, 0, Finishes.Count);
        // The three-argument Color constructor sets alpha to 1.
        Accent = new Color(SlingSettings.AccentR.Value, SlingSettings.AccentG.Value, SlingSettings.AccentB.Value);
        Stripe = Mathf.Clamp(SlingSettings.Stripe.Value, 0, StrapKinds.StripeNames.Length - 1);
    }

    /// <summary>
    /// Clamps again before writing, because the fields are public and may have been set directly.
    /// </summary>
    public void ApplyToGlobal()
    {
        SlingSettings.StrapModel.Value = StrapKinds.Clamp(Model);
        SlingSettings.ColorR.Value = Color.r;
        SlingSettings.ColorG.Value = Color.g;
        SlingSettings.ColorB.Value = Color.b;
        SlingSettings.TextureMode.Value = Textures.Clamp(Texture);
        SlingSettings.Charm.Value = Mathf.Clamp(Charm, 0, StrapKinds.CharmNames.Length - 1);
        SlingSettings.Charm2.Value = Mathf.Clamp(Charm2, 0, StrapKinds.CharmNames.Length - 1);
        SlingSettings.EndFitting.Value = Mathf.Clamp(Fitting, 0, FitKinds.Count);
        SlingSettings.Adjuster.Value = Mathf.Clamp(Adjuster, 0, AdjKinds.Count);
        SlingSettings.Finish.Value = Mathf.Clamp(Finish, 0, Finishes.Count);
        SlingSettings.AccentR.Value = Accent.r;
        SlingSettings.AccentG.Value = Accent.g;
        SlingSettings.AccentB.Value = Accent.b;
        SlingSettings.Stripe.Value = Mathf.Clamp(Stripe, 0, StrapKinds.StripeNames.Length - 1);
    }

    // "model,texture,charm,fitting,adjuster,finish,stripe,r,g,b,ar,ag,ab,charm2"
    public string Serialize()
    {
        // Invariant culture keeps '.' as the decimal sign, so a locale's decimal comma cannot
        // split a value into extra fields. "R" writes floats that parse back to the same value.
        // Charm2 comes last, so a string with only the first 13 fields still parses.
        var ci = CultureInfo.InvariantCulture;
        return Model.ToString(ci) + "," + Texture.ToString(ci) + "," + Charm.ToString(ci) + "," + Fitting.ToString(ci)
            + "," + Adjuster.ToString(ci) + "," + Finish.ToString(ci) + "," + Stripe.ToString(ci)
            + "," + Color.r.ToString("R", ci) + "," + Color.g.ToString("R", ci) + "," + Color.b.ToString("R", ci)
            + "," + Accent.r.ToString("R", ci) + "," + Accent.g.ToString("R", ci) + "," + Accent.b.ToString("R", ci)
            + "," + Charm2.ToString(ci);
    }

    public static bool TryParse(string text, out Look look)
    {
        look = null;
        if (string.IsNullOrEmpty(text)) return false;
        var p = text.Split(',');
        // Fewer than 13 fields fails. All 13 fields are parsed as floats, including the integer
        // ones, and any failure returns false with look left null.
        if (p.Length < 13) return false;
        var v = new float[13];
        for (int k = 0; k < 13; k++)
            if (!float.TryParse(p[k].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[k])) return false;
        var l = new Look();
        // The cast truncates toward zero before clamping, so "2.7" gives model 2 and "-0.5" gives
        // 0.
        l.Model = StrapKinds.Clamp((int)v[0]);
        l.Texture = Textures.Clamp((int)v[1]);
        l.Charm = Mathf.Clamp((int)v[2], 0, StrapKinds.CharmNames.Length - 1);
        l.Fitting = Mathf.Clamp((int)v[3], 0, FitKinds.Count);
        l.Adjuster = Mathf.Clamp((int)v[4], 0, AdjKinds.Count);
        l.Finish = Mathf.Clamp((int)v[5], 0, Finishes.Count);
        l.Stripe = Mathf.Clamp((int)v[6], 0, StrapKinds.StripeNames.Length - 1);
        // Channels are clamped to 0..1, so 1.5 becomes 1.
        l.Color = new Color(Mathf.Clamp01(v[7]), Mathf.Clamp01(v[8]), Mathf.Clamp01(v[9]));
        l.Accent = new Color(Mathf.Clamp01(v[10]), Mathf.Clamp01(v[11]), Mathf.Clamp01(v[12]));
        // The 14th field is optional. If it is absent or unreadable, Charm2 keeps its default 0
        // and parsing still succeeds.
        if (p.Length > 13 && float.TryParse(p[13].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float ch))
            l.Charm2 = Mathf.Clamp((int)ch, 0, StrapKinds.CharmNames.Length - 1);
        look = l;
        return true;
    }

    public string Describe()
    {
        // Charm index 0 means none and is left out. For example, Charm 2 with Charm2 0 gives
        // "Model, CharmName", while Charm 0 with Charm2 3 gives "Model + CharmName".
        string s = StrapKinds.Names[StrapKinds.Clamp(Model)];
        if (Charm != 0) s += ", " + StrapKinds.CharmNames[Mathf.Clamp(Charm, 0, StrapKinds.CharmNames.Length - 1)];
        if (Charm2 != 0) s += " + " + StrapKinds.CharmNames[Mathf.Clamp(Charm2, 0, StrapKinds.CharmNames.Length - 1)];
        return s;
    }
}
