// Stand-in for the Microsoft Teams incoming webhook and the PagerDuty Events API v2, used for
// local runs of the health monitor. It delivers nothing: it records every POST (path, headers,
// body) as one line of JSON in a file and on stdout, and answers the way those services do.
//
//   dotnet run --project stubs/WebhookReceiver -- <port> [--out <file>]
//
// Teams webhook URL: http://127.0.0.1:<port>/teams (any path but the one below) → 200 "1".
// PagerDuty events URL: http://127.0.0.1:<port>/v2/enqueue → 202 {"status":"success",...}.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = 18080;
var outFile = "webhooks.jsonl";
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--out" && i + 1 < args.Length) outFile = args[++i];
    else if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out var p)) port = p;
    else if (int.TryParse(args[i], out var bare)) port = bare;
}
outFile = Path.GetFullPath(outFile);

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"WebhookReceiver listening on http://127.0.0.1:{port}/, recording to {outFile}");

// Bodies stay readable in the record: quotes and non-ASCII text are not escaped to \uXXXX.
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var fileLock = new object();
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => AnswerAsync(context));
}

async Task AnswerAsync(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    try
    {
        if (request.HttpMethod != "POST")
        {
            response.StatusCode = 405;
            return;
        }

        string body;
        using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            body = await reader.ReadToEndAsync();

        var headers = new JsonObject();
        foreach (var name in request.Headers.AllKeys)
            if (name != null) headers[name] = request.Headers[name];
        var path = request.Url?.PathAndQuery ?? "/";
        var line = new JsonObject
        {
            ["receivedUtc"] = DateTime.UtcNow.ToString("O"),
            ["path"] = path,
            ["headers"] = headers,
            ["body"] = body,
        }.ToJsonString(json);
        lock (fileLock)
        {
            File.AppendAllText(outFile, line + "\n");
            Console.WriteLine(line);
        }

        string answer;
        if (path.TrimEnd('/').EndsWith("/v2/enqueue", StringComparison.OrdinalIgnoreCase))
        {
            // PagerDuty: 202 with the event's dedup key, or a new one when the event has none.
            string? dedupKey = null;
            try { dedupKey = JsonNode.Parse(body)?["dedup_key"]?.GetValue<string>(); }
            catch (JsonException) { }
            response.StatusCode = 202;
            response.ContentType = "application/json";
            answer = new JsonObject
            {
                ["status"] = "success",
                ["message"] = "Event processed",
                ["dedup_key"] = dedupKey ?? Guid.NewGuid().ToString("N"),
            }.ToJsonString();
        }
        else
        {
            // Teams' legacy connector answers a delivered card with 200 and the text "1".
            response.StatusCode = 200;
            response.ContentType = "text/plain";
            answer = "1";
        }
        var bytes = Encoding.UTF8.GetBytes(answer);
        await response.OutputStream.WriteAsync(bytes);
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"WebhookReceiver: {ex.Message}");
        response.StatusCode = 500;
    }
    finally
    {
        response.Close();
    }
}
