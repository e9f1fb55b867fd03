/*
 * Drives a vignette order form: when a StateLoadedEvent arrives, it loads initial data, restores
 * or builds a BuyModel from session storage, and wires an EditContext whose field changes trigger
 * validations. The plate, order/price and user-data validations call ApiService and write
 * translated results into the model's SectionValidation objects. validatePreorder sends a preorder
 * once plate, confirmation, country and price are all set and the model has changed. The shared
 * ignoreChange flag is set while a validation runs, and the field-change handler waits in 50 ms
 * steps until it clears. confirmOrder revalidates everything, may pause for a plate-country check,
 * then orders, clears the session and navigates to the returned URL.
 */
using DalnicniZnamkyApi.API;
using DalnicniZnamkyApi.Models;
using DalnicniZnamkyApi.Services;
using Elvavex.Helpers;
using Elvavex.Web.Services;
using Elvavex.Web.Services.State;
using Elvavex.Sites;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Elvavex.Web.Components;
using Elvavex.Web.EventBus;
using EventAggregator.Blazor;
using Elvavex.Web;
using Microsoft.Extensions.Logging;

namespace DalnicniZnamkyApi.Components;

/// <summary>
/// Code-behind for the vignette-order form: vehicle, vignette type and contact data,
/// order summary and confirmation.
/// </summary>
public partial class BuyForm : FrontComponentBase, IHandle<StateLoadedEvent>
{
    /// <summary>
    /// Session key under which the model is saved after most edits; confirmOrder writes null under
    /// it once the order is placed.
    /// </summary>
    private const string SESSION_KEY = "BuyModel";

    [Inject]
    private IJSRuntime jsRuntime { get; set; }

    [Inject]
    private ILogger<BuyForm> logger { get; set; }

    [Inject]
    private ApiService apiService { get; set; }

    [Inject]
    private IScopedEventBus eventBus { get; set; }

    /// <summary>Počet dní požadované známky (přednastavení formuláře).</summary>
    [Parameter]
    public int RequestDays { get; set; } = 1;

    /// <summary>Aktuální kurz EUR (pokud je rozhodnuto počítat kurz na frontendu)</summary>
    [Parameter]
    public decimal? EurCalculationCourse { get; set; }

