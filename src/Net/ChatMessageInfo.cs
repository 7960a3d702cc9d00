using System.Collections.Generic;

namespace Clans.Net
{
    // One chat message as the UI shows it: who sent it, when, and the text.
    internal sealed class ChatMessageInfo
    {
        internal ChatChannel Channel;
        internal string SenderAccount = "";
        internal string SenderName = "";
        internal long SenderClanId;
        internal string Text = "";

        // What the sender attached (item/clan/invite/bounty). Zero to four links are read back.
        internal readonly List<ChatLink> Links = new List<ChatLink>();

        /// <summary>
        /// Field order here is the wire format; Read must take them back in exactly this order, so
        /// add or reorder fields on both sides together.
        /// </summary>
        internal void Write(ZPackage pkg)
        {
            pkg.Write((byte)Channel);
            pkg.Write(SenderAccount ?? "");
            pkg.Write(SenderName ?? "");
            pkg.Write(SenderClanId);
            pkg.Write(Text ?? "");
            // The full count goes on the wire even past four; a reader that stops at four leaves
            // the rest unread in the package.
            pkg.Write(Links.Count);
            foreach (var link in Links) link.Write(pkg);
        }

        internal static ChatMessageInfo Read(ZPackage pkg)
        {
            var m = new ChatMessageInfo
            {
                Channel = (ChatChannel)pkg.ReadByte(),
                SenderAccount = pkg.ReadString(),
                SenderName = pkg.ReadString(),
                SenderClanId = pkg.ReadLong(),
                Text = pkg.ReadString()
            };
            int count = pkg.ReadInt();
            // Caps at four links no matter what count says, so a large or bogus count cannot make
            // the loop run long.
            for (int i = 0; i < count && i < ChatLimits.MaxLinks; i++) m.Links.Add(ChatLink.Read(pkg));
            return m;
        }
    }
}
