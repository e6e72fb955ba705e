// Stand-in for the CRM server: serves the CRM's REST routes (see README.md) from memory,
// with one user from appsettings.json and the module schemas from schemas.json.
CrmServer.Create(args).Run();

public static class CrmServer
{
    private record Login(string? Username, string? Password);

    private record Body(Dictionary<string, string?>? Attributes);

    private record CrmRecord(int Id, Dictionary<string, string?> Attributes);

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var user = app.Configuration.GetSection("CrmUser");
        var schemas = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schemas.json")))!;
        var tokens = new HashSet<string>();
        var modules = new Dictionary<string, List<CrmRecord>>();

        List<CrmRecord> Records(string module)
        {
            if (!modules.TryGetValue(module, out var records))
            {
                modules[module] = records = new List<CrmRecord>();
            }
            return records;
        }

        object Output(string module, CrmRecord record, string? include)
        {
            var attributes = new Dictionary<string, string?>(record.Attributes);
            if (include == "picklist_values" && module == "picklists")
            {
                attributes["picklist_values"] = string.Join(",", Records("picklist_values")
                    .Where(value => value.Attributes.GetValueOrDefault("picklist_id") == record.Id.ToString())
                    .Select(value => value.Id));
            }
            return new { id = record.Id, attributes };
        }

        // One request at a time; every route but login needs a token from login.
        var gate = new SemaphoreSlim(1);
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try
            {
                var header = context.Request.Headers.Authorization.ToString();
                if (context.Request.Path != "/api/v1/login" && !(header.StartsWith("Bearer ") && tokens.Contains(header[7..])))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next(context);
            }
            finally
            {
                gate.Release();
            }
        });

        app.MapPost("/api/v1/login", (Login login) =>
        {
            if (login.Username != user["Username"] || login.Password != user["Password"])
            {
                return Results.Unauthorized();
            }
            var token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return Results.Ok(new { token });
        });

        app.MapGet("/api/v1/schema/{module}", (string module) =>
            schemas[module] is { } schema ? Results.Text(schema.ToJsonString(), "application/json") : Results.NotFound());

        app.MapGet("/api/v1/{module}", (string module, HttpRequest request) =>
        {
            IEnumerable<CrmRecord> found = Records(module);
            foreach (var (key, value) in request.Query.Where(pair => pair.Key.StartsWith("filter[") && pair.Key.EndsWith("]")))
            {
                var field = key[7..^1];
                found = found.Where(record => (field == "id" ? record.Id.ToString() : record.Attributes.GetValueOrDefault(field)) == value.ToString());
            }
            foreach (var sort in request.Query["sort"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                var field = sort.TrimStart('-');
                Func<CrmRecord, object?> key = record => field == "id" ? record.Id : record.Attributes.GetValueOrDefault(field);
                found = sort.StartsWith('-') ? found.OrderByDescending(key, Comparer<object?>.Default) : found.OrderBy(key, Comparer<object?>.Default);
            }
            return Results.Ok(new { data = found.Select(record => Output(module, record, request.Query["include"])).ToList() });
        });

        app.MapGet("/api/v1/{module}/{id:int}", (string module, int id, string? include) =>
            Records(module).FirstOrDefault(record => record.Id == id) is { } record
                ? Results.Ok(new { data = Output(module, record, include) })
                : Results.NotFound());

        app.MapPost("/api/v1/{module}", (string module, Body body) =>
        {
            var records = Records(module);
            var record = new CrmRecord(records.Count == 0 ? 1 : records.Max(existing => existing.Id) + 1,
                new Dictionary<string, string?>(body.Attributes ?? new()));
            records.Add(record);
            return Results.Json(new { data = Output(module, record, null) }, statusCode: StatusCodes.Status201Created);
        });

        app.MapPatch("/api/v1/{module}/{id:int}", (string module, int id, Body body) =>
        {
            if (Records(module).FirstOrDefault(record => record.Id == id) is not { } record)
            {
                return Results.NotFound();
            }
            foreach (var (field, value) in body.Attributes ?? new())
            {
                record.Attributes[field] = value;
            }
            return Results.Ok(new { data = Output(module, record, null) });
        });

        app.MapPost("/api/v1/crm2/run_module_tools/{module}/{id:int}/{toolId:int}", (string module, int id, int toolId) =>
            Records(module).Any(record => record.Id == id) ? Results.Ok() : Results.NotFound());

        return app;
    }
}
