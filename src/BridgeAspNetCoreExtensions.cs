/*
 * Wires the bridge client into ASP.NET Core: one method registers options and a typed HttpClient
 * in DI, and two methods map POST endpoints that depend on that registration. The session-token
 * endpoint resolves BridgeClient per request and relays the created session as JSON. The webhook
 * endpoint checks the raw body with BridgeWebhook before parsing it and passing the event to the
 * caller's handler.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Jalnonia.Bridge;

/// <summary>ASP.NET Core üçün yardımçı: DI və webhook/nişan marşrutları.</summary>
public static class BridgeAspNetCoreExtensions
{
    public static IServiceCollection AddJalnoniaBridge(this IServiceCollection services, Action<BridgeOptions> configure)
    {
        // configure runs once, at registration, and the resulting instance is shared by every
        // BridgeClient the factory creates.
        var o = new BridgeOptions();
        configure(o);
        services.AddSingleton(o);
        // The factory sets the client timeout from the options, so the constructor's own
        // 100-second fallback normally finds nothing to replace.
        services.AddHttpClient<BridgeClient>(c => c.Timeout = o.Timeout);
        return services;
    }

    /// <summary>
    /// Sorğunun FİN-i üçün SDK sessiya nişanı qaytaran POST marşrutu; FİN yoxdursa 401 qaytarır.
    /// </summary>
    public static IEndpointConventionBuilder MapJalnoniaEsdToken(this IEndpointRouteBuilder app,
        string pattern, Func<HttpContext, string> finOf)
        => app.MapPost(pattern, async (HttpContext ctx, BridgeClient bridge) =>
        {
            var fin = finOf(ctx);
            if (string.IsNullOrWhiteSpace(fin)) return Results.Unauthorized();
            var s = await bridge.CreateSdkSessionAsync(fin, ctx.RequestAborted).ConfigureAwait(false);
            return Results.Json(new { session = s.Token, expiresAt = s.ExpiresAt });
        });

    /// <summary>
    /// <c>X-Bridge-Signature</c> imzasını yoxlayan webhook marşrutu: səhv imzada 401,
    /// oxunmayan gövdədə 400 qaytarır, əks halda hadisəni handler-ə ötürür.
    /// </summary>
    public static IEndpointConventionBuilder MapJalnoniaBridgeWebhook(this IEndpointRouteBuilder app,
        string pattern, string secret, Func<BridgeEvent, HttpContext, Task> handler)
        => app.MapPost(pattern, async (HttpContext ctx) =>
        {
            using var ms = new MemoryStream();
            // The body is buffered whole because the signature covers the exact raw bytes, and
            // parsing happens only after verification passes.
            await ctx.Request.Body.CopyToAsync(ms, ctx.RequestAborted).ConfigureAwait(false);
            var body = ms.ToArray();
            if (!BridgeWebhook.Verify(secret, ctx.Request.Headers["X-Bridge-Signature"].ToString(), body))
                return Results.Unauthorized();
            var e = BridgeWebhook.Parse(body);
            if (e is null) return Results.BadRequest();
            await handler(e, ctx).ConfigureAwait(false);
            return Results.Ok();
        });
}
