/*
 * Sets up the shop for tests. One vignette server is started lazily on first use and shared by
 * every test. Context builds a bUnit context whose shop services point at that server, and Buy and
 * Page call the server directly. Parallel test runs are turned off for the assembly because tests
 * share that server and ApiService's static state.
 */
using System.Globalization;
using Bunit;
using DalnicniZnamkyApi;
using DalnicniZnamkyApi.API;
using DalnicniZnamkyApi.Models;
using DalnicniZnamkyApi.Services;
using Elvavex.Web;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalnicniZnamkyApi.Tests;

/// <summary>The shop as the example host sets it up, against the stand-in server started on 127.0.0.1.</summary>
public static class Shop
{
    private static readonly Lazy<string> url = new(() =>
    {
        // Port 0 lets the system choose a free port, and the chosen address is read back from
        // Urls.
        var server = VignetteServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        server.StartAsync().GetAwaiter().GetResult();
        return server.Urls.First();
    });

    public static string Url => url.Value;

    public static BunitContext Context(ImplementedApi api, int cacheMinutes = 0, string baseUrl = null)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        // Takes the last two characters of the enum name, so Api_CZ gives CZ, which also picks the
        // shop address domain.
        var language = api.ToString()[^2..];
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddDalnicniZnamky(options =>
        {
            options.ApiType = api;
            options.BaseUrl = baseUrl ?? Url;
            options.CdnUrl = Url + "/cdn";
            options.ShopUrl = "https://eshop.example." + language.ToLower();
            options.InitDataCacheTimeoutMinites = cacheMinutes;
            options.PreferredCountries = ["CZ", "SK", "HU"];
        });
        context.Services.AddElvavexHost(language);
        // Clears the static cache so data cached by an earlier context is not reused.
        ApiService.ResetCache();
        return context;
    }

    /// <summary>Buys a vignette straight from the API; returns the address of its payment.</summary>
    public static Task<string> Buy(string countryId, string plate, string priceListItemId)
        => new Client { BaseUrl = Url }.PurchaseAsync(new Purchaserequest
        {
            CountryId = countryId,
            LicensePlate = plate,
            PriceListItemId = priceListItemId,
            ValidFrom = DateTime.Today,
            Email = "test@example.cz",
            Counties = []
        });

    /// <summary>
    /// Fetches the page synchronously, blocking on Result.
    /// </summary>
    public static string Page(string address) => new HttpClient().GetStringAsync(address).Result;
}
