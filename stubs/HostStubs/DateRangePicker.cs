// Stand-in for the package BlazorDateRangePicker (not served here): a single date picker drawn as the
// browser's own date input, with the parameters that the module sets. Drops and Culture are accepted
// and left to the browser; other attributes go on the wrapping element.
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorDateRangePicker;

public enum DropsType { Down, Up }

public class DateRangePicker : ComponentBase
{
    [Parameter] public DateTimeOffset? StartDate { get; set; }
    [Parameter] public EventCallback<DateTimeOffset?> StartDateChanged { get; set; }
    [Parameter] public bool SingleDatePicker { get; set; }
    [Parameter] public DateTimeOffset? MinDate { get; set; }
    [Parameter] public DateTimeOffset? MaxDate { get; set; }
    [Parameter] public DropsType Drops { get; set; }
    [Parameter] public CultureInfo Culture { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> Attributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddMultipleAttributes(1, Attributes);
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "date");
        builder.AddAttribute(4, "value", StartDate?.ToString("yyyy-MM-dd"));
        builder.AddAttribute(5, "min", MinDate?.ToString("yyyy-MM-dd"));
        builder.AddAttribute(6, "max", MaxDate?.ToString("yyyy-MM-dd"));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, pick));
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task pick(ChangeEventArgs e)
    {
        if (!DateTime.TryParseExact(e.Value as string, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return;
        if (date < MinDate?.Date || date > MaxDate?.Date) return;
        StartDate = date;
        await StartDateChanged.InvokeAsync(StartDate);
    }
}
