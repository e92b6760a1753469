using Unity.Netcode;

// MatchDebriefManager's report intake: the server collects every player's end-of-match report.
public partial class MatchDebriefManager
{
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void SubmitMatchReportServerRpc(MatchPlayerReport report)
    {
        // Each player's own manager sends its report; the server gathers them all in one place.
        MatchDebriefManager collector = Instance != null ? Instance : this;
        collector._serverCollectedReports[report.clientId] = report;

        if (NetworkManager.Singleton == null) return;
        foreach (ulong clientId in NetworkManager.Singleton.ConnectedClientsIds)
        {
            if (!collector._serverCollectedReports.ContainsKey(clientId)) return;
        }

        collector.CalculateAwardsAndBroadcast();
        // Ready for the next match of the session
        collector._serverCollectedReports.Clear();
    }
}
