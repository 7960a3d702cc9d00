/*
 * Has the owner of a race destination keep reporting which of its race's chests its container
 * holds. Every frame the owner re-seats it on the ground. Every three seconds, while the race is
 * Running, it gathers the serials of this race's chests in the container, sorts them and sends
 * them to the server, but only when the list differs from the last one sent.
 */
using Clans.Client;
using Clans.Net;
using Clans.Server.Model;
using UnityEngine;

namespace Clans.Gameplay;

// a race's destination: the chest a race's reward chests are carried into. Its owner reports
// to the server which of this race's chests it holds.
internal sealed class RaceDestination : MonoBehaviour
{
    private const float ReportSeconds = 3f;

    internal long ActivityId { get; private set; }

    private ZNetView view = null!;
    private Container container = null!;
    private float reportTimer;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        container = GetComponentInChildren<Container>();
        if (view is null || view.GetZDO() is null)
        {
            return;
        }

        // A missing key gives activity id 0.
        ActivityId = view.GetZDO().GetLong(ClansPrefabs.ActivityKey, 0);
    }

    private void Update()
    {
        if (view is null || !view.IsValid() || !view.IsOwner() || container is null)
        {
            return;
        }

        // re-seat onto the terrain each frame
        Totems.SnapToGround(view, transform);

        // The timer starts at 0, so the first check happens on the owner's first frame.
        reportTimer -= Time.deltaTime;
        if (reportTimer > 0f)
        {
            return;
        }
        reportTimer = ReportSeconds;

        ActivityInfo? info = ActivityClient.Get(ActivityId);
        if (info is null || info.State != ActivityState.Running || container.GetInventory() is null)
        {
            return;
        }
        System.Collections.Generic.List<int> serials = new();
        foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
        {
            if (RaceChests.IsRaceChest(item) && RaceChests.RaceOf(item) == ActivityId)
            {
                serials.Add(RaceChests.SerialOf(item));
            }
        }
        // Sorting makes the report independent of where the chests lie, so serials 7, 2, 5 become
        // "2,5,7".
        serials.Sort();

        // an unchanged list sends nothing at all
        string report = string.Join(",", serials);
        if (report == lastReport)
        {
            return;
        }
        // Stored before sending, so the same list is not sent again.
        lastReport = report;

        long id = ActivityId;
        ClanRequests.Report(Op.ReportRaceChests, pkg =>
        {
            pkg.Write(id);
            pkg.Write(serials.Count);
            foreach (int serial in serials)
            {
                pkg.Write(serial);
            }
        });
    }

    private string lastReport = "";
}
