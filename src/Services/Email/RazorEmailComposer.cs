/*
 * Renders a Razor view to an HTML string outside any web request, so email bodies can use the MVC
 * view engine. ComposeAsync resolves the view path, builds view data and temp data around the
 * model, and renders into a StringWriter. GetActionContext supplies the synthetic request context
 * that rendering needs.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;

namespace RangeDesk.Services.Email;

public class RazorEmailComposer : IEmailComposer
{
    private readonly IRazorViewEngine _viewEngine;
    private readonly ITempDataProvider _tempDataProvider;
    private readonly IServiceProvider _serviceProvider;

    public RazorEmailComposer(
        IRazorViewEngine viewEngine,
        ITempDataProvider tempDataProvider,
        IServiceProvider serviceProvider)
    {
        _viewEngine = viewEngine;
        _tempDataProvider = tempDataProvider;
        _serviceProvider = serviceProvider;
    }

    public async Task<string> ComposeAsync<TModel>(string viewName, TModel model, string? preheader = null)
    {
        var actionContext = GetActionContext();

        // A bare name such as Emails/ConfirmEmail maps to /Views/Emails/ConfirmEmail.cshtml, while
        // a name with a leading slash is used as a full path.
        var viewPath = viewName.StartsWith("/") ? viewName : $"/Views/{viewName}.cshtml";
        var viewResult = _viewEngine.GetView(null, viewPath, true);

        // Throws rather than returning an empty body when the view cannot be located.
        if (!viewResult.Success)
            throw new InvalidOperationException($"Email view '{viewPath}' not found.");

        using var sw = new StringWriter();

        var viewData = new ViewDataDictionary(
            new EmptyModelMetadataProvider(),
            new ModelStateDictionary())
        {
            Model = model
        };

        // Views read the optional preheader from ViewData under the key Preheader. A null or empty
        // value is not stored.
        if (!string.IsNullOrEmpty(preheader))
            viewData["Preheader"] = preheader;

        var tempData = new TempDataDictionary(actionContext.HttpContext, _tempDataProvider);

        var viewContext = new ViewContext(
            actionContext,
            viewResult.View!,
            viewData,
            tempData,
            sw,
            new HtmlHelperOptions());

        await viewResult.View!.RenderAsync(viewContext);
        return sw.ToString();
    }

    private ActionContext GetActionContext()
    {
        // A fresh DefaultHttpContext carrying the app's service provider lets views resolve
        // injected services. The route data and action descriptor stay empty.
        var httpContext = new DefaultHttpContext();
        httpContext.RequestServices = _serviceProvider;

        var routeData = new RouteData();
        var actionDescriptor = new ActionDescriptor();

        return new ActionContext(httpContext, routeData, actionDescriptor);
    }
}
