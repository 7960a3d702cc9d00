namespace Clans.Server.Model
{
}
