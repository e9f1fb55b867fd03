/*
 * Checks shop rules against the shared vignette server: where each country's form shows a rejected
 * plate, when a plate is flagged as not fitting its country, when a one-day vignette warns of an
 * overlap, and how message codes are translated. Services come from Shop.Context, and one test
 * first buys through Shop.Buy.
 */
using Bunit;
using DalnicniZnamkyApi.Components;
using DalnicniZnamkyApi.Models;
using DalnicniZnamkyApi.Services;
using Elvavex.Sites;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace DalnicniZnamkyApi.Tests;

public class RuleTests
{
    [Fact]
    public async Task ApiErrorsAreShownInTheForm()
    {
        using var czContext = Shop.Context(ImplementedApi.Api_CZ);
        var cz = czContext.Render<BuyForm>();
        await cz.WaitForElement(".vyber-statu").ClickAsync(new());
        await cz.Find(".okno-staty .flag-CZ").ClickAsync(new());
        // The Czech form reports the rejected plate under the vehicle section as soon as it is
        // typed, while the Slovak case below shows it only in the final error after ordering.
        await cz.FindAll(".spz-input input")[0].InputAsync("X!");
        cz.WaitForAssertion(() => Assert.Contains("400: Neplatná SPZ.", cz.Find(".vozidlo .error").TextContent));

        using var skContext = Shop.Context(ImplementedApi.Api_SK);
        var sk = skContext.Render<BuyForm>();
        sk.WaitForElement(".vyber-statu");
        await JobTests.Fill(sk, "SK", "X!", "jan@example.sk");
        await JobTests.Order(sk);
        Assert.Contains("CHYBA: Neplatná SPZ.", sk.Find(".error-final").TextContent);
    }

    [Fact]
    public async Task PlateCountryIsCheckedForSlovakPlatesThatDoNotFit()
    {
        using var context = Shop.Context(ImplementedApi.Api_SK);
        var api = context.Services.GetRequiredService<ApiService>();
        // The plate has surrounding spaces and lower case yet still fits Slovakia (703), so no
        // check result comes back.
        var model = new BuyModel { Country = "703", SPZ = " ba-123ab ", InitialData = await api.GetInitialDataCDN() };
        Assert.Null(await api.CheckPlateCountry(model));

        model.SPZ = "abc123";
        var check = await api.CheckPlateCountry(model);
        Assert.Equal("ABC123", check.Plate);
        // Suggestions come back in this order, each with the country code and the plate as
        // formatted for that country, and the checked plate itself is returned upper-cased.
        Assert.Equal(["HU ABC-123", "DE AB-C 123"], check.Suggestions.Select(it => $"{it.Country.Code} {it.FormattedPlate}"));

        model.Country = "348";
        Assert.Null(await api.CheckPlateCountry(model));

        // With the API base address on port 9, the check still returns null instead of throwing.
        using var offline = Shop.Context(ImplementedApi.Api_SK, baseUrl: "http://127.0.0.1:9");
        model.Country = "703";
        Assert.Null(await offline.Services.GetRequiredService<ApiService>().CheckPlateCountry(model));
    }

    [Fact]
    public async Task OneDayVignetteFromTodayWarnsOfOverlappingVignettes()
    {
        // Creates an existing vignette for this plate, valid from today, which the one-day order
        // below overlaps.
        await Shop.Buy("203", "8AB8888", "f77a3ff6-1279-48dc-acde-309e89882e35");
        using var context = Shop.Context(ImplementedApi.Api_CZ);
        var api = context.Services.GetRequiredService<ApiService>();
        var model = new BuyModel { Country = "203", SPZ = "8AB8888", Fuel = "OTHER", StartDate = DateTime.Today };
        model.SeazonInfo = (await api.GetInitialDataCDN()).ChargeItems.First(it => it.DurationDays == 1);
        model.SPZValidation.Validated = true;
        Assert.Single((await api.ValidateOrder(model, new EditContext(model))).OverlappingCharges);
        Assert.Equal(["WARRNING_TODAY_ONEDAY"], model.OrderValidation.Warnings);

        model.StartDate = DateTime.Today.AddDays(1);
        Assert.Empty((await api.ValidateOrder(model, new EditContext(model))).OverlappingCharges);
        Assert.Empty(model.OrderValidation.Warnings);
    }

    [Fact]
    public void MessagesAreTranslatedToTheShopLanguage()
    {
        using var context = Shop.Context(ImplementedApi.Api_SK);
        var api = context.Services.GetRequiredService<ApiService>();
        var validation = new SectionValidation { Warnings = ["VEHICLE_NOT_FOUND_IN_VEHICLE_REGISTER", "Iná správa"], Errors = ["ERROR_LICENSE_PLATE_NOT_SAME"] };
        api.Translate(validation, "SK");
        // The untranslated text is kept as it is, and the expected order puts it before the
        // translated code.
        Assert.Equal(["Iná správa", "Vozidlo sa nepodarilo overiť v registri vozidiel."], validation.Warnings);
        Assert.Equal(["Zadané EČV sa nezhodujú."], validation.Errors);
        Assert.Equal("Nie je vybrané palivo.", api.Translate("ERROR_FUEL_REQUIRED"));

        api.InitLanguage(new Site { Language = "hu" });
        // Messages is static, so InitLanguage changes the table for every later test; here the HU
        // entry holds the Czech text.
        Assert.Equal("Není vybráno palivo.", ApiService.Messages["ERROR_FUEL_REQUIRED"]["HU"]);
    }
}