    /// <summary>
    /// Null until HandleAsync runs, and HandleAsync returns early while it is set, so repeated
    /// StateLoadedEvents do not reinitialize the form; confirmOrder sets it back to null after
    /// ordering.
    /// </summary>
    protected BuyModel Model;
    protected EditContext editContext;
    protected Initialdataresponse initData;
    protected DateTime validFrom;
    protected bool countryPopped = false;
    /// <summary>
    /// Non-null while a plate-country question waits for the user; confirmOrder stops when it is
    /// set, and closePlateCheck or continueOrderAfterPlateCheck clear it.
    /// </summary>
    protected PlateCheckModel plateCheck;
    /// <summary>
    /// Latest ValidateSPZSection result; getFuelTypes narrows the fuel list by its limitation, and
    /// it is reset to null when that validation throws.
    /// </summary>
    protected Orderinstructionsresponse instructions;
    protected Validityinstructionsresponse validityinstructions;
    /// <summary>
    /// True while a validation runs; EditContext_OnFieldChanged polls it before doing any work.
    /// </summary>
    private bool ignoreChange;
    /// <summary>
    /// Blocks re-entry into confirmOrder; every exit path resets it except a successful order,
    /// which is followed by navigation away.
    /// </summary>
    private bool ordering = false;

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        apiService.InitLanguage(site);
        // Subscribing is what lets HandleAsync receive StateLoadedEvent and build the model.
        eventBus.Subscribe(this);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Initializes the form data after the state has been loaded (<see cref="StateLoadedEvent"/>).
    /// </summary>
    public async Task HandleAsync(StateLoadedEvent message)
    {
        if (Model != null) return;
        initData = await apiService.GetInitialDataCDN();
        // Earliest allowed start date, used for the default StartDate and for clamping a restored
        // one below.
        validFrom = initData.ValidFrom.Value.DateTime;
        Model = await stateManager.GetSessionAsync<BuyModel>(SESSION_KEY, null);
        if (Model == null)
        {
            Model = new BuyModel
            {
                Country = apiService.GetDefaultCountry(initData.Countries),
                Fuel = initData.FuelTypes.FirstOrDefault()?.Id,
                Seazon = initData.ChargeItems.FirstOrDefault(it => it.DurationDays == RequestDays)?.Id ?? initData.ChargeItems.FirstOrDefault()?.Id,
                StartDate = validFrom > DateTime.Now ? validFrom : DateTime.Now.Date,
                VehicleType = apiService.ApiOptions.GetDefaultVehicleType(),
            };
        }
        // Clamps in order, first to today and then to validFrom; a saved start of yesterday with
        // validFrom three days ahead ends up at validFrom.
        if (Model.StartDate < DateTime.Now) Model.StartDate = DateTime.Now.Date;
        if (Model.StartDate < validFrom) Model.StartDate = validFrom;
        Model.ApiType = apiService.ApiOptions.ApiType;
        // Replaces any section results that came back from the session, so the three validations
        // below refill fresh error lists.
        Model.SPZValidation = new SectionValidation();
        Model.OrderValidation = new SectionValidation();
        Model.UserDataValidation = new SectionValidation();
        editContext = new EditContext(Model);
        editContext.EnableDataAnnotationsValidation();
        // Each field edit runs EditContext_OnFieldChanged; the event itself does not wait for that
        // handler to finish.
        editContext.OnFieldChanged += async (s, e) => await EditContext_OnFieldChanged(s, e);
        Model.InitialData = initData;
        // Runs all three validations up front so a restored model shows its results immediately.
        await validateSPZSection();
        await validateOrder();
        await validateUserData();
        await InvokeAsync(StateHasChanged);
    }

