using System.Collections.Generic;

namespace Clans.Net
{
    // Links a player attaches to a chat message, sent together with the sender's platform. At most four links
    // are read back.
    internal static class ChatAttachmentsDto
    {
        /// <summary>
        /// Must mirror Read: platform first, then count, then each link.
        /// </summary>
        internal static void Write(ZPackage pkg, string senderPlatform, List<ChatLink> links)
        {
            pkg.Write(senderPlatform ?? "");
            pkg.Write(links.Count);
            foreach (var link in links) link.Write(pkg);
        }

        internal static List<ChatLink> Read(ZPackage pkg, out string senderPlatform)
        {
            senderPlatform = pkg.ReadString();
            int count = pkg.ReadInt();
            var links = new List<ChatLink>();
            // Reads at most four links; any links past four are left unread in pkg.
            for (int i = 0; i < count && i < ChatLimits.MaxLinks; i++) links.Add(ChatLink.Read(pkg));
            return links;
        }
    }
}
