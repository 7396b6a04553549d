/*
 * Runs a local HTTP helper that lets browser callers from a fixed origin list read the Windows
 * clipboard. Each request passes a private-network header step, then the CORS policy, then an
 * optional token check, before an endpoint runs. The payload endpoint takes a
 * ClipboardNativeReader snapshot and picks its best candidate. When that candidate does not look
 * like word-processing markup, it asks WordClipboardCaptureService for OOXML instead.
 */
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Cors.Infrastructure;
using RenleLix.DesktopHelper.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSingleton<ClipboardNativeReader>();
builder.Services.AddSingleton<WordClipboardCaptureService>();

// The private-network step below matches against this same array, so an origin must be listed here
// to get both the CORS headers and the private-network grant.
var allowedOrigins = new[]
{
    "https://helper-site.example",
    "https://www.helper-site.example",
    "https://localhost:8443",
    "https://127.0.0.1:8443",
    "http://localhost:8443",
    "http://127.0.0.1:8443",
    "https://localhost:8000",
    "https://127.0.0.1:8000",
    "http://localhost:8000",
    "http://127.0.0.1:8000",
    "http://localhost:18080",
    "http://127.0.0.1:18080",
};

builder.Services.AddCors(options =>
{
    options.AddPolicy("RenleLixAddin", policy =>
    {
        policy
            .WithOrigins(allowedOrigins)
            .AllowAnyHeader()
            .AllowAnyMethod();
    });
});

// A missing or whitespace-only Helper:Url falls back to the built-in loopback URL.
builder.WebHost.UseUrls(builder.Configuration["Helper:Url"] is string url && !string.IsNullOrWhiteSpace(url)
    ? url
    : "http://127.0.0.1:38461");

var app = builder.Build();

// This is registered before UseCors because the CORS middleware answers preflight requests itself
// without calling later middleware, so the grant must already be on the response by then. Origins
// are compared without a trailing slash and without regard to case.
app.Use(async (context, next) =>
{
    var origin = context.Request.Headers.Origin.ToString().TrimEnd('/');
    var hasPrivateNetworkRequest = context.Request.Headers.ContainsKey("Access-Control-Request-Private-Network");
    var allowed = allowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase);
    if (allowed && hasPrivateNetworkRequest)
    {
        context.Response.Headers.Append("Access-Control-Allow-Private-Network", "true");
    }
    await next();
});
app.UseCors("RenleLixAddin");
// This is placed after UseCors so that preflight requests, which do not carry the custom token
// header, are answered first. An empty or whitespace-only Helper:Token turns the check off for
// every request.
app.Use(async (context, next) =>
{
    var expectedToken = builder.Configuration["Helper:Token"];
    if (!string.IsNullOrWhiteSpace(expectedToken))
    {
        var provided = context.Request.Headers["X-RenleLix-Token"].ToString();
        var authorized = string.Equals(expectedToken, provided, StringComparison.Ordinal);
        if (!authorized)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new
            {
                error = "invalid_token",
                message = "El helper local requiere un token valido.",
            });
            return;
        }
    }

    await next();
});

app.MapGet("/health", () => Results.Ok(new
{
    status = "ok",
    service = "RenleLix Extract",
    transport = "clipboard-native",
    updatedAt = DateTimeOffset.UtcNow,
}));

app.MapGet("/clipboard/formats", (ClipboardNativeReader reader, bool includeData = false) =>
{
    var snapshot = reader.ReadClipboard(includeData);
    return Results.Ok(snapshot);
});

// The order of preference is OOXML rebuilt by the capture service, then the raw best candidate,
// then an unavailable result that carries any capture error. Capture runs only when there is no
// candidate or the candidate fails IsWordOpenXmlEntry.
app.MapGet("/clipboard/best-office-payload", (ClipboardNativeReader reader, WordClipboardCaptureService wordCapture) =>
{
    var snapshot = reader.ReadClipboard(includeData: true);
    var best = reader.FindBestOfficeCandidate(snapshot);
    var shouldTryWordCapture = best is null || !IsWordOpenXmlEntry(best);
    var captured = shouldTryWordCapture ? wordCapture.TryCaptureFromClipboard() : null;

    if (captured?.Success == true && !string.IsNullOrWhiteSpace(captured.Ooxml))
    {
        // Size counts UTF-8 bytes while the preview cuts at 400 characters, so a 1000-character
        // ASCII package gives Size 1000 and a 400-character preview. FormatId 0 cannot clash with
        // an enumerated format, because enumeration stops at 0.
        var ooxmlBytes = Encoding.UTF8.GetBytes(captured.Ooxml);
        var capturedEntry = new ClipboardFormatEntry(
            FormatId: 0,
            Name: "RenleLix.WordOpenXML",
            Size: ooxmlBytes.Length,
            IsOfficeCandidate: true,
            TextPreview: captured.Ooxml.Length <= 400 ? captured.Ooxml : captured.Ooxml[..400],
            DataBase64: Convert.ToBase64String(ooxmlBytes));

        return Results.Ok(new
        {
            capturedAt = snapshot.CreatedAt,
            available = true,
            candidate = capturedEntry,
            source = captured.Source,
            notes = "RenleLix reconstruyo el OOXML pegando el portapapeles en Word oculto.",
        });
    }

    if (best is not null)
    {
        return Results.Ok(new
        {
            capturedAt = snapshot.CreatedAt,
            available = true,
            candidate = best,
            source = "clipboard-native",
            notes = "Se detecto un formato prometedor. RenleLix puede intentar usar este payload en bruto.",
        });
    }

    return Results.Ok(new
    {
        capturedAt = snapshot.CreatedAt,
        available = false,
        candidate = (ClipboardFormatEntry?)null,
        source = captured?.Source ?? "clipboard-native",
        error = captured?.Error,
        notes = "No se detecto un formato Office/Excel rico reutilizable en el portapapeles.",
    });
});

app.MapPost("/word/insert-excel-chart-ole", () => Results.StatusCode(StatusCodes.Status501NotImplemented));

app.Run();

// Previews hold at most the first 400 characters, so package markers further into the payload are
// missed. The entry is then treated as non-OOXML, which triggers a capture attempt.
static bool IsWordOpenXmlEntry(ClipboardFormatEntry candidate)
{
    var name = (candidate.Name ?? string.Empty).Trim();
    var preview = (candidate.TextPreview ?? string.Empty).Trim();

    if (name.Equals("RenleLix.WordOpenXML", StringComparison.OrdinalIgnoreCase))
    {
        return true;
    }

    if (
        preview.Contains("<pkg:package", StringComparison.OrdinalIgnoreCase)
        || preview.Contains("<w:document", StringComparison.OrdinalIgnoreCase)
        || preview.Contains("schemas.openxmlformats.org/wordprocessingml", StringComparison.OrdinalIgnoreCase))
    {
        return true;
    }

    return false;
}
