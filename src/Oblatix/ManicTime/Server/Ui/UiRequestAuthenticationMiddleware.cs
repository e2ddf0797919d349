/*
 * Runs authentication for UI request posts before the rest of the pipeline. Invoke checks whether
 * the route targets the Post action of the UiRequests controller with a requestName value. If so,
 * the name is resolved to a request type through RequestTypeCache and that type's
 * UiRequestAttribute is read. When the attribute demands access, the default authorization policy
 * is passed to IPolicyEvaluator so the request's user is populated. Control then passes to the
 * next middleware either way, because this class never rejects a request itself.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui;

public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var uiRequestName = GetUiRequestName(context.GetRouteData());
        if (uiRequestName != null)
        {
            await AuthenticateUiRequestAsync(context, uiRequestName);
        }

        await _next(context);
    }

    private static string? GetUiRequestName(RouteData routeData)
    {
        // All three route values must match; any other route returns null and is left untouched.
        if (routeData.Values["controller"] as string == "UiRequests" &&
            routeData.Values["action"] as string == "Post" &&
            routeData.Values["requestName"] is string requestName)
        {
            return requestName;
        }

        return null;
    }

    private static async Task AuthenticateUiRequestAsync(HttpContext context, string uiRequestName)
    {
        var uiRequestType = context.RequestServices.GetRequiredService<RequestTypeCache>().GetType(uiRequestName);

        // The argument false ignores attributes inherited from base types. An unknown request name
        // yields a null type, and so no attribute.
        var uiRequestAttribute = uiRequestType?.GetCustomAttribute<UiRequestAttribute>(false);

        // Requests without the attribute, or with Access None, continue without authentication
        // being run here.
        if (uiRequestAttribute is null || uiRequestAttribute.Access == UiRequestAccess.None)
        {
            // No authentication required
            return;
        }

        var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();

        // Only the default policy's authentication schemes are used, whatever the request type is.
        var policy = await policyProvider.GetDefaultPolicyAsync();

        var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();

        // The AuthenticateResult is discarded. On success the evaluator sets context.User, and any
        // access decision is left to later stages.
        await policyEvaluator.AuthenticateAsync(policy, context);
    }
}
