/*
 * Exposes HTTP endpoints for the replay app. POST /save parses the request body as a
 * ReplayAppConfig and stores it for the "url" query parameter through the support-service client.
 * GET / returns the stored config for a url. InsightsErrorsController logs whatever body a GET to
 * /logjavascripterror carries and marks the response as JSON.
 */
#nullable enable annotations
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using SelmeNex.App;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Remote;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces;
namespace SelmeNex.Maui.App;

public class EmbedIOReplaySupportServiceController : WebApiController
{
	private readonly IReplaySupportServiceClient _client;

	public EmbedIOReplaySupportServiceController(IReplaySupportServiceClient client)
	{
		_client = client;
	}

	[Route(HttpVerbs.Post, "/save")]
	public async Task PostData()
	{
       
		try
		{
            Logger.LogInfo("Saving config", "SupportServer");
			// A missing "url" parameter is passed on as null to the client.
			var url = HttpContext.Request.QueryString["url"];
            // Errors in reading or parsing the body or in saving are logged and passed on, so the
            // caller gets an error status.
            var cfg = await HttpContext.GetRequestBodyAsStringAsync().ContinueWith(r => r.Result.FromJson<ReplayAppConfig>());

            await _client.Save(url, cfg);
           
           
        }
		catch (Exception e)
		{
            Logger.LogInfo($"ERRROR -> {e}", "SupportServer");
            throw;
		}
    }

	[Route(HttpVerbs.Get, "/")]
	public async Task<ReplayAppConfig?> GetConfigAsync()
    {

        Logger.LogInfo("getting config", "SupportServer");
        try
        {
            var url = HttpContext.Request.QueryString["url"];
            // Any failure in the lookup is logged and answered with a null config rather than an
            // error status.
            return await _client.GetCfgForUrl(url);
        }
        catch (Exception e)
        {
            Logger.LogInfo($"ERRROR -> {e}", "SupportServer");
            
            return null;
        }

    }
}

public class InsightsErrorsController : WebApiController
{
	[Route(HttpVerbs.Get, "/logjavascripterror")]
	public void PostData()
	{
        // Reads the whole request body synchronously; nothing is written back, so the response
        // carries no body.
        Logger.LogDebug(new System.IO.StreamReader(HttpContext.Request.InputStream).ReadToEnd(), "JSERROR");
        HttpContext.Response.ContentType = "application/json";
	}
}
