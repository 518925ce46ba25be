namespace SoldeNia.WPF.Infrastructure.MLProtect;

public static class MLProtect
{
    public static void IntializeProtection()
    {
        // Initialize all Medialooks license assemblies used by player, encoder, and streamer.
        // These classes each contain the license strings and protection calls.
        MPlatformSDKLic.InitializeProtection();
        DecoderlibLic.InitializeProtection();
        EncoderlibLic.InitializeProtection();
        StreamingPackLic.InitializeProtection();
    }
}