    private async Task validatePreorder()
    {
        // Requires a non-empty plate that matches its confirmation ignoring case (for example
        // "ab123" and "AB123"), a country, a found price and changes since the last AcceptChanges.
        if (!string.IsNullOrEmpty(Model.SPZ) && string.Equals(Model.SPZ, Model.SPZ_Confirm, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(Model.Country) && Model.PriceInfo != null && Model.IsChanged())
        {
            await apiService.PreOrder(Model);
            // Accepting changes after the preorder makes a repeated call without edits skip the
            // API.
            Model.AcceptChanges();
            await stateManager.SetSessionAsync(SESSION_KEY, Model);
        }
    }

    private async Task validateSPZSection()
    {
        if (string.IsNullOrEmpty(Model.SPZ)) return;
        try
        {
            Model.SPZValidation.Loading = true;
            // Set before rendering so the loading state shows and field-change handling waits
            // until the finally block.
            ignoreChange = true;
            await InvokeAsync(StateHasChanged);
            instructions = await apiService.ValidateSPZSection(Model, editContext);
            apiService.Translate(Model.SPZValidation, site.Language);
            if (instructions != null)
            {
                // When the API allows only one fuel type, the model's fuel is forced to it and the
                // order is revalidated so FuelInfo and the price follow.
                if (!string.IsNullOrEmpty(instructions?.FuelTypeLimitation?.AllowedFuelTypeId))
                {
                    Model.Fuel = instructions.FuelTypeLimitation.AllowedFuelTypeId;
                    await validateOrder();
                }
            }
            else
            {
                logger.LogError("Error validate instructions: " + JsonHelper.ToJson(instructions));
            }
        }
        catch (Exception ex)
        {
            // instructions may still hold the previous result, because the exception can occur
            // before the new value is assigned.
            var inst = instructions == null ? null : JsonHelper.ToJson(instructions);
            logger.LogError(ex, $"Error validate instructions '{inst ?? "null"}': {ex.Message}");
            // With no instructions, getFuelTypes offers every fuel type again.
            instructions = null;
        }
        finally
        {
            ignoreChange = false;
            Model.SPZValidation.Loading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task validateOrder()
    {
        // Without a fuel, the order section is not validated; validateUserData uses the same
        // guard.
        if (string.IsNullOrEmpty(Model.Fuel)) return;
        try
        {
            ignoreChange = true;
            Model.FuelInfo = initData.FuelTypes.FirstOrDefault(it => it.Id == Model.Fuel);
            Model.SeazonInfo = initData.ChargeItems.FirstOrDefault(it => it.Id == Model.Seazon);
            
            var prices = apiService.GetItemPrice(initData, Model, Model.SeazonInfo);
            // If the chosen charge item has no prices, it falls back to the first charge item and
            // recomputes.
            if (!prices.Any())
            {
                Model.SeazonInfo = initData.ChargeItems.FirstOrDefault();
                Model.Seazon = Model.SeazonInfo.Id;
                prices = apiService.GetItemPrice(initData, Model, Model.SeazonInfo);
            }

            // For county vignettes, only price rows whose CountyCount equals the number of
            // selected counties remain; for example, two ticked counties keep the CountyCount 2
            // row.
            if (apiService.IsCountySeazon(Model))
            {
                prices = prices.Where(it => it.CountyCount == Model.Counties.Count);
            }
            // Null when no row remains, which also keeps validatePreorder from sending a preorder.
            Model.PriceInfo = prices.FirstOrDefault();
            validityinstructions = await apiService.ValidateOrder(Model, editContext);
            apiService.Translate(Model.OrderValidation, site.Language);
        }
        finally
        {
            ignoreChange = false;
        }
    }
    
    private async Task validateUserData()
    {
        if (string.IsNullOrEmpty(Model.Fuel)) return;
        try
        {
            ignoreChange = true;
            await apiService.ValidateUserData(Model, editContext);
            apiService.Translate(Model.UserDataValidation, site.Language);
        }
        finally
        {
            ignoreChange = false;
        }
    }

    /// <summary>
    /// Yields only the single allowed fuel when the plate validation restricts it, otherwise every
    /// fuel type from the initial data.
    /// </summary>
    protected IEnumerable<FuelType> getFuelTypes()
    {
        if (instructions != null)
        {
            if (!string.IsNullOrEmpty(instructions?.FuelTypeLimitation?.AllowedFuelTypeId))
            {
                yield return initData.FuelTypes.FirstOrDefault(it => it.Id == instructions.FuelTypeLimitation.AllowedFuelTypeId);
                yield break;
            }
        }
        foreach (var fuel in initData.FuelTypes)
        {
            yield return fuel;
        }
    }

    /// <summary>
    /// Reaguje na změny údajů ve formuláři a na jejich základě zavolá API pro validaci a stažení potřebných dat.
    /// </summary>
    private async Task EditContext_OnFieldChanged(object sender, FieldChangedEventArgs e)
    {
        while (ignoreChange) await Task.Delay(50);
        // Reached only after any running validation has released ignoreChange; the preorder and
        // session save run before the field-specific steps.
        await validatePreorder();
        await stateManager.SetSessionAsync(SESSION_KEY, Model);
        // Field names match BuyModel property names, so only the cases below trigger revalidation.
        var changedField = e.FieldIdentifier.FieldName;
        switch (changedField)
        {
            case "Country":
            case "SPZ":
            case "SPZ_Confirm":
                // Assigning through the model does not notify the EditContext, so trimming does
                // not re-enter this handler.
                if (Model.SPZ != Model.SPZ?.Trim()) Model.SPZ = Model.SPZ?.Trim();
                if (Model.SPZ_Confirm != Model.SPZ_Confirm?.Trim()) Model.SPZ_Confirm = Model.SPZ_Confirm?.Trim();

                await validateSPZSection();
                await validatePreorder();
                await InvokeAsync(StateHasChanged);
                break;
            case "VehicleType":
            case "Fuel":
            case "Seazon":
            case "StartDate":
                // These fields affect the fuel, charge item or price, so the order section is
                // recomputed before the preorder.
                await validateOrder();
                await validatePreorder();
                await InvokeAsync(StateHasChanged);
                break;
            case "Email":
                await validateUserData();
                await InvokeAsync(StateHasChanged);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Finalizuje celý formulář, projde všechny kroky revalidace a při úspěchu provede zadání objednávky,
    /// což obnáší server-side validaci objednávky a vygenerování checkout linku Přechod na platbu.
    /// </summary>
    private async Task confirmOrder(MouseEventArgs e)
    {
        // A second click while an order is in progress is ignored.
        if (ordering) return;
        logger.LogInformation("confirmOrder - starting");
        ordering = true;
        await InvokeAsync(StateHasChanged);
        string returnUrl = null;
        try
        {
            if (editContext.Validate())
            {
                logger.LogInformation("confirmOrder - revalidate");
                // Revalidates every section against the API, because earlier results may be stale;
                // an error in any section ends the attempt.
                await validateSPZSection();
                await validateOrder();
                await validateUserData();
                if (Model.SPZValidation.Errors.Any() || Model.OrderValidation.Errors.Any() || Model.UserDataValidation.Errors.Any())
                {
                    ordering = false;
                    return;
                }

                // The country check is skipped when PlateConfirmed equals the current GetPlateKey
                // value, which continueOrderAfterPlateCheck stores.
                if (Model.PlateConfirmed != Model.GetPlateKey())
                {
                    plateCheck = await apiService.CheckPlateCountry(Model);
                    // A non-null result opens the plate dialog, and the order resumes through
                    // continueOrderAfterPlateCheck, which calls confirmOrder again.
                    if (plateCheck != null)
                    {
                        logger.LogInformation("confirmOrder - plate country check, waiting for user");
                        ordering = false;
                        return;
                    }
                }
                // přechod na platbu
                logger.LogInformation("confirmOrder - send order");
                // Order returns the checkout URL; the model is cleared and saved as null in the
                // session before navigating.
                returnUrl = await apiService.Order(Model);

                Model = null;
                logger.LogInformation("confirmOrder - clearsession + redirect");
                await stateManager.SetSessionAsync(SESSION_KEY, Model);
                navigationManager.NavigateTo(returnUrl, false);
                returnUrl = null;
            }
            else
            {
                ordering = false;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"confirmOrder - error: {ex.Message}");
            // Failures are shown in the user-data section, with an ApiException reporting its
            // Response text instead of the message.
            if (ex is ApiException apiEx) Model.UserDataValidation.Errors.Add("CHYBA: " + apiEx.Response);
            else Model.UserDataValidation.Errors.Add("CHYBA: " + ex.Message);
            ordering = false;
        }
        finally
        {
            logger.LogInformation("confirmOrder - finally");
            await InvokeAsync(StateHasChanged);
        }
    }

    // ── Plate Check Konfirmace ────────────────────────────────────

    private void closePlateCheck()
    {
        // Dismisses the dialog without ordering; ordering was already reset when the dialog
        // opened.
        plateCheck = null;
    }

    private async Task confirmPlateCountry()
    {
        await continueOrderAfterPlateCheck();
    }

    private async Task selectPlateSuggestion(Country country)
    {
        // Takes the suggested country, then sends a preorder before resuming the order, and
        // confirmOrder revalidates the plate section.
        Model.Country = country.Id;
        await validatePreorder();
        await continueOrderAfterPlateCheck();
    }

    private async Task continueOrderAfterPlateCheck()
    {
        // Recording the key first lets the re-entered confirmOrder skip the country check.
        Model.PlateConfirmed = Model.GetPlateKey();
        plateCheck = null;
        await stateManager.SetSessionAsync(SESSION_KEY, Model);
        await confirmOrder(null);
    }

    private string getDays(ChargeItem s)
    {
        return s?.GetCaption(site.Language);
    }

    private async Task setDate(DateTimeOffset? d)
    {
        if (d.HasValue)
        {
            // Null dates are ignored, and the offset is dropped by taking DateTime.
            Model.StartDate = d.Value.DateTime;
            await validateOrder();
            await validatePreorder();
            await stateManager.SetSessionAsync(SESSION_KEY, Model);
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task selectVehicleType(VehicleType type)
    {
        Model.VehicleType = type;
        await validateOrder();
        await validatePreorder();
        await stateManager.SetSessionAsync(SESSION_KEY, Model);
        StateHasChanged();
    }

    private string getPrice(PriceListItem price)
    {
        // The displayed amount includes the fee.
        return getPrice(price.Price + price.Fee, price.Currency);
    }

    private string getPrice(decimal price, string currency = null)
    {
        // CZ shows whole numbers with ",-" and Kč, SK two decimals with EUR, HU whole numbers with
        // HUF, and any other API type shows an empty string.
        switch (apiService.ApiOptions.ApiType)
        {
            case ImplementedApi.Api_CZ:
                return $"{price:N0},- {currency ?? "Kč"}";
                
            case ImplementedApi.Api_SK:
                return $"{price:N2} {currency ?? "EUR"}";

            case ImplementedApi.Api_HU:
                return $"{price:N0} {currency ?? "HUF"}";
        }
        return "";
    }

    private string getPriceEur(PriceListItem price)
    {
        return getPriceEur(price.Price + price.Fee);
    }

    private string getPriceEur(decimal price)
    {
        // Without a rate there is no EUR line; with a rate of 0.04, a price of 1500 gives 60,
        // rendered through the "order-calc-eur" label.
        if (EurCalculationCourse == null) return string.Empty;
        var eurprice = EurCalculationCourse * price;
        return translate("order-calc-eur", "≈ {0:N0} EUR, approx.", eurprice).ToString();
        
    }

    private async Task setCounty(County county, object value)
    {
        // The value comes from a checkbox, so it is cast to bool.
        var enabled = (bool) value;
        var id = county.Id;
        // The Contains checks keep the county list free of duplicates.
        if (enabled && !Model.Counties.Contains(id)) Model.Counties.Add(id);
        if (!enabled && Model.Counties.Contains(id)) Model.Counties.Remove(id);
        await stateManager.SetSessionAsync(SESSION_KEY, Model);
        await validateOrder();
        await validatePreorder();
        await InvokeAsync(StateHasChanged);
    }

    private MarkupString translate(string value)
    {
        // The key is "order-" plus the text without spaces, passed through FormatAsClassname, and
        // the original text serves as the fallback label.
        return translate("order-" + value.Replace(" ", "").FormatAsClassname(), value);
    }

    private MarkupString translate(string key, string val, params object[] formatParams)
    {
        return RawLabelKeyStringWithFormat(key, val, null, true, formatParams);
    }

    private Country getModelCountry()
    {
        // Null when the model's country is not in the initial data.
        return initData.Countries.FirstOrDefault(it => it.Id == Model.Country);
    }
    
    private void countrySelect(bool pop = true)
    {
        // Calling this with false closes the country picker.
        countryPopped = pop;
        StateHasChanged();
    }

    private async Task selectCountry(Country country)
    {
        Model.Country = country.Id;
        // Picking a country closes the picker and revalidates the plate section, because the plate
        // check depends on the country.
        countryPopped = false;
        await stateManager.SetSessionAsync(SESSION_KEY, Model);
        await validateSPZSection();
        await validatePreorder();
        await InvokeAsync(StateHasChanged);
    }

}
