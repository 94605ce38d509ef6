// The stand-in for the integration server, which can't be had here. It serves exactly the calls
// IntegrationApiGateway makes and computes every answer from the files of its data folder:
//   keys.txt                    one "key;accountId" a line
//   kkmoffline/*.json           imports on offer: {"Id": guid, "CreatedAt": date, "Data": ImportData}
//   shtrih/transactions.json    register transactions, shaped like ShtrihMImportTransaction
//   received/{kind}/{id}.json   the exports it was sent
using System.Globalization;
using System.Text.Json.Nodes;

namespace IntegrationServer;

public static class StubServer
{
    private const int MaxTransactions = 500;

    public static void Main(string[] args)
    {
        Create(args).Run();
    }

    /// <summary>
    /// Takes --urls and --data folder; tests call it and start the app themselves.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var data = builder.Configuration["data"] ?? throw new ArgumentException("--data <folder> is required");

        var app = builder.Build();

        // Every call needs a known key, sent in the X-ApiKey header.
        app.Use(async (context, next) =>
        {
            var account = FindAccount(data, context.Request.Headers["X-ApiKey"].ToString());
            if (account == null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            context.Items["account"] = account;
            await next();
        });

        app.MapPost("/login", (HttpContext context) => Results.Json(new { AccountId = (int)context.Items["account"]! }));

        foreach (var kind in new[] { "kkmoffline", "shtrih" })
        {
            app.MapPost($"/{kind}/export/{{id:guid}}", async (Guid id, HttpRequest request) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                if (ParseOrNull(body) is not JsonObject)
                    return Results.BadRequest();

                var folder = Path.Combine(data, "received", kind);
                Directory.CreateDirectory(folder);
                await File.WriteAllTextAsync(Path.Combine(folder, id + ".json"), body);
                return Results.Ok();
            });
        }

        app.MapPost("/kkmoffline/import", async (HttpRequest request) =>
        {
            var query = ParseOrNull(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject;
            var lastImport = query?["LastImport"]?.GetValue<string>();
            var minDate = query?["MinDate"]?.GetValue<string>();
            var imports = LoadImports(data);

            int next;
            if (lastImport != null)
            {
                var last = imports.FindIndex(x => x.Id == Guid.Parse(lastImport));
                if (last < 0)
                    return Results.BadRequest("Unknown LastImport");
                next = last + 1;
            }
            else if (minDate != null)
            {
                var from = ParseDate(minDate);
                next = imports.FindIndex(x => x.CreatedAt >= from);
                if (next < 0)
                    next = imports.Count;
            }
            else
            {
                next = 0;
            }

            return next < imports.Count
                ? Results.Json(new { imports[next].Id, imports[next].Data })
                : Results.Json(new { Id = Guid.Empty, Data = (JsonNode?)null });
        });

        app.MapGet("/kkmoffline/import/initial/{unixSeconds:long}", (long unixSeconds) =>
        {
            var moment = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
            var before = LoadImports(data).Where(x => x.CreatedAt < moment).ToList();
            return Results.Json(new { ImportId = before.Count > 0 ? before[^1].Id : (Guid?)null });
        });

        app.MapPost("/shtrih/import/{lastId:long}", (long lastId) =>
        {
            var transactions = LoadTransactions(data)
                .Where(x => (long)x["Id"]! > lastId)
                .OrderBy(x => (long)x["Id"]!)
                .Take(MaxTransactions)
                .Select(x => x.DeepClone())
                .ToArray();
            return Results.Json(new { Transactions = new JsonArray(transactions) });
        });

        app.MapGet("/shtrih/import/initial/{unixSeconds:long}", (long unixSeconds) =>
        {
            var moment = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
            var ids = LoadTransactions(data)
                .Where(x => ParseDate(x["DateTime"]!.GetValue<string>()) < moment)
                .Select(x => (long?)(long)x["Id"]!);
            return Results.Json(new { ImportId = ids.Max() });
        });

        return app;
    }

    private static int? FindAccount(string data, string key)
    {
        var path = Path.Combine(data, "keys.txt");
        if (key.Length == 0 || !File.Exists(path))
            return null;

        foreach (var line in File.ReadAllLines(path))
        {
            var parts = line.Split(';');
            if (parts.Length == 2 && parts[0].Trim() == key)
                return int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
        }

        return null;
    }

    private static List<(Guid Id, DateTimeOffset CreatedAt, JsonNode? Data)> LoadImports(string data)
    {
        var folder = Path.Combine(data, "kkmoffline");
        if (!Directory.Exists(folder))
            return new();

        return Directory.GetFiles(folder, "*.json")
            .Select(file => JsonNode.Parse(File.ReadAllText(file))!)
            .Select(x => (Guid.Parse(x["Id"]!.GetValue<string>()), ParseDate(x["CreatedAt"]!.GetValue<string>()), x["Data"]))
            .OrderBy(x => x.Item2)
            .ToList();
    }

    private static IEnumerable<JsonNode> LoadTransactions(string data)
    {
        var path = Path.Combine(data, "shtrih", "transactions.json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsArray().Select(x => x!) : [];
    }

    /// <summary>
    /// A date without an offset is taken as this machine's local time, as the client means it.
    /// </summary>
    private static DateTimeOffset ParseDate(string value)
    {
        return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
    }

    private static JsonNode? ParseOrNull(string json)
    {
        try
        {
            return JsonNode.Parse(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
