/*
 * Stand-in for the remote catalogue, licence and billing server, for runs and tests on this
 * machine. The catalogue is real work on catalog.json: product list, versions, tool lists with
 * access worked out from each tool's tier, and package zips built on request (tools.json plus a
 * small stand-in MCP server script). Licence routes never grant a licence, trials are refused, and
 * checkout sessions stay open and unpaid.
 *   dotnet run --project stubs/StubServer -- --urls http://127.0.0.1:5080
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

StubServerApp.Build(args).Run();

public static class StubServerApp
{
    // Nobody holds a licence here, so every caller gets the free tier.
    private const string CallerTier = "free";
    private static readonly string[] TierOrder = ["free", "trial", "standard", "professional"];

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")))!["products"]!.AsArray();
        var sessions = new ConcurrentDictionary<string, string>();

        JsonNode? Find(string id) => catalog.FirstOrDefault(p => (string?)p!["id"] == id);
        JsonArray Tools(JsonNode product) => product["tools"]!.AsArray();
        bool Accessible(JsonNode tool) => Array.IndexOf(TierOrder, (string?)tool["tier"]) <= Array.IndexOf(TierOrder, CallerTier);
        JsonObject Version(JsonNode p) => new()
        {
            ["mcpProductId"] = (string?)p["id"], ["version"] = (string?)p["version"], ["releaseDate"] = (string?)p["releaseDate"]
        };

        app.MapGet("/api/v2/products", () => Results.Json(new JsonObject
        {
            ["products"] = new JsonArray(catalog.Select(p =>
            {
                var product = p!.DeepClone().AsObject();
                product["toolCount"] = Tools(p).Count;
                product.Remove("tools");
                return (JsonNode)product;
            }).ToArray())
        }));

        app.MapGet("/api/v2/mcps/available", () =>
            Results.Json(new JsonObject { ["mcps"] = new JsonArray(catalog.Select(p => (JsonNode)Version(p!)).ToArray()) }));

        app.MapGet("/api/v2/mcps/{id}/version", (string id) => Find(id) is { } p ? Results.Json(Version(p)) : Results.NotFound());

        app.MapPost("/api/v2/mcps/{id}/download", (string id, HttpRequest request) =>
        {
            if (Find(id) is not { } p) return Results.NotFound($"Unknown MCP {id}");
            var zip = BuildPackage(p);
            return Results.Json(new JsonObject
            {
                ["downloadUrl"] = $"{request.Scheme}://{request.Host}/packages/{id}.zip",
                ["version"] = (string?)p["version"],
                ["sha256"] = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(zip)),
                ["size"] = zip.Length,
                ["expiresAt"] = DateTime.UtcNow.AddHours(1).ToString("O"),
                ["packageType"] = CallerTier,
                ["toolCount"] = Tools(p).Count(t => Accessible(t!)),
                ["userTier"] = CallerTier
            });
        });

        app.MapGet("/packages/{id}.zip", (string id) =>
            Find(id) is { } p ? Results.File(BuildPackage(p), "application/zip", $"{id}.zip") : Results.NotFound());

        app.MapGet("/api/v2/mcps/{id}/tools", (string id) => Find(id) is not { } p ? Results.NotFound() : Results.Json(new JsonObject
        {
            ["mcpProductId"] = id, ["name"] = (string?)p["name"], ["description"] = (string?)p["description"],
            ["version"] = (string?)p["version"],
            ["tools"] = new JsonArray(Tools(p).Select(t => (JsonNode)new JsonObject
            {
                ["name"] = (string?)t!["name"], ["description"] = (string?)t["description"],
                ["category"] = (string?)t["category"], ["tier"] = (string?)t["tier"]
            }).ToArray())
        }));

        app.MapGet("/api/v2/mcps/{id}/tools/accessible", (string id) =>
        {
            if (Find(id) is not { } p) return Results.NotFound();
            var tools = Tools(p).Select(t => new JsonObject
            {
                ["name"] = (string?)t!["name"], ["description"] = (string?)t["description"],
                ["category"] = (string?)t["category"], ["tier"] = (string?)t["tier"],
                ["package"] = (string?)t["tier"] == "professional" ? "pro" : "standard",
                ["accessible"] = Accessible(t), ["requiredTier"] = (string?)t["tier"]
            }).ToList();
            JsonObject Stats(IEnumerable<JsonObject> group) => new()
            {
                ["total"] = group.Count(), ["accessible"] = group.Count(t => (bool)t["accessible"]!),
                ["locked"] = group.Count(t => !(bool)t["accessible"]!)
            };
            var categories = new JsonObject();
            foreach (var group in tools.GroupBy(t => (string?)t["category"] ?? "General"))
                categories[group.Key] = Stats(group);
            return Results.Json(new JsonObject
            {
                ["mcpProductId"] = id, ["userTier"] = CallerTier, ["packageType"] = CallerTier,
                ["tools"] = new JsonArray(tools.ToArray<JsonNode>()), ["stats"] = Stats(tools), ["categoryStats"] = categories
            });
        });

        // Licences: none exist, so nothing is ever granted.
        app.MapPost("/api/v2/subscriptions/sync", () => Results.Json(new JsonObject
        {
            ["subscriptions"] = new JsonArray(), ["trials"] = new JsonArray(),
            ["serverTime"] = DateTime.UtcNow.ToString("O"), ["bundleVersion"] = 0
        }));
        app.MapPost("/api/v2/subscriptions/challenge", () => Results.Text("License key not found", statusCode: 403));
        app.MapPost("/api/v2/subscriptions/verify", () => Results.Json(new JsonObject
        {
            ["success"] = false, ["error"] = "License key not found", ["errorCode"] = "LICENSE_NOT_FOUND"
        }));
        app.MapPost("/api/v2/subscriptions/activate", () => Results.Text("License key not found", statusCode: 403));
        app.MapPost("/api/v2/trials/start", () => Results.Json(new JsonObject
        {
            ["success"] = false, ["error"] = "Trials are not available", ["deniedReason"] = 3
        }));

        // Billing: sessions are created but never paid.
        app.MapPost("/api/v2/checkout/create", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var productId = (string?)(body?["mcpProductId"] ?? body?["McpProductId"]);
            if (productId == null || Find(productId) == null) return Results.NotFound($"Unknown MCP {productId}");
            var sessionId = "cs_" + Guid.NewGuid().ToString("N");
            sessions[sessionId] = productId;
            return Results.Json(new JsonObject
            {
                ["checkoutUrl"] = $"{request.Scheme}://{request.Host}/checkout/{sessionId}", ["sessionId"] = sessionId
            });
        });
        app.MapGet("/checkout/{sessionId}", (string sessionId) =>
            Results.Content("<html><body>Stand-in checkout: payments are not taken here.</body></html>", "text/html"));
        app.MapGet("/api/v2/checkout/session/{sessionId}", (string sessionId) =>
            sessions.TryGetValue(sessionId, out var productId)
                ? Results.Json(new JsonObject
                {
                    ["sessionId"] = sessionId, ["status"] = "open", ["paymentStatus"] = "unpaid", ["mcpProductId"] = productId
                })
                : Results.NotFound());
        app.MapPost("/api/v2/checkout/portal", () => Results.Json(new JsonObject { ["Error"] = "No active subscription" }, statusCode: 404));
        app.MapPost("/api/v2/checkout/upgrade", () => Results.Json(new JsonObject { ["Error"] = "No active subscription" }, statusCode: 400));
        app.MapPost("/api/v2/checkout/downgrade", () => Results.Json(new JsonObject { ["Error"] = "No active subscription" }, statusCode: 400));

        return app;
    }

    /// <summary>
    /// A package: tools.json in the shell's manifest form and an executable McpServer script that
    /// answers each request line with the product's tool names.
    /// </summary>
    private static byte[] BuildPackage(JsonNode product)
    {
        var manifest = new JsonObject
        {
            ["id"] = (string?)product["id"], ["name"] = (string?)product["name"],
            ["description"] = (string?)product["description"], ["version"] = (string?)product["version"],
            ["author"] = "Stand-in server",
            ["tools"] = new JsonArray(product["tools"]!.AsArray().Select(t =>
            {
                var tool = t!.DeepClone().AsObject();
                tool["id"] = (string?)t["name"];
                tool.Remove("tier");
                return (JsonNode)tool;
            }).ToArray())
        };
        var names = string.Join(",", product["tools"]!.AsArray().Select(t => $"\\\"{(string?)t!["name"]}\\\""));
        var script = $"#!/bin/sh\nwhile read -r line; do echo \"{{\\\"tools\\\":[{names}]}}\"; done\n";

        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("tools.json").Open(), new UTF8Encoding(false)))
                writer.Write(manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            var server = zip.CreateEntry("McpServer");
            server.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using (var writer = new StreamWriter(server.Open(), new UTF8Encoding(false)))
                writer.Write(script);
        }
        return stream.ToArray();
    }
}
