using System.Text;
using BepInEx;
using Clans;

namespace ClansApiExample
{
    /// <summary>
    /// An example plug-in for the Clans API: when the API reports a change or a server event, it
    /// prints the clans, their members and treasuries, and the local player's party.
    /// </summary>
    [BepInPlugin("example.clans.api", "Clans API example", "1.0.0")]
    [BepInDependency("BralaDex.Clans")]
    public class ApiExample : BaseUnityPlugin
    {
        private string lastReport = "";

        public void Awake()
        {
            API.AddChangedListener(Report);
            API.AddServerEventListener(OnServerEvent);
        }

        private void OnServerEvent(string json)
        {
            Logger.LogInfo("Server event: " + json);
            Report();
        }

        private void Report()
        {
            if (!API.IsReady()) return;
            string account = API.GetLocalAccountId();
            var report = new StringBuilder("Account '" + account + "'");
            foreach (long clanId in API.GetClanIds())
            {
                report.Append("\n  clan ").Append(API.GetClanJson(clanId))
                    .Append("\n  members ").Append(API.GetMembersJson(clanId))
                    .Append("\n  treasury ").Append(API.GetTreasury(clanId));
            }
            long partyId = API.GetPartyId(account);
            if (partyId != 0) report.Append("\n  party ").Append(API.GetPartyJson(partyId));

            // Changes come in bursts; an unchanged picture is not printed again.
            string text = report.ToString();
            if (text == lastReport) return;
            lastReport = text;
            Logger.LogInfo(text);
        }
    }
}
