/*
 * Holds the state of the order form. Its data annotations give message keys rather than text.
 * Price is derived from the chosen price-list item. A string snapshot of the fields sent to the
 * pre-purchase lets callers tell whether those fields changed since they were last accepted.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using DalnicniZnamkyApi.API;

namespace DalnicniZnamkyApi.Models;

/// <summary>
/// Data of the order form, kept in the session. Validation messages are keys of ApiService.Messages.
/// </summary>
public class BuyModel
{
    [Required(ErrorMessage = "ERROR_COUNTRY_REQUIRED")]
    public string Country { get; set; }

    [Required(ErrorMessage = "ERROR_LICENSE_PLATE_REQUIRED")]
    public string SPZ { get; set; }

    /// <summary>
    /// Compare fails unless the confirmation equals SPZ exactly, so differences in case or spacing
    /// count as a mismatch.
    /// </summary>
    [Required(ErrorMessage = "ERROR_LICENSE_PLATE_CONFIRM_REQUIRED")]
    [Compare(nameof(SPZ), ErrorMessage = "ERROR_LICENSE_PLATE_NOT_SAME")]
    public string SPZ_Confirm { get; set; }

    [Required(ErrorMessage = "ERROR_FUEL_REQUIRED")]
    public string Fuel { get; set; }

    public string Seazon { get; set; }
    public DateTime StartDate { get; set; }
    public VehicleType VehicleType { get; set; }
    public List<int> Counties { get; set; } = new();

    [Required(ErrorMessage = "ERROR_EMAIL_REQUIRED")]
    [EmailAddress(ErrorMessage = "ERROR_EMAIL_INVALID")]
    public string Email { get; set; }

    public bool SendEvent { get; set; }
    public bool ConfirmConditions { get; set; }
    public bool ConfirmService { get; set; }
    public ImplementedApi ApiType { get; set; }

    /// <summary>
    /// Left out of JSON, so a copy restored from JSON has no initial data.
    /// </summary>
    [JsonIgnore]
    public Initialdataresponse InitialData { get; set; }

    public FuelType FuelInfo { get; set; }
    public ChargeItem SeazonInfo { get; set; }
    public PriceListItem PriceInfo { get; set; }
    /// <summary>
    /// Zero with no chosen item, else price plus fee, e.g. 100 + 5 gives 105.
    /// </summary>
    public decimal Price => PriceInfo == null ? 0 : PriceInfo.Price + PriceInfo.Fee;
    public string FingerPrint { get; set; }

    /// <summary>The plate (<see cref="GetPlateKey"/>) whose country of registration the customer confirmed.</summary>
    public string PlateConfirmed { get; set; }

    public SectionValidation SPZValidation { get; set; } = new();
    public SectionValidation OrderValidation { get; set; } = new();
    public SectionValidation UserDataValidation { get; set; } = new();

    /// <summary>
    /// Null until AcceptChanges runs, and getState never returns null, so IsChanged is true before
    /// the first acceptance.
    /// </summary>
    private string acceptedState;

    /// <summary>
    /// Trims and upper-cases the plate, so " ab12 " and "AB12" give the same key; Country is used
    /// as it is.
    /// </summary>
    public string GetPlateKey() => $"{Country}|{SPZ?.Trim().ToUpper()}";

    /// <summary>Whether what the pre-purchase sends changed since <see cref="AcceptChanges"/>.</summary>
    public bool IsChanged() => acceptedState != getState();

    public void AcceptChanges() => acceptedState = getState();

    /// <summary>
    /// Only the plate key, the price item's Id, the start date and the counties in their order
    /// count. Counties [1,2] and [2,1] differ, while a change to Email or Fuel alone does not.
    /// </summary>
    private string getState() => $"{GetPlateKey()}|{PriceInfo?.Id}|{StartDate:O}|{string.Join(",", Counties)}";
}
