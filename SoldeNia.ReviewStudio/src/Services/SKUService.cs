namespace SoldeNia.ReviewStudio.Services;

public static class SKUService
{
    public static string ApplicationTitle => "SoldeNia Review Studio";

    public static bool IsReadOnly => false;

    public static string ManualFilename => "ReviewStudio Manual.pdf";

    public static IEnumerable<uint> CodemeterProductCode =>
    [
        9
    ];

    public static string ApplicationAbbrev => "ReviewStudio";

    public static string Container => "dalvorix";
}
