namespace VelbeLia;

internal static class Program
{
    // StreamDock starts the plugin as: VelbeLia -port P -pluginUUID U -registerEvent E -info JSON
    public static async Task Main(string[] args)
    {
        Logger.Init("ma3-encoders.log");

        var license = new LicenseManager();
        license.Load();
        // A stored licence is refreshed, with no device, before the socket opens, so the first
        // knob event already sees the refreshed state.
        if (license.HasStoredLicense)
            await license.RefreshOnlineAsync(null);

        string Arg(string name) => args[Array.IndexOf(args, name) + 1];

        await new StreamDockPlugin(license).RunAsync(int.Parse(Arg("-port")), Arg("-pluginUUID"), Arg("-registerEvent"));
    }
}
