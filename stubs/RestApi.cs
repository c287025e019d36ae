// Stand-in for the OnDoc REST API: POST api/Send_Versandstrasse?paketid=<id> takes a package that holds
// documents, marks it sent in edoka_dms and answers "archiviert"; a package without documents stays pending.
using System.Net;
using System.Text;
using System.Text.Json;
using Npgsql;

/// <summary>
/// Handles one request at a time on a single loop. Only the presence of a non-empty Dokument array
/// is checked, and one UPDATE follows; nothing else in the package is used.
/// </summary>
class RestApi
{
    readonly HttpListener listener = new();
    readonly string apiKey, dmsConnection;

    public RestApi(string prefix, string apiKey, string dmsConnection)
    {
        listener.Prefixes.Add(prefix);
        this.apiKey = apiKey;
        this.dmsConnection = dmsConnection;
    }

    public async Task Run()
    {
        listener.Start();
        while (true)
        {
            var context = await listener.GetContextAsync();
            var (status, text) = Handle(context.Request);
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    (int, string) Handle(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/Send_Versandstrasse") return (404, "Not found");
        if (request.Headers["Authorization"] != "Bearer " + apiKey) return (401, "Unauthorized");
        if (!int.TryParse(request.QueryString["paketid"], out int paketid)) return (400, "paketid missing");
        JsonElement paket;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            paket = JsonDocument.Parse(reader.ReadToEnd()).RootElement;
        }
        catch (JsonException)
        {
            return (400, "Paket " + paketid + ": kein JSON");
        }
        if (paket.ValueKind != JsonValueKind.Object || !paket.TryGetProperty("Dokument", out var dokumente)
            || dokumente.ValueKind != JsonValueKind.Array || dokumente.GetArrayLength() == 0)
            return (200, "Paket " + paketid + " nicht versendet: keine Dokumente");
        using (var db = new NpgsqlConnection(dmsConnection))
        {
            db.Open();
            using var update = new NpgsqlCommand("UPDATE dbo.Ondoc_Versandstrasse_Paket SET versendet = 1 WHERE id = @id", db);
            update.Parameters.AddWithValue("id", paketid);
            update.ExecuteNonQuery();
        }
        return (200, "Paket " + paketid + " archiviert");
    }
}
