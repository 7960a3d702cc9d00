/*
 * Carries a clan storage's contents over a ZPackage: the clan id, the names of those who have it
 * open, and one entry per item with its tab, prefab, stack, quality, X and Y, and Custom flag.
 * Read must follow Write's order and types exactly, since each list is only a count followed by
 * its entries.
 */
using System.Collections.Generic;

namespace Clans.Net;

internal sealed class StorageContents
{
    internal long ClanId;

    internal List<string> OpenBy = new();
    internal List<Item> Items = new();

    internal void Write(ZPackage pkg)
    {
        pkg.Write(ClanId);
        pkg.Write(OpenBy.Count);
        foreach (string name in OpenBy)
        {
            // Null names and prefabs go out as empty strings.
            pkg.Write(name ?? "");
        }
        pkg.Write(Items.Count);
        foreach (Item item in Items)
        {
            pkg.Write(item.Tab);
            pkg.Write(item.Prefab ?? "");
            pkg.Write(item.Stack);
            pkg.Write(item.Quality);
            pkg.Write(item.X);
            pkg.Write(item.Y);
            pkg.Write(item.Custom);
        }
    }

    internal static StorageContents Read(ZPackage pkg)
    {
        StorageContents contents = new() { ClanId = pkg.ReadLong() };
        int open = pkg.ReadInt();
        for (int i = 0; i < open; i++)
        {
            contents.OpenBy.Add(pkg.ReadString());
        }
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            contents.Items.Add(new Item
            {
                Tab = pkg.ReadInt(),
                Prefab = pkg.ReadString(),
                Stack = pkg.ReadInt(),
                Quality = pkg.ReadInt(),
                X = pkg.ReadInt(),
                Y = pkg.ReadInt(),
                Custom = pkg.ReadBool(),
            });
        }
        return contents;
    }

    /// <summary>
    /// One stored item, placed by Tab and its X and Y.
    /// </summary>
    internal sealed class Item
    {
        internal int Tab;
        internal string Prefab = "";
        internal int Stack;
        internal int Quality;
        internal int X;
        internal int Y;
        internal bool Custom;
    }
}
