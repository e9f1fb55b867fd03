/*
 * Drives the module's order form (BuyForm) and validity check (CheckValid) through bUnit for the
 * CZ, SK and HU API types, each in a context from Shop.Context, and asserts what they render,
 * where they navigate and what the payment page then shows. The shared steps below are used in a
 * set order: Fill, then Order, then Paid, with On wrapping events that may race a re-render,
 * Reload rendering a fresh form from the stored session value, and Check submitting a plate to
 * CheckValid.
 */
using Bunit;
using DalnicniZnamkyApi.API;
using DalnicniZnamkyApi.Components;
using DalnicniZnamkyApi.Models;
using DalnicniZnamkyApi.Services;
using Elvavex.Web.Controllers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace DalnicniZnamkyApi.Tests;

public class JobTests
{
    [Fact]
    public async Task CzOrderChecksPlateInRegisterKeepsSessionAndGoesToPayment()
    {
        using var context = Shop.Context(ImplementedApi.Api_CZ);
        var cut = context.Render<BuyForm>();
        await cut.WaitForElement(".vyber-statu").ClickAsync(new());
        // The last class of each line is its flag class, so this checks which countries are listed
        // first and in what order.
        Assert.Equal(["flag-CZ", "flag-SK", "flag-HU"], cut.FindAll(".okno-staty .stat-line").Take(3).Select(it => it.ClassList.Last()));
        await cut.Find(".okno-staty .flag-CZ").ClickAsync(new());
        await cut.Find("#THIRTY_DAYS").ChangeAsync("cz-30d");
        // The first plate input takes the plate; the second, the one with a paste handler, repeats
        // it for confirmation.
        await cut.FindAll(".spz-input input")[0].InputAsync("2AC3456");
        // typed while the plate is still being checked in the register
        await On(cut, ".spz-input input[onpaste]", it => it.InputAsync("2AC3457"));
        // WaitForAssertion retries until the mismatch error ("the entered plates don't match") has
        // rendered.
        cut.WaitForAssertion(() => Assert.Contains("Zadané SPZ se neshodují.", cut.Find(".vozidlo .error").TextContent));
        // Retyping the first plate clears the mismatch, so the reloaded form further down starts
        // without an error.
        await On(cut, ".spz-input input[onpaste]", it => it.InputAsync("2AC3456"));
        var start = DateTime.Today.AddDays(3);
        // The date picker takes its value as yyyy-MM-dd, so the start three days ahead is entered
        // in that form.
        await On(cut, ".date-edit input", it => it.ChangeAsync(start.ToString("yyyy-MM-dd")));

        // Everything from here runs on a new form rendered from the saved session, so it shows
        // what survived the reload.
        cut = Reload(context);
        cut.WaitForAssertion(() =>
        {
            // Neither a loading box nor a vehicle error may remain once the reloaded form has
            // finished its checks.
            Assert.Empty(cut.FindAll(".api-loading, .vozidlo .error"));
            Assert.Contains("evidován pohon „Zemní plyn“", cut.Find(".vozidlo .warning").TextContent);
        });
        // Only one fuel choice is offered, matching the single fuel named in the warning above.
        Assert.Single(cut.FindAll("input[name=palivo]"));
        await On(cut, ".kontakty input", it => it.InputAsync("jan.novak@example.cz"));
        Assert.Contains("470,- Kč", cut.Find(".souhrn .cena").TextContent);
        // The summary writes the start date as dd.MM. yyyy, with a space before the year.
        Assert.Contains(start.ToString("dd.MM. yyyy"), cut.Find(".souhrn").TextContent);
        await Order(cut);
        Assert.Contains("2AC3456: 30denní", Paid(context));
    }

    [Theory]
    [InlineData("1AC1001", ".platecheck-pop .flag-CZ", "203")]
    [InlineData("1AC1002", ".platecheck-confirm", "703")]
    [InlineData("1AC1003", ".platecheck-change", null)]
    public async Task SkOrderAsksForCountryOfPlateThatDoesNotLookSlovak(string plate, string answer, string orderedCountry)
    {
        using var context = Shop.Context(ImplementedApi.Api_SK);
        var cut = context.Render<BuyForm>();
        await cut.WaitForElement(".typ-vozidla-trailer").ClickAsync(new());
        // The trailer and car prices differ, so the price box must follow the vehicle type chosen.
        Assert.Contains("87.00 EUR", cut.Find(".typ").TextContent);
        await cut.Find(".typ-vozidla-car").ClickAsync(new());
        Assert.Contains("107.00 EUR", cut.Find(".typ").TextContent);

        await Fill(cut, "SK", plate, "jan@example.sk");
        await Order(cut);
        // The dialog offers Czechia with the plate formatted, for example 1AC1001 as "1AC 1001".
        Assert.Contains($"Česko – {plate[..3]} {plate[3..]}", cut.Find(".platecheck-pop").TextContent);
        await cut.Find(answer).ClickAsync(new());
        if (orderedCountry == null)
        {
            Assert.Empty(cut.FindAll(".platecheck-pop"));
            Assert.DoesNotContain("/payment/", context.Services.GetRequiredService<NavigationManager>().Uri);
            return;
        }
        Assert.Contains(plate, Paid(context));
        // Asking for registrations under the ordered country confirms which country the order was
        // stored with.
        var held = await context.Services.GetRequiredService<ApiService>().CheckRegistration(new CheckModel { Country = orderedCountry, SPZ = plate });
        Assert.Equal("Jednodňová", Assert.Single(held.GetCharges()).Value);
    }

