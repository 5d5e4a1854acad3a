/*
 * Two non-final EmbedIO modules that only add response headers and let later modules handle the
 * request. ServiceWorkerModule lets a .js file register a service worker for the whole site; the
 * other copies headers stored in a zip meta file for extensionless paths and makes sure each
 * response allows any origin.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Cors;
using EmbedIO.Files;
using EmbedIO.Utilities;
using EmbedIO.WebApi;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Maui.App;

public class ServiceWorkerModule : WebModuleBase
{
    public override bool IsFinalHandler { get; } = false;

    public ServiceWorkerModule(string baseRoute) : base(baseRoute)
    { }

    protected override Task OnRequestAsync(IHttpContext context)
    {
        // The check is on the full URL, case-insensitive, so a query string after .js stops the
        // match.
        if (context.Request.Url.ToString().EndsWith(".js", StringComparison.OrdinalIgnoreCase))
            context.Response.Headers.Set("Service-Worker-Allowed", "/");

        return Task.CompletedTask;
    }
}
public class InsightsSpecificFixesXmlHttpContentTypeModule : WebModuleBase
{
    public InsightsSpecificFixesXmlHttpContentTypeModule(string baseRoute) : base(baseRoute)
    {}
    protected override Task OnRequestAsync(IHttpContext context)
    {
        // Only extensionless paths are looked up, with the leading slash trimmed to form the meta
        // file key.
        if (!context.RequestedPath.Contains("."))
        {
            var meta = ZipFilesProvider.GetMetaFile(context.RequestedPath.TrimStart('/'));
            if (meta != null)
            {
                foreach (var header in meta.Headers)
                {
                    context.Response.Headers.Add(header.Key, header.Value);
                }
            }
        }
        // Skipped when a meta file already set it, so the zip's value wins.
        if (!context.Response.Headers.ContainsKey("Access-Control-Allow-Origin"))
        {
            context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
        }

        return Task.CompletedTask;
    }

    public override bool IsFinalHandler { get; } = false;
}
