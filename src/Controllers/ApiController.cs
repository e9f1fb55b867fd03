/*
 * Maps a route that clears the ApiService cache and confirms in plain text.
 */
using DalnicniZnamkyApi.Services;
using System.Text.Json.Serialization;

namespace Elvavex.Web.Controllers;

public class ApiController : Microsoft.AspNetCore.Mvc.Controller
{
    [Microsoft.AspNetCore.Mvc.Route("/api/reset-cache")]
    public string ResetCache()
    {
        // Static call, so no injected service instance is needed.
        ApiService.ResetCache();
        return "Cache reseted.";
    }
}
