using Velopack;

namespace AgentJobVisibility.App;

public static class Program
{
    [System.STAThread]
    public static int Main(string[] args)
    {
        // Velopack: handles install/uninstall/update hooks and exits the process for
        // those; must run before anything else.
        VelopackApp.Build().Run();

        // InitializeComponent must run before Run so the application's markup and resources are
        // loaded.
        App app = new();
        app.InitializeComponent();
        return app.Run();
    }
}