    [Fact]
    public async Task HuCountyVignetteIsPricedByRegionsAndCarriesThem()
    {
        using var context = Shop.Context(ImplementedApi.Api_HU);
        var cut = context.Render<BuyForm>();
        await cut.WaitForElement(".typ-vozidla-d2").ClickAsync(new());
        Assert.Contains("115,020 HUF", cut.Find(".typ").TextContent);
        // The D2 offer must not include the county ("vármegyei") vignette.
        Assert.DoesNotContain("vármegyei", cut.Find(".typ").TextContent);
        // After the reload, D2 must still be the selected type, so the vehicle type is part of the
        // saved state.
        cut = Reload(context);
        cut.WaitForElement(".typ-vozidla-d2.selected");

        await cut.Find(".typ-vozidla-d1").ClickAsync(new());
        await cut.Find("#COUNTY").ChangeAsync("hu-county");
        // Ticking two regions here is what the county vignette is priced by and what the payment
        // page lists afterwards.
        await cut.Find("#regiony3").ChangeAsync(true);
        await cut.Find("#regiony5").ChangeAsync(true);
        await Fill(cut, "HU", "ABC123", "kovacs@example.hu");
        Assert.Contains("13,820 HUF", cut.Find(".souhrn .cena").TextContent);
        await Order(cut);
        Assert.Contains("Győr-Moson-Sopron, Pest", Paid(context));
    }

