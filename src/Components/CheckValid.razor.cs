/*
 * Blazor component that loads a country list, lets the user pick a country and enter an SPZ, asks
 * the API service for the charges registered to that vehicle, and renders either one block per
 * charge or a no-charge notice. OnInitializedAsync fills initData, Model and the two edit
 * contexts. BuildRenderTree then picks one of three views: loading while initData is null, the
 * form while response is null, and the result otherwise. checkValidity sets response and resetForm
 * clears it to go back to the form. The checking flag draws a loading overlay while an API call is
 * pending, and on Api_SK the result view also offers an e-mail subscription whose outcome is kept
 * in subscribeResponse.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using DalnicniZnamkyApi.API;
using DalnicniZnamkyApi.Models;
using DalnicniZnamkyApi.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace DalnicniZnamkyApi.Components;

public class CheckValid : Elvavex.Web.Components.FrontComponentBase
{
    [Inject] private ApiService apiService { get; set; } = default!;
    /// <summary>
    /// Stays null until GetInitialDataCDN returns; Blazor renders while OnInitializedAsync is still
    /// awaiting, so BuildRenderTree must handle null here.
    /// </summary>
    protected Initialdataresponse initData;
    protected CheckModel Model;
    protected EditContext editContext;
    /// <summary>
    /// Null selects the form view and non-null selects the result view; resetForm sets it back to
    /// null.
    /// </summary>
    protected ICheckchargeregistrationresponse response;
    /// <summary>
    /// When null or empty, the order button in the no-charge view is not rendered; otherwise it is
    /// resolved to a URL by buyRedirect.
    /// </summary>
    [Parameter] public string BuyPage { get; set; }
    /// <summary>
    /// True only while a Subscribe or CheckRegistration call is awaited; both views draw the
    /// loading overlay while it is set.
    /// </summary>
    private bool checking = false;
    /// <summary>
    /// Can be null when no country matches Model.Country; the ?. uses below then give an empty CSS
    /// suffix and an empty code label instead of throwing.
    /// </summary>
    protected Country selectedCountry;
    /// <summary>
    /// Resolved once in OnInitializedAsync and reused for every charge row; they are only read in
    /// the result view, which needs a finished check.
    /// </summary>
    private string validLabel;
    private string invalidLabel;
    private SubscribeModel subscribeModel;
    private EditContext subscribeContext;
    /// <summary>
    /// A non-null value hides the subscribe form and shows the confirmation text instead; resetForm
    /// clears it.
    /// </summary>
    private SubscribeToNotificationsResponse subscribeResponse;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (initData == null)
        {
            builder.AddContent(0, ContentLoading("form-loading"));
            return;
        }

        if (response == null)
        {
            builder.OpenElement(1, "div");
            // Appends the selected country's Id to the wrapper class, so styling follows the
            // current selection.
            builder.AddAttribute(2, "class", "platnost-form country-" + Model.Country);
            if (checking)
            {
                builder.AddContent(3, ContentLoading("form-checking"));
            }

            builder.OpenComponent<EditForm>(4);
            builder.AddComponentParameter(5, "EditContext", editContext);
            // The fragment ignores its context argument and binds the inputs to Model directly;
            // editContext is the same context the form receives.
            builder.AddAttribute(6, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
            {
                // Attaches data-annotation validation so messages for the bound fields are
                // produced when editContext.Validate runs in checkValidity.
                formBuilder.OpenComponent<DataAnnotationsValidator>(7);
                formBuilder.CloseComponent();
                formBuilder.AddMarkupContent(8, "\r\n                ");

                formBuilder.OpenElement(9, "div");
                formBuilder.AddAttribute(10, "class", "form-row");
                formBuilder.OpenElement(11, "div");
                formBuilder.AddAttribute(12, "class", "row-name");
                formBuilder.AddContent(13, RawLabel("checkvalid-stat", "VYBERTE STÁT REGISTRACE VOZIDLA", "front", true));
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(14, "\r\n                    ");
                formBuilder.OpenElement(15, "select");
                // One-way value plus a separate onchange handler, so selectCountry can also update
                // selectedCountry when the choice changes.
                formBuilder.AddAttribute(16, "value", Model.Country);
                formBuilder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, selectCountry));
                // Sort order comes from each country's GetOrder with the current API options, so
                // the list order depends on that configuration.
                foreach (var country in initData.Countries.OrderBy(it => it.GetOrder(apiService.ApiOptions)))
                {
                    formBuilder.OpenElement(18, "option");
                    formBuilder.AddAttribute(19, "value", country.Id);
                    formBuilder.AddContent(20, country.GetName(site.Language));
                    formBuilder.CloseElement();
                }
                formBuilder.CloseElement();
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(21, "\r\n                ");

                formBuilder.OpenElement(22, "div");
                formBuilder.AddAttribute(23, "class", "form-row");
                formBuilder.OpenElement(24, "div");
                formBuilder.AddAttribute(25, "class", "row-name");
                formBuilder.AddContent(26, RawLabel("checkvalid-spzvozidla", "SPZ VOZIDLA", "front", true));
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(27, "\r\n\r\n                    ");
                formBuilder.OpenElement(28, "div");
                formBuilder.AddAttribute(29, "class", "country-name country-" + selectedCountry?.Code);
                formBuilder.OpenComponent<InputText>(30);
                formBuilder.AddComponentParameter(31, "placeholder", RawLabelKeyStringWithFormat("spz-placeholder", "AA123AA").ToString());
                // Passed as an unmatched parameter, this lands in InputText's extra attributes and
                // is rendered as an inline browser handler that uppercases the text as it is
                // typed.
                formBuilder.AddComponentParameter(32, "oninput", "this.value = this.value.toUpperCase()");
                formBuilder.AddComponentParameter(33, "Value", Model.SPZ);
                formBuilder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.SPZ = value));
                // ValueExpression identifies Model.SPZ as the field, which the edit context needs
                // to attach validation state and messages to it.
                formBuilder.AddComponentParameter(35, "ValueExpression", (Expression<Func<string>>)(() => Model.SPZ));
                formBuilder.CloseComponent();
                formBuilder.AddMarkupContent(36, "\r\n                        ");
                formBuilder.OpenElement(37, "span");
                formBuilder.AddAttribute(38, "class", "country-code");
                formBuilder.AddContent(39, selectedCountry?.Code);
                formBuilder.CloseElement();
                formBuilder.CloseElement();
                formBuilder.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(40, "\r\n\r\n            ");

            // The button sits outside the EditForm, so clicking it does not submit the form;
            // checkValidity runs validation itself.
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "form-submit fx");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, checkValidity));
            builder.AddContent(44, RawLabel("checkvalid-overitplatnost", "OVĚŘIT PLATNOST", "front", true));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "platnost-result");
        if (checking)
        {
            builder.AddContent(47, ContentLoading("form-checking"));
        }

        // With at least one charge, one result block is rendered per charge; an empty list leads
        // to the no-charge view below.
        if (response.GetCharges().Any())
        {
            foreach (var charge in response.GetCharges())
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "result-yes");
                builder.OpenElement(50, "table");
                // The charge value row is skipped when the API gives no value for it.
                if (!string.IsNullOrEmpty(charge.Value))
                {
                    builder.OpenElement(51, "tr");
                    builder.OpenElement(52, "td");
                    builder.AddContent(53, RawLabel("checkvalid-znamka", "Známka:", "front", true));
                    builder.CloseElement();
                    builder.OpenElement(54, "td");
                    builder.AddContent(55, charge.Value);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(56, "tr");
                builder.OpenElement(57, "td");
                builder.AddContent(58, RawLabel("checkvalid-stavznamky", "Stav známky:", "front", true));
                builder.CloseElement();
                builder.OpenElement(59, "td");
                // Validity is taken from the API's IsCurrentlyValid flag, not computed from the
                // dates shown below.
                builder.AddContent(60, charge.IsCurrentlyValid ? validLabel : invalidLabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(61, "\r\n                            ");

                builder.OpenElement(62, "tr");
                builder.OpenElement(63, "td");
                builder.AddContent(64, RawLabel("checkvalid-vasespz", "Vaše SPZ:", "front", true));
                builder.CloseElement();
                builder.OpenElement(65, "td");
                builder.AddContent(66, Model.SPZ);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(67, "\r\n                            ");

                builder.OpenElement(68, "tr");
                builder.OpenElement(69, "td");
                builder.AddContent(70, RawLabel("checkvalid-datumplatnosti", "Datum platnosti:", "front", true));
                builder.CloseElement();
                builder.OpenElement(71, "td");
                builder.AddContent(72, charge.ValidSince.ToString("dd.MM. yyyy"));
                builder.AddMarkupContent(73, " – ");
                builder.AddContent(74, charge.ValidUntil.ToString("dd.MM. yyyy"));
                builder.CloseElement();
                builder.CloseElement();

                // The remaining-days row appears only while now lies in [ValidSince, ValidUntil).
                // For example, 36 hours left gives TotalDays 1.5, which "N0" shows as "2".
                if (charge.ValidSince <= DateTime.Now && charge.ValidUntil > DateTime.Now)
                {
                    builder.OpenElement(75, "tr");
                    builder.OpenElement(76, "td");
                    builder.AddContent(77, RawLabel("checkvalid-vyprsiza", "Vyprší za:", "front", true));
                    builder.CloseElement();
                    builder.OpenElement(78, "td");
                    builder.AddContent(79, charge.ValidUntil.Subtract(DateTime.Now).TotalDays.ToString("N0"));
                    builder.AddMarkupContent(80, " dnů");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // The reset button is created inside the loop, so it is repeated once per charge.
                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "class", "other-spz");
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, resetForm));
                builder.AddContent(84, RawLabel("checkvalid-overitjinou", "OVĚŘIT JINOU SPZ", "front", true));
                builder.CloseElement();

                // Offered only when the API type is Api_SK and no subscription has been made yet;
                // like the rest of the block it is repeated per charge.
                if (subscribeResponse == null && apiService.ApiOptions.ApiType == ImplementedApi.Api_SK)
                {
                    builder.OpenElement(85, "div");
                    builder.AddAttribute(86, "class", "box-subscribe");
                    builder.OpenElement(87, "span");
                    builder.AddAttribute(88, "class", "box-subscribe-head");
                    builder.AddContent(89, RawLabel("checkvalid-subscribe", "Chcete dostat upozornění před koncem platnosti?", "front", true));
                    builder.CloseElement();
                    builder.AddMarkupContent(90, "\r\n                            ");
                    builder.OpenComponent<EditForm>(91);
                    builder.AddComponentParameter(92, "EditContext", subscribeContext);
                    // The subscribe button inside this form calls subscribe, which validates
                    // subscribeContext through the validator registered here.
                    builder.AddAttribute(93, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
                    {
                        formBuilder.OpenComponent<DataAnnotationsValidator>(94);
                        formBuilder.CloseComponent();
                        formBuilder.AddMarkupContent(95, "\r\n                                ");
                        formBuilder.OpenComponent<InputText>(96);
                        formBuilder.AddComponentParameter(97, "placeholder", RawLabelKeyStringWithFormat("checkvalid-email-placeholder", "E-mail pro upozornění").ToString());
                        formBuilder.AddComponentParameter(98, "Value", subscribeModel.Email);
                        formBuilder.AddComponentParameter(99, "ValueChanged", EventCallback.Factory.Create<string>(this, value => subscribeModel.Email = value));
                        formBuilder.AddComponentParameter(100, "ValueExpression", (Expression<Func<string>>)(() => subscribeModel.Email));
                        formBuilder.CloseComponent();
                        formBuilder.AddMarkupContent(101, "\r\n\r\n                                ");
                        formBuilder.OpenElement(102, "span");
                        formBuilder.AddAttribute(103, "class", "box-subscribe-foot");
                        formBuilder.AddContent(104, RawLabel("checkvalid-subscribe-rights", "<a href=\"/gdpr\" target=\"_blank\">zásadami zpracování osobních údajů</a>", "front", true));
                        formBuilder.CloseElement();
                        formBuilder.AddMarkupContent(105, "\r\n                                ");
                        formBuilder.OpenElement(106, "button");
                        formBuilder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, subscribe));
                        formBuilder.AddContent(108, RawLabel("checkvalid-subscribe-send", "Upozornit před koncem platnosti", "front", true));
                        formBuilder.CloseElement();
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else if (subscribeResponse != null)
                {
                    builder.OpenElement(109, "div");
                    builder.AddAttribute(110, "class", "box-subscribe-info");
                    builder.AddContent(111, RawLabel("checkvalid-subscribe-info", "Váš e-mail byl nastaven pro zaslání upozornění o konci platnosti.", "front", true));
                    builder.CloseElement();
                }
            }
        }
        else
        {
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "result-no");
            // The checked SPZ is placed into the {0} slot of the label text.
            builder.AddContent(114, RawLabelWithFormat("checkvalid-nemaznamku", "Vozidlo s reg. značkou <u>{0}</u> nemá pro dnešní den zakoupenou dálniční známku!", "front", true, new object[] { Model.SPZ }));
            builder.CloseElement();
            builder.AddMarkupContent(115, "\r\n                ");

            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "buttons");
            builder.OpenElement(118, "button");
            builder.AddAttribute(119, "class", "other-spz");
            builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, resetForm));
            builder.AddContent(121, RawLabel("checkvalid-overitjinou", "OVĚŘIT JINOU SPZ", "front", true));
            builder.CloseElement();
            // The order button appears only when a buy page is configured.
            if (!string.IsNullOrEmpty(BuyPage))
            {
                builder.OpenElement(122, "button");
                builder.AddAttribute(123, "class", "");
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, buyRedirect));
                builder.AddContent(125, RawLabel("checkvalid-zakoupit", "OBJEDNAT ZNÁMKU", "front", true));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(126, "\r\n                ");

            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "no-vignette");
            // The CMS block named "checkvalid-no-vignette" is rendered below the buttons, so extra
            // content can be shown in the no-charge case.
            builder.OpenComponent<Elvavex.BlazorAdmin.Components.Front.DevHtmlBlock>(129);
            builder.AddComponentParameter(130, "Name", "checkvalid-no-vignette");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Model and editContext are created before the first await. The form view can only render
        // once initData is set, and Model.Country is filled before that can happen.
        Model = new CheckModel();
        editContext = new EditContext(Model);
        editContext.EnableDataAnnotationsValidation();
        // Until this returns, initData is null and BuildRenderTree shows only the loading
        // placeholder.
        initData = await apiService.GetInitialDataCDN();
        // The service picks the starting country from the loaded list. selectedCountry is derived
        // from it and stays null if no Id matches.
        Model.Country = apiService.GetDefaultCountry(initData.Countries);
        selectedCountry = initData.Countries.FirstOrDefault(it => it.Id == Model.Country);
        subscribeModel = new SubscribeModel();
        // No data-annotation call is made here; validation for this context comes from the
        // DataAnnotationsValidator inside the subscribe form, which is rendered whenever its
        // button is shown.
        subscribeContext = new EditContext(subscribeModel);
        await base.OnInitializedAsync();
        validLabel = RawLabelKeyStringWithFormat("checkvalid-valid", "PLATNÁ").ToString();
        invalidLabel = RawLabelKeyStringWithFormat("checkvalid-invalid", "NEPLATNÁ").ToString();

    }

    /// <summary>
    /// Sends the e-mail together with the SPZ and country of the last check. Because it runs as an
    /// event callback, the component re-renders after it completes, so the confirmation appears
    /// without an explicit StateHasChanged.
    /// </summary>
    protected async Task subscribe(MouseEventArgs e)
    {
        // Invalid e-mail input leaves all state unchanged and lets the form show its messages.
        if (!subscribeContext.Validate()) return;
        checking = true;
        // Forces a render now so the overlay is visible while the API call is awaited.
        await InvokeAsync(StateHasChanged);
        try
        {
            subscribeResponse = await apiService.Subscribe(subscribeModel.Email, Model.SPZ, Model.Country);
        }
        finally
        {
            // Runs even if Subscribe throws, so the overlay never stays up. The exception still
            // propagates and subscribeResponse stays unchanged.
            checking = false;
        }
    }

    /// <summary>
    /// Validates the form and, when valid, replaces response with the API result, which switches
    /// BuildRenderTree to the result view.
    /// </summary>
    protected async Task checkValidity(MouseEventArgs e)
    {
        if (editContext.Validate())
        {
            checking = true;
            await InvokeAsync(StateHasChanged);
            try
            {
                // The whole Model is sent, and Model is kept afterwards so the result view can
                // show the checked SPZ.
                response = await apiService.CheckRegistration(Model);
            }
            finally
            {
                // Cleared in finally so a failed call does not leave the overlay shown; an
                // exception then skips the final render below.
                checking = false;
            }
        }
        // Also runs after failed validation so the validation messages are drawn.
        await InvokeAsync(StateHasChanged);
    }

    protected void buyRedirect(MouseEventArgs e)
    {
        // The second argument forces a full page load rather than client-side navigation.
        navigationManager.NavigateTo(frontHtmlService.GetPageUrl(BuyPage, site), true);
    }

    /// <summary>
    /// Returns to the form by clearing both results; Model is untouched, so the previous country
    /// and SPZ remain filled in.
    /// </summary>
    protected void resetForm(MouseEventArgs e)
    {
        response = null;
        subscribeResponse = null;
        StateHasChanged();
    }

    protected void selectCountry(ChangeEventArgs e)
    {
        // Option values are country Ids, so the selected value is stored as the model's country
        // Id.
        Model.Country = (string)e.Value;
        selectedCountry = initData.Countries.FirstOrDefault(it => it.Id == Model.Country);
        StateHasChanged();
    }
}
