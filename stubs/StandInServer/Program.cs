// Stand-in for the two servers that the back end calls over HTTP and that can't be had here:
// - the "Data" web service (under /{installation}/api/data/): keeps items per installation, creates
//   and updates them, answers GET items by evaluating the filter the client sends, runs the two
//   butler webhooks, and answers a moved installation with a permanent redirect;
// - the IO-metric API (under /IOMetricAPI/): stores posted measures per bucket and evaluates the
//   Flux-like queries that the power calculator sends.
// The items to serve (jobs, job descriptions) and the moved installations come from a data file:
// { "Installations": { "<installation>": [ items ] }, "Moved": { "<old>": "<new>" } }.
// Usage: StandInServer --urls http://127.0.0.1:5080 [--data file.json]
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace StandInServer
{
    public class StandIn
    {
        public WebApplication App { get; private set; }
        public DataService Data { get; private set; }
        public MetricsService Metrics { get; private set; }

        public static void Main(string[] args)
        {
            Build(args).App.Run();
        }

        /// <summary>
        /// The server for these arguments (--urls, --data), not yet started.
        /// </summary>
        public static StandIn Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var data = new DataService(app.Configuration["data"]);
            var metrics = new MetricsService();

            app.Use(async (context, next) =>
            {
                var moved = data.MovedLocation(context.Request.Path, context.Request.QueryString.Value);
                if (moved == null)
                {
                    await next();
                    return;
                }
                context.Response.StatusCode = StatusCodes.Status308PermanentRedirect;
                context.Response.Headers.Location = moved;
            });

            app.MapPost("/{installation}/api/data/items", async (string installation, HttpRequest request) =>
                Json(data.Save(installation, (JsonObject)await ReadJson(request))));
            app.MapPut("/{installation}/api/data/items", async (string installation, HttpRequest request) =>
                Json(data.Save(installation, (JsonObject)await ReadJson(request))));
            app.MapGet("/{installation}/api/data/items", (string installation, string entityType, string filter) =>
            {
                var items = data.GetItems(installation, entityType, filter);
                return items == null ? Results.BadRequest("Unknown filter: " + filter) : Json(items);
            });
            app.MapPost("/{installation}/api/data/webhook", async (string installation, HttpRequest request) =>
            {
                var (found, result) = data.ExecuteWebhook(installation, await ReadJson(request));
                return found ? Json(new JsonObject { ["Result"] = result }) : Results.NotFound();
            });

            app.MapPost("/IOMetricAPI/AddMeasures", async (string token, string installationId, HttpRequest request) =>
            {
                if (string.IsNullOrEmpty(token))
                    return Results.Unauthorized();
                metrics.Add(installationId, (JsonArray)await ReadJson(request));
                return Results.Ok();
            });
            app.MapGet("/IOMetricAPI/GetMeasures", (string token, string query) =>
            {
                if (string.IsNullOrEmpty(token))
                    return Results.Unauthorized();
                var result = metrics.Query(query);
                return result == null ? Results.BadRequest("Unknown query: " + query) : Json(result);
            });

            return new StandIn { App = app, Data = data, Metrics = metrics };
        }

        private static async Task<JsonNode> ReadJson(HttpRequest request)
        {
            return await JsonNode.ParseAsync(request.Body);
        }

        private static IResult Json(JsonNode node)
        {
            return Results.Text(node.ToJsonString(), "application/json");
        }
    }
}