    [Theory]
    [InlineData(ImplementedApi.Api_CZ, "893ab4b0-439c-44f1-9acc-908d9b8237f0", "7AB1111")]
    [InlineData(ImplementedApi.Api_SK, "365-dnova-2025", "BA111AA")]
    public async Task CheckValidShowsHeldVignettesOrOffersOrder(ImplementedApi api, string priceListItemId, string plate)
    {
        // The vignette is bought before the context exists, so the check finds it already held.
        await Shop.Buy("203", plate, priceListItemId);
        using var context = Shop.Context(api);
        var cut = await Check(context, "203", plate);
        var result = cut.Find(".result-yes").TextContent;
        Assert.Contains("PLATNÁ", result);
        Assert.Contains($"{DateTime.Today:dd.MM. yyyy} – {DateTime.Today.AddDays(365):dd.MM. yyyy}", result);
        Assert.Contains("Vyprší za:", result);
        // Only the SK form offers the expiry notification box.
        Assert.Equal(api == ImplementedApi.Api_SK, cut.FindAll(".box-subscribe").Any());

        await cut.Find(".other-spz").ClickAsync(new());
        await cut.Find(".country-name input").ChangeAsync("9ZZ9999");
        await cut.Find("button.form-submit").ClickAsync(new());
        // The plate is shown underlined in the result, hence the check on InnerHtml.
        Assert.Contains("<u>9ZZ9999</u> nemá pro dnešní den zakoupenou", cut.Find(".result-no").InnerHtml);
        await cut.Find(".buttons button:nth-child(2)").ClickAsync(new());
        // The second button goes to the BuyPage given in Check, resolved against the test base
        // address.
        Assert.Equal("http://localhost/objednavka", context.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task SkExpiryNotificationIsSubscribed()
    {
        await Shop.Buy("703", "BA222BB", "30-dnova-2025");
        using var context = Shop.Context(ImplementedApi.Api_SK);
        var cut = await Check(context, "703", "BA222BB");
        await cut.Find(".box-subscribe input[placeholder]").ChangeAsync("jan@example.sk");
        await cut.Find(".box-subscribe button").ClickAsync(new());
        Assert.Contains("Váš e-mail byl nastaven", cut.Find(".box-subscribe-info").TextContent);
    }

    [Fact]
    public async Task ResetCacheMakesNextLoadReadTheCdn()
    {
        using var context = Shop.Context(ImplementedApi.Api_CZ, cacheMinutes: 60);
        var api = context.Services.GetRequiredService<ApiService>();
        var first = await api.GetInitialDataCDN();
        // With a 60-minute cache timeout, a second load within the test returns the same instance.
        Assert.Same(first, await api.GetInitialDataCDN());
        // A controller built with no services still clears the cache the test's ApiService uses,
        // so the test expects that cache to be shared rather than held per instance.
        Assert.Equal("Cache reseted.", new ApiController().ResetCache());
        Assert.NotSame(first, await api.GetInitialDataCDN());
    }

    [Fact]
    public async Task PublicCallsAnswerForTheHost()
    {
        using var context = Shop.Context(ImplementedApi.Api_SK);
        var api = context.Services.GetRequiredService<ApiService>();
        Assert.Equal("1.0", await api.GetApiVersion());
#pragma warning disable CS0618
        // The obsolete initial-data call is used on purpose, with the warning suppressed around
        // it.
        Assert.Equal("Slovensko", (await api.GetInitialData()).Countries[0].GetName("SK"));
#pragma warning restore CS0618
        Assert.NotNull(await api.Subscribe(new SubscribeToNotificationsRequest { CountryId = "703", LicensePlate = "BA333CC", Email = "jan@example.sk" }));
        // A rejected request surfaces as an ApiException whose Response holds the server's message
        // text.
        var error = await Assert.ThrowsAsync<ApiException>(() => api.Subscribe(new SubscribeToNotificationsRequest { CountryId = "703", LicensePlate = "BA333CC", Email = "jan" }));
        Assert.Equal("Neplatný e-mail.", error.Response);
        var request = new DefaultHttpContext().Request;
        request.QueryString = new QueryString("?id=365-dnova-2025");
        // The purchase value is looked up from the id in the request's query string.
        Assert.Equal(17m, api.GetGooglePurchaseValue(request));
    }

    /// <summary>
    /// Types the same plate into both plate inputs, so the confirmation matches.
    /// </summary>
    internal static async Task Fill(IRenderedComponent<BuyForm> cut, string country, string plate, string email)
    {
        await cut.Find(".vyber-statu").ClickAsync(new());
        await cut.Find($".okno-staty .flag-{country}").ClickAsync(new());
        await cut.FindAll(".spz-input input")[0].InputAsync(plate);
        await cut.FindAll(".spz-input input")[1].InputAsync(plate);
        await cut.Find(".kontakty input").InputAsync(email);
    }

    internal static async Task Order(IRenderedComponent<BuyForm> cut)
    {
        // Both consent boxes must be ticked before the submit button is clicked.
        await On(cut, "#potvrzeni", it => it.ChangeAsync(true));
        await On(cut, "#smlouva", it => it.ChangeAsync(true));
        // as a submit button it would submit the form too, whose content then renders without a model
        Assert.Equal("button", cut.Find("button.form-submit").GetAttribute("type"));
        await On(cut, "button.form-submit", it => it.ClickAsync(new()));
    }

    /// <summary>Loads the page again with the browser tab's session storage.</summary>
    private static IRenderedComponent<BuyForm> Reload(BunitContext context)
    {
        // Arguments[1] of the last sessionStorage.setItem call is the value written, which is the
        // latest saved form state.
        var stored = (string)context.JSInterop.Invocations["sessionStorage.setItem"].Last().Arguments[1];
        // Each later sessionStorage.getItem call for the key BuyModel is answered with that value,
        // as if the tab had kept it.
        context.JSInterop.Setup<string>("sessionStorage.getItem", "BuyModel").SetResult(stored);
        return context.Render<BuyForm>();
    }

    /// <summary>Dispatches an event to the element; when the form rendered anew in between (it still loads), finds it again.</summary>
    private static async Task On(IRenderedComponent<BuyForm> cut, string selector, Func<AngleSharp.Dom.IElement, Task> dispatch)
    {
        // An element found before a re-render carries a stale event handler id, and dispatching to
        // it throws; the loop finds the element again and retries until a dispatch succeeds. A
        // selector that matches nothing throws from Find and is not caught.
        while (true)
        {
            try
            {
                await dispatch(cut.Find(selector));
                return;
            }
            catch (Bunit.Rendering.UnknownEventHandlerIdException)
            {
            }
        }
    }

    /// <summary>The payment page that the order form sent the browser to.</summary>
    internal static string Paid(BunitContext context)
    {
        var address = context.Services.GetRequiredService<NavigationManager>().Uri;
        // Fails the test unless the form navigated to a payment address.
        Assert.Contains("/payment/", address);
        return Shop.Page(address);
    }

    internal static async Task<IRenderedComponent<CheckValid>> Check(BunitContext context, string countryId, string plate)
    {
        // BuyPage is set to objednavka, which is where the button at the end of
        // CheckValidShowsHeldVignettesOrOffersOrder expects to navigate.
        var cut = context.Render<CheckValid>(parameters => parameters.Add(it => it.BuyPage, "objednavka"));
        await cut.WaitForElement("select").ChangeAsync(countryId);
        await cut.Find(".country-name input").ChangeAsync(plate);
        await cut.Find("button.form-submit").ClickAsync(new());
        return cut;
    }
}
