/*
 * Signs the user in and out over Microsoft.Identity.Client: a public client whose token cache is
 * kept in the per-user folder. Authority, client id and scopes come from the "SignIn" section of
 * the configuration (appsettings.json beside the program). CacheUpdateAsync gives the busy flag
 * and display name of the cached account once the cache has been read.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Identity.Client;
using System.IO;

namespace SoldeNia.ReviewStudio.Features.MSAL;

public class SignInService
{
    private readonly IPublicClientApplication client;
    private readonly string[] scopes;

    public SignInService(IConfiguration configuration)
    {
        var section = configuration.GetSection("SignIn");
        scopes = section.GetSection("Scopes").Get<string[]>() ?? [];
        client = PublicClientApplicationBuilder.Create(section["ClientId"])
            .WithAuthority(section["Authority"], validateAuthority: false)
            .WithRedirectUri("http://localhost")
            .Build();

        var cacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SoldeNia", Services.SKUService.ApplicationAbbrev, "msal.cache");
        client.UserTokenCache.SetBeforeAccess(args =>
        {
            if (File.Exists(cacheFile))
                args.TokenCache.DeserializeMsalV3(File.ReadAllBytes(cacheFile));
        });
        client.UserTokenCache.SetAfterAccess(args =>
        {
            if (!args.HasStateChanged)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
            File.WriteAllBytes(cacheFile, args.TokenCache.SerializeMsalV3());
        });

        CacheUpdateAsync = ReadCacheAsync();
    }

    /// <summary>Completes with (busy, display name) once the cached account has been read.</summary>
    public static Task<(bool, string)> CacheUpdateAsync { get; private set; } = Task.FromResult((false, string.Empty));

    public bool IsCached { get; private set; }

    public string DisplayName { get; private set; } = string.Empty;

    public async Task SignInAsync()
    {
        var account = (await client.GetAccountsAsync()).FirstOrDefault();
        AuthenticationResult result;
        try
        {
            result = await client.AcquireTokenSilent(scopes, account).ExecuteAsync();
        }
        catch (MsalUiRequiredException)
        {
            result = await client.AcquireTokenInteractive(scopes).ExecuteAsync();
        }

        IsCached = true;
        DisplayName = result.Account.Username;
    }

    public async Task SignOutAsync()
    {
        foreach (var account in await client.GetAccountsAsync())
            await client.RemoveAsync(account);

        IsCached = false;
        DisplayName = string.Empty;
    }

    private async Task<(bool, string)> ReadCacheAsync()
    {
        var account = (await client.GetAccountsAsync()).FirstOrDefault();
        IsCached = account is not null;
        DisplayName = account?.Username ?? string.Empty;
        return (false, DisplayName);
    }
}
