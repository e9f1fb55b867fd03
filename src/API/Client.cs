/*
 * Sends requests to the remote vignette API and turns its JSON answers into the contract types.
 * Each public method names an endpoint and gives either query pairs to get, which builds the query
 * string, or a request object to send, which posts it as JSON. send joins BaseUrl and the path,
 * adds the Origin header, and throws ApiException on any non-success status.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DalnicniZnamkyApi.API;

/// <summary>Client of the remote vignette API.</summary>
public class Client
{
    /// <summary>
    /// One HttpClient is shared by all instances, so each instance's BaseUrl and Origin are set on
    /// every request message rather than on the client.
    /// </summary>
    private static readonly HttpClient httpClient = new();
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive matching, both for request bodies and
    /// for answers.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);

    public string BaseUrl { get; set; }

    /// <summary>Address of the shop, sent as the Origin header.</summary>
    public string Origin { get; set; }

    public Task<Initialdataresponse> InitialdatabyshopAsync(string shopUrl)
        => get<Initialdataresponse>("initialdata/byshop", default, ("shopUrl", shopUrl));

    public Task<Validityinstructionsresponse> ValidityinstructionsAsync(string countryId, string licensePlate, string fuelTypeId, int durationDays, DateTime validFrom)
        => get<Validityinstructionsresponse>("validityinstructions", default, ("countryId", countryId), ("licensePlate", licensePlate), ("fuelTypeId", fuelTypeId), ("durationDays", durationDays.ToString()), ("validFrom", validFrom.ToString("O")));

    public Task<Orderinstructionsresponse> OrderinstructionsAsync(string countryId, string licensePlate)
        => get<Orderinstructionsresponse>("orderinstructions", default, ("countryId", countryId), ("licensePlate", licensePlate));

    public Task<Checkchargeregistrationsresponse> CheckchargeregistrationsAsync(string countryId, string licensePlate)
        => get<Checkchargeregistrationsresponse>("checkchargeregistrations", default, ("countryId", countryId), ("licensePlate", licensePlate));

    public Task<Checkchargeregistrationseznamkaresponse> CheckchargeregistrationseznamkaAsync(string countryId, string licensePlate)
        => get<Checkchargeregistrationseznamkaresponse>("checkchargeregistrations/eznamka", default, ("countryId", countryId), ("licensePlate", licensePlate));

    /// <summary>
    /// Only this call takes a cancellation token. strictness and suggest are sent by their .NET
    /// names, such as "Lenient" and "True", and a null preferred is left out of the query.
    /// </summary>
    public Task<Platevalidationresponse> ValidateplateformatAsync(string country, string plate, Strictness strictness, bool suggest, string preferred, CancellationToken cancellationToken)
        => get<Platevalidationresponse>("validateplateformat", cancellationToken, ("country", country), ("plate", plate), ("strictness", strictness.ToString()), ("suggest", suggest.ToString()), ("preferred", preferred));

    public Task<SubscribeToNotificationsResponse> SubscribeToNotificationsAsync(SubscribeToNotificationsRequest request)
        => send<SubscribeToNotificationsResponse>(HttpMethod.Post, "notifications/subscribe", request, default);

    public Task<Preparepurchaseresponse> PreparepurchaseAsync(Preparepurchaserequest request)
        => send<Preparepurchaseresponse>(HttpMethod.Post, "purchase/prepare", request, default);

    /// <summary>Places the order; returns the address of its payment.</summary>
    public Task<string> PurchaseAsync(Purchaserequest request)
        => send<string>(HttpMethod.Post, "purchase", request, default);

    /// <summary>
    /// The answer is read as a string, so the body must be a JSON string literal; the same holds
    /// for PurchaseAsync.
    /// </summary>
    public Task<string> VersionAsync()
        => get<string>("version", default);

    private Task<T> get<T>(string path, CancellationToken cancellationToken, params (string Name, string Value)[] query)
    {
        // Pairs with a null value are dropped and the rest are percent-escaped, e.g. plate "AB 12"
        // becomes plate=AB%2012.
        var parameters = query.Where(it => it.Value != null).Select(it => $"{it.Name}={Uri.EscapeDataString(it.Value)}");
        // The "?" is added even when no pair is left, as for VersionAsync.
        return send<T>(HttpMethod.Get, path + "?" + string.Join("&", parameters), null, cancellationToken);
    }

    private async Task<T> send<T>(HttpMethod method, string pathAndQuery, object body, CancellationToken cancellationToken)
    {
        // Trimming trailing slashes leaves one separator, so a BaseUrl of "base/" or "base" both
        // give "base/version?".
        using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + "/" + pathAndQuery);
        request.Headers.TryAddWithoutValidation("Origin", Origin);
        // The body is serialized by its runtime type, so a Purchaserequest passed as object keeps
        // the fields it adds.
        if (body != null)
            request.Content = JsonContent.Create(body, body.GetType(), options: jsonOptions);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so a failed answer's text can go into the
        // exception.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new ApiException((int)response.StatusCode, text);
        return JsonSerializer.Deserialize<T>(text, jsonOptions);
    }
}

/// <summary>A failed answer of the API; <see cref="Response"/> is its body.</summary>
public class ApiException : Exception
{
    /// <summary>
    /// The message joins code and body, e.g. "400: " followed by the body text.
    /// </summary>
    public ApiException(int statusCode, string response) : base($"{statusCode}: {response}")
    {
        Response = response;
    }

    public string Response { get; }
}
