namespace Clans.Net
{
    /// Inbound request; the handler owns the response lifecycle.
    internal delegate void ClientHandler(uint reqId, ZPackage body);

    /// Inbound request. The handler owns the response lifecycle.
    internal delegate void ServerHandler(ServerRequest request);
}
