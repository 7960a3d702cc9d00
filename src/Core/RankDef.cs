/*
 * A clan rank's id, name, permission flags and Fixed marker, with a copy and a ZPackage round
 * trip.
 */
using Clans.Settings;

namespace Clans.Core;

public class RankDef
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public ClanPermission Permissions { get; set; }
    public bool Fixed { get; set; }

    public RankDef Clone()
    {
        return new RankDef { Id = Id, Name = Name, Permissions = Permissions, Fixed = Fixed };
    }

    public void Write(ZPackage pkg)
    {
        pkg.Write(Id);
        pkg.Write(Name ?? "");
        pkg.Write((int)Permissions);
        pkg.Write(Fixed);
    }

    public static RankDef Read(ZPackage pkg)
    {
        // Fields are read in the order Write emits them; a null Name was sent as empty, and
        // permissions travel as an int.
        return new RankDef { Id = pkg.ReadInt(), Name = pkg.ReadString(), Permissions = (ClanPermission)pkg.ReadInt(), Fixed = pkg.ReadBool() };
    }
}
