/*
 * Declares the data shapes exchanged with the remote API and the few rules attached to them. Names
 * and captions are looked up by language with fallbacks, and countries are ranked by the
 * configured preferred list. The CZ and SK answers about a vehicle's vignettes are brought to one
 * ChargeRegistration form through ICheckchargeregistrationresponse. Purchaserequest extends
 * Preparepurchaserequest, so both purchase steps send the same order fields.
 */
using DalnicniZnamkyApi.Models;

namespace DalnicniZnamkyApi.API;

/// <summary>The shop's initial data: countries, fuel types, vignette kinds, price list and counties.</summary>
public class Initialdataresponse
{
    /// <summary>
    /// Because of the initializers, these lists stay empty rather than null when the answer omits
    /// them.
    /// </summary>
    public List<Country> Countries { get; set; } = new();
    public List<FuelType> FuelTypes { get; set; } = new();
    public List<ChargeItem> ChargeItems { get; set; } = new();
    public List<PriceListItem> PriceListItems { get; set; } = new();
    public List<County> Counties { get; set; } = new();
    public DateTimeOffset? ValidFrom { get; set; }
}

public class Country
{
    public string Id { get; set; }
    public string Code { get; set; }

    /// <summary>Names by language (CZ, SK, HU).</summary>
    public Dictionary<string, string> Names { get; set; } = new();

    /// <summary>
    /// The language is upper-cased before the lookup, so "sk" finds "SK". A null language or a
    /// missing key falls back to whichever name the dictionary enumerates first, then to Code.
    /// </summary>
    public string GetName(string language) => Names.GetValueOrDefault(language?.ToUpper() ?? "") ?? Names.Values.FirstOrDefault() ?? Code;

    /// <summary>Position in lists: the preferred countries first, in their order, then the others.</summary>
    public int GetOrder(RemoteApiOptions options)
    {
        // Matching ignores case. With preferred ["CZ","SK"], CZ gets 0, sk gets 1 and every other
        // country gets 2, so the others tie after the preferred ones.
        var index = options.PreferredCountries.FindIndex(it => string.Equals(it, Code, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? options.PreferredCountries.Count : index;
    }
}

public class FuelType
{
    public string Id { get; set; }
    public string Value { get; set; }
    public string Label { get; set; }
}

public class ChargeItem
{
    public string Id { get; set; }
    public string ChargeValidityKey { get; set; }
    public int DurationDays { get; set; }

    /// <summary>Captions by language (CZ, SK, HU).</summary>
    public Dictionary<string, string> Captions { get; set; } = new();

    /// <summary>
    /// Same fallback as Country.GetName: the upper-cased language first, then the first caption,
    /// then ChargeValidityKey.
    /// </summary>
    public string GetCaption(string language) => Captions.GetValueOrDefault(language?.ToUpper() ?? "") ?? Captions.Values.FirstOrDefault() ?? ChargeValidityKey;
}

public class PriceListItem
{
    public string Id { get; set; }
    public string ChargeItemId { get; set; }
    public string FuelTypeId { get; set; }
    public bool IsTrailer { get; set; }
    public VehicleType VehicleType { get; set; }

    /// <summary>Number of counties of a county vignette, else none.</summary>
    public int? CountyCount { get; set; }

    public decimal Price { get; set; }
    public decimal Fee { get; set; }
    public string Currency { get; set; }
}

public class County
{
    public int Id { get; set; }
    public int Order { get; set; }
    public string Label { get; set; }
}

public class Orderinstructionsresponse
{
    /// <summary>Keys of ApiService.Messages.</summary>
    public List<string> WarningReasons { get; set; } = new();
    public FuelTypeLimitation FuelTypeLimitation { get; set; }
}

public class FuelTypeLimitation
{
    public string AllowedFuelTypeId { get; set; }
    public string LimitationReason { get; set; }
}

public class Validityinstructionsresponse
{
    public List<ChargeRegistration> OverlappingCharges { get; set; } = new();
}

/// <summary>A vignette held by a vehicle.</summary>
public class ChargeRegistration
{
    public string Value { get; set; }
    public bool IsCurrentlyValid { get; set; }
    public DateTime ValidSince { get; set; }
    public DateTime ValidUntil { get; set; }
}

public interface ICheckchargeregistrationresponse
{
    IEnumerable<ChargeRegistration> GetCharges();
}

/// <summary>Vignettes of a vehicle, as the CZ API answers.</summary>
public class Checkchargeregistrationsresponse : ICheckchargeregistrationresponse
{
    public List<ChargeRegistration> Charges { get; set; } = new();

    /// <summary>
    /// The CZ answer already carries IsCurrentlyValid, so charges pass through unchanged.
    /// </summary>
    public IEnumerable<ChargeRegistration> GetCharges() => Charges;
}

/// <summary>Vignettes of a vehicle, as the SK API (eznamka) answers.</summary>
public class Checkchargeregistrationseznamkaresponse : ICheckchargeregistrationresponse
{
    public List<Eznamka> Vignettes { get; set; } = new();

    /// <summary>
    /// The SK answer has no validity flag, so it is computed against local time over the span from
    /// ValidFrom up to, but not including, ValidTo. The projection is lazy, so the flag is
    /// recomputed on each enumeration.
    /// </summary>
    public IEnumerable<ChargeRegistration> GetCharges() => Vignettes.Select(it => new ChargeRegistration
    {
        Value = it.Name,
        ValidSince = it.ValidFrom,
        ValidUntil = it.ValidTo,
        IsCurrentlyValid = it.ValidFrom <= DateTime.Now && DateTime.Now < it.ValidTo
    });
}

public class Eznamka
{
    public string Name { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime ValidTo { get; set; }
}

public class SubscribeToNotificationsRequest
{
    public string CountryId { get; set; }
    public string LicensePlate { get; set; }
    public string Email { get; set; }
    public string ShopCountry { get; set; }
    public string Origin { get; set; }
}

/// <summary>
/// It has no properties, so any JSON object in the answer deserializes to an empty instance.
/// </summary>
public class SubscribeToNotificationsResponse
{
}

public enum Strictness
{
    /// <summary>
    /// Sent to the API by name, not by number.
    /// </summary>
    Strict,
    Lenient
}

public class Platevalidationresponse
{
    public bool CanProceed { get; set; }
    /// <summary>
    /// There is no initializer, so this is null when the answer omits it.
    /// </summary>
    public List<PlateCountrySuggestion> SuggestedCountries { get; set; }
}

public class PlateCountrySuggestion
{
    /// <summary>Country code.</summary>
    public string Country { get; set; }
    public string Formatted { get; set; }
}

public class Preparepurchaserequest
{
    public string CountryId { get; set; }
    public string LicensePlate { get; set; }
    public string PriceListItemId { get; set; }
    public DateTime ValidFrom { get; set; }
    public ICollection<int> Counties { get; set; }
}

public class Preparepurchaseresponse
{
    public string Fingerprint { get; set; }
}

/// <summary>
/// Since send serializes by runtime type, these fields go out along with the inherited ones.
/// </summary>
public class Purchaserequest : Preparepurchaserequest
{
    public string Email { get; set; }
    public bool IsNotificationEnabled { get; set; }
    public string PreparedPurchaseFingerprint { get; set; }
}
