namespace ZaltaTro.SyncAgent;

// The agent's start; its modes (version query, install run, service run) come with the sync agent issue.
internal static class Program
{
    private static int Main(string[] args) => 0;
}
