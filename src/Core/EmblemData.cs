namespace Clans.Core;

/// <summary>
/// A clan emblem as defined in emblems.yaml. Back/front are sprite ids (an
/// id without a dot is a game icon, e.g. bkg_01; "none" means no layer),
/// colours are hex RGBA.
/// </summary>
public class EmblemData
{
    public string BackId { get; set; } = "";
    public string BackColor { get; set; } = "";
    public string FrontId { get; set; } = "";
    public string FrontColor { get; set; } = "";

    public EmblemData Clone()
    {
        return new EmblemData { BackId = BackId, BackColor = BackColor, FrontId = FrontId, FrontColor = FrontColor };
    }

    /// <summary>
    /// Nulls are sent as empty strings, so a round trip turns null into "" and both copies still
    /// compare equal.
    /// </summary>
    public void Write(ZPackage pkg)
    {
        pkg.Write(BackId ?? "");
        pkg.Write(BackColor ?? "");
        pkg.Write(FrontId ?? "");
        pkg.Write(FrontColor ?? "");
    }

    public static EmblemData Read(ZPackage pkg)
    {
        // Read order must match Write: back id, back colour, front id, front colour.
        return new EmblemData { BackId = pkg.ReadString(), BackColor = pkg.ReadString(), FrontId = pkg.ReadString(), FrontColor = pkg.ReadString() };
    }

    public bool SameAs(EmblemData other)
    {
        return other != null && BackId == other.BackId && BackColor == other.BackColor
            && FrontId == other.FrontId && FrontColor == other.FrontColor;
    }
}
