// Stand-in for the host CMS Elvavex (not available here): the base of its front-end components and its
// editable label and HTML block components, all reading the label store of Elvavex.Sites.
using System.Globalization;
using System.Net;
using Elvavex.Sites;
using Elvavex.Web.EventBus;
using Elvavex.Web.Services;
using Elvavex.Web.Services.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Elvavex.Web.Components
{
    public class FrontComponentBase : ComponentBase
    {
        [Inject] protected Site site { get; set; }
        [Inject] protected StateManager stateManager { get; set; }
        [Inject] protected NavigationManager navigationManager { get; set; }
        [Inject] protected FrontHtmlService frontHtmlService { get; set; }
        [Inject] private IScopedEventBus scopedEventBus { get; set; }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender) await scopedEventBus.PublishAsync(new StateLoadedEvent());
        }

        protected RenderFragment ContentLoading(string cssClass) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", ("content-loading " + cssClass).Trim());
            builder.AddContent(2, "…");
            builder.CloseElement();
        };

        protected MarkupString RawLabel(string key, string defaultValue, string category = null, bool create = true)
            => RawLabelKeyStringWithFormat(key, defaultValue, category, create);

        protected MarkupString RawLabelWithFormat(string key, string defaultValue, string category, bool create, params object[] args)
            => RawLabelKeyStringWithFormat(key, defaultValue, category, create, args);

        /// <summary>The label's text (HTML) for this site, created with the default value when missing; string arguments are HTML-encoded.</summary>
        protected MarkupString RawLabelKeyStringWithFormat(string key, string defaultValue, string category = null, bool create = true, params object[] args)
        {
            var value = new Label(site, key, defaultValue).AsActualOrCreate().Value;
            if (args.Length > 0)
                value = string.Format(CultureInfo.CurrentCulture, value, args.Select(it => it is string s ? WebUtility.HtmlEncode(s) : it).ToArray());
            return new MarkupString(value);
        }
    }
}

namespace Elvavex.BlazorAdmin.Components.Front
{
    public class DevLabel : ComponentBase
    {
        [Inject] private Site site { get; set; }
        [Parameter] public string Category { get; set; }
        [Parameter] public string Name { get; set; }
        [Parameter] public string Value { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
            => builder.AddContent(0, new MarkupString(new Label(site, Name, Value).AsActualOrCreate().Value));
    }

    public class DevHtmlBlock : ComponentBase
    {
        [Inject] private Site site { get; set; }
        [Parameter] public string Name { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
            => builder.AddContent(0, new MarkupString(new Label(site, Name, "").AsActualOrCreate().Value));
    }
}
