// Stand-in for the remote vignette API and the CDN with the shops' initial data (neither can be reached
// here). Serves the data sets in data/, answers the module's API calls from them, from a small vehicle
// register and from plate rules, and keeps the orders it takes in memory.
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DalnicniZnamkyApi.API;

public static class VignetteServer
{
    private record Vehicle(string Plate, string Category, List<string> Fuels, bool PurchasedBefore);
    private record PlateRule(string Country, string Pattern, string Format);
    private record Order(string Id, string Shop, string CountryId, string Plate, string Kind, PriceListItem Price, DateTime ValidSince, DateTime ValidUntil, List<string> Counties);

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
        T read<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(dataDir, name)));
        var shops = new[] { "CZ", "SK", "HU" }.ToDictionary(it => it, it => read<Initialdataresponse>(it + ".json"));
        var countryCodes = shops.Values.SelectMany(it => it.Countries).DistinctBy(it => it.Id).ToDictionary(it => it.Id, it => it.Code);
        var register = read<List<Vehicle>>("register.json");
        var plateRules = read<List<PlateRule>>("plates.json");
        var orders = new ConcurrentQueue<Order>();
        var prepared = new ConcurrentDictionary<string, bool>();

        IResult error(string message) => Results.Text(message, "text/plain; charset=utf-8", statusCode: 400);
        string normalize(string plate) => Regex.Replace(plate ?? "", @"[\s-]", "").ToUpperInvariant();
        bool validPlate(string plate) => Regex.IsMatch(plate, "^[A-Z0-9]{2,10}$");
        IEnumerable<ChargeRegistration> held(string shop, string countryId, string plate)
        {
            plate = normalize(plate);
            return orders.Where(it => it.Shop == shop && it.CountryId == countryId && it.Plate == plate)
                .Select(it => new ChargeRegistration { Value = it.Kind, ValidSince = it.ValidSince, ValidUntil = it.ValidUntil, IsCurrentlyValid = it.ValidSince <= DateTime.Now && DateTime.Now < it.ValidUntil });
        }

        (string Problem, string Shop, PriceListItem Price) check(Preparepurchaserequest request)
        {
            var shop = shops.Keys.FirstOrDefault(it => shops[it].PriceListItems.Any(p => p.Id == request.PriceListItemId));
            if (shop == null) return ("Neznámá položka ceníku.", null, null);
            var data = shops[shop];
            var price = data.PriceListItems.First(it => it.Id == request.PriceListItemId);
            var counties = request.Counties ??= [];
            if (!validPlate(normalize(request.LicensePlate))) return ("Neplatná SPZ.", shop, price);
            if (!data.Countries.Any(it => it.Id == request.CountryId)) return ("Neznámý stát registrace.", shop, price);
            if (request.ValidFrom.Date < DateTime.Today) return ("Počátek platnosti je v minulosti.", shop, price);
            if (counties.Count != (price.CountyCount ?? 0) || counties.Distinct().Count(id => data.Counties.Any(it => it.Id == id)) != counties.Count)
                return ("Výběr regionů neodpovídá známce.", shop, price);
            return (null, shop, price);
        }

        app.MapGet("/cdn/{site}/{shop}/data.json", (string shop) =>
            shops.ContainsKey(shop) ? Results.Text(File.ReadAllText(Path.Combine(dataDir, shop + ".json")), "application/json") : Results.NotFound());

        app.MapGet("/initialdata/byshop", (string shopUrl) =>
            Uri.TryCreate(shopUrl, UriKind.Absolute, out var uri) && shops.TryGetValue(uri.Host.Split('.')[^1].ToUpperInvariant(), out var data)
                ? Results.Ok(data) : error("Neznámý obchod."));

        app.MapGet("/version", () => Results.Ok("1.0"));

        app.MapGet("/orderinstructions", (string countryId, string licensePlate) =>
        {
            var plate = normalize(licensePlate);
            if (!validPlate(plate)) return error("Neplatná SPZ.");
            if (!countryCodes.TryGetValue(countryId ?? "", out var code)) return error("Neznámý stát registrace.");
            var result = new Orderinstructionsresponse();
            if (code != "CZ") return Results.Ok(result); // only Czech vehicles are in the register
            if (plate.IndexOfAny(['G', 'O', 'Q', 'W']) >= 0) result.WarningReasons.Add("UNUSED_CHARACTERS_IN_LICENSE_PLATE");
            var vehicle = register.FirstOrDefault(it => it.Plate == plate);
            if (vehicle == null)
            {
                result.WarningReasons.Add("VEHICLE_NOT_FOUND_IN_VEHICLE_REGISTER");
                return Results.Ok(result);
            }
            if (vehicle.Category is not ("M1" or "N1")) result.WarningReasons.Add("VEHICLE_CATEGORY_WITHOUT_CHARGE_OBLIGATION");
            if (!vehicle.PurchasedBefore && !held("CZ", countryId, plate).Any()) result.WarningReasons.Add("CHARGE_WAS_NOT_PURCHASED_BEFORE");
            if (vehicle.Fuels.Count == 1)
                result.FuelTypeLimitation = new FuelTypeLimitation { AllowedFuelTypeId = vehicle.Fuels[0], LimitationReason = "DERIVED_FROM_VEHICLE_REGISTER_DATA_" + vehicle.Fuels[0] };
            return Results.Ok(result);
        });

        app.MapGet("/validityinstructions", (string countryId, string licensePlate, string fuelTypeId, int durationDays, DateTime validFrom) =>
        {
            var until = validFrom.Date.AddDays(durationDays);
            return Results.Ok(new Validityinstructionsresponse
            {
                OverlappingCharges = held("CZ", countryId, licensePlate).Where(it => it.ValidSince < until && validFrom.Date < it.ValidUntil).ToList()
            });
        });

        app.MapGet("/validateplateformat", (string country, string plate, Strictness strictness, bool suggest, string preferred) =>
        {
            plate = normalize(plate);
            var matching = plateRules.Where(it => Regex.IsMatch(plate, it.Pattern)).ToList();
            var fits = matching.Any(it => it.Country == country?.ToUpperInvariant());
            var order = preferred?.Split(',') ?? plateRules.Select(it => it.Country).ToArray();
            return Results.Ok(new Platevalidationresponse
            {
                CanProceed = fits || (strictness == Strictness.Lenient && matching.Count == 0),
                SuggestedCountries = fits || !suggest ? [] : order.SelectMany(code => matching.Where(it => it.Country == code).Take(1))
                    .Select(it => new PlateCountrySuggestion { Country = it.Country, Formatted = Regex.Replace(plate, it.Pattern, it.Format) }).ToList()
            });
        });

        app.MapPost("/purchase/prepare", (Preparepurchaserequest request) =>
        {
            var problem = check(request).Problem;
            if (problem != null) return error(problem);
            var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request)));
            prepared[fingerprint] = true;
            return Results.Ok(new Preparepurchaseresponse { Fingerprint = fingerprint });
        });

        app.MapPost("/purchase", (Purchaserequest request, HttpRequest http) =>
        {
            var (problem, shop, price) = check(request);
            if (problem == null && !MailAddress.TryCreate(request.Email, out _)) problem = "Neplatný e-mail.";
            if (problem == null && !string.IsNullOrEmpty(request.PreparedPurchaseFingerprint) && !prepared.ContainsKey(request.PreparedPurchaseFingerprint))
                problem = "Neznámá předobjednávka.";
            if (problem != null) return error(problem);
            var data = shops[shop];
            var kind = data.ChargeItems.First(it => it.Id == price.ChargeItemId);
            var order = new Order(Guid.NewGuid().ToString("N"), shop, request.CountryId, normalize(request.LicensePlate), kind.GetCaption(shop), price,
                request.ValidFrom.Date, request.ValidFrom.Date.AddDays(kind.DurationDays), data.Counties.Where(it => request.Counties.Contains(it.Id)).Select(it => it.Label).ToList());
            orders.Enqueue(order);
            if (request.IsNotificationEnabled)
                app.Logger.LogInformation("Notifications for {Plate} to {Email}", order.Plate, request.Email);
            return Results.Ok($"{http.Scheme}://{http.Host}/payment/{order.Id}");
        });

        app.MapGet("/payment/{id}", (string id) => orders.FirstOrDefault(it => it.Id == id) is { } order
            ? Results.Content($"<!DOCTYPE html><html><body><h1>Platba objednávky {order.Id}</h1><p>{order.Plate}: {order.Kind}, {order.ValidSince:dd.MM.yyyy} – {order.ValidUntil:dd.MM.yyyy}</p>"
                + $"<p>{string.Join(", ", order.Counties)}</p><p>{order.Price.Price + order.Price.Fee} {order.Price.Currency}</p></body></html>", "text/html; charset=utf-8")
            : Results.NotFound());

        app.MapGet("/checkchargeregistrations", (string countryId, string licensePlate) =>
            Results.Ok(new Checkchargeregistrationsresponse { Charges = held("CZ", countryId, licensePlate).ToList() }));

        app.MapGet("/checkchargeregistrations/eznamka", (string countryId, string licensePlate) => Results.Ok(new Checkchargeregistrationseznamkaresponse
        {
            Vignettes = held("SK", countryId, licensePlate).Select(it => new Eznamka { Name = it.Value, ValidFrom = it.ValidSince, ValidTo = it.ValidUntil }).ToList()
        }));

        app.MapPost("/notifications/subscribe", (SubscribeToNotificationsRequest request) =>
        {
            if (!MailAddress.TryCreate(request.Email, out _)) return error("Neplatný e-mail.");
            if (!validPlate(normalize(request.LicensePlate))) return error("Neplatná SPZ.");
            app.Logger.LogInformation("Notifications for {Plate} ({Country}, {Shop}) to {Email}", normalize(request.LicensePlate), request.CountryId, request.ShopCountry, request.Email);
            return Results.Ok(new SubscribeToNotificationsResponse());
        });

        return app;
    }
}
