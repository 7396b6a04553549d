/*
 * Tests the helper's HTTP endpoints by running the app in memory through WebApplicationFactory,
 * plus one direct test of clipboard format selection. Each HTTP test builds its own host through
 * Client, so no configuration or headers carry over between tests. The tests check the health
 * payload, token checks on the X-RenleLix-Token header, private-network CORS preflight per origin,
 * and which Office clipboard entry FindBestOfficeCandidate returns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using RenleLix.DesktopHelper.Services;

namespace RenleLix.DesktopHelper.Tests;

public class HelperTests
{
    /// <summary>
    /// Builds a new host on every call; a non-null token overrides the Helper:Token setting, and
    /// with null the app's own configuration applies.
    /// </summary>
    private static HttpClient Client(string? token = null) => new WebApplicationFactory<Program>()
        .WithWebHostBuilder(host => { if (token is not null) host.UseSetting("Helper:Token", token); })
        .CreateClient();

    [Fact]
    public async Task HealthAnswersOk()
    {
        var body = await Client().GetFromJsonAsync<JsonElement>("/health");

        Assert.Equal("ok", body.GetProperty("status").GetString());
        Assert.Equal("RenleLix Extract", body.GetProperty("service").GetString());
    }

    [Fact]
    public async Task TokenIsRequiredWhenSet()
    {
        var client = Client("secret");

        // A null value sends no header at all and "wrong" sends a mismatched one; both must give
        // 401 with error invalid_token.
        foreach (var header in new[] { null, "wrong" })
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/health");
            if (header is not null) request.Headers.Add("X-RenleLix-Token", header);
            var response = await client.SendAsync(request);
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal("invalid_token", body.GetProperty("error").GetString());
        }

        // Default headers go on every later request from this client, so the same endpoint now
        // answers 200.
        client.DefaultRequestHeaders.Add("X-RenleLix-Token", "secret");
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/health")).StatusCode);
    }

    [Fact]
    public async Task PrivateNetworkPreflightOnlyForAllowedOrigins()
    {
        var client = Client();

        // Builds the browser-style preflight for private-network access: OPTIONS with Origin, the
        // requested method, and the private-network request header.
        async Task<HttpResponseMessage> Preflight(string origin)
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "/health");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "GET");
            request.Headers.Add("Access-Control-Request-Private-Network", "true");
            return await client.SendAsync(request);
        }

        var allowed = await Preflight("https://localhost:8443");
        Assert.Equal("https://localhost:8443", Assert.Single(allowed.Headers.GetValues("Access-Control-Allow-Origin")));
        Assert.Equal("true", Assert.Single(allowed.Headers.GetValues("Access-Control-Allow-Private-Network")));

        // An unlisted origin gets no CORS headers back, not a rejecting value.
        var other = await Preflight("https://elsewhere.example");
        Assert.False(other.Headers.Contains("Access-Control-Allow-Origin"));
        Assert.False(other.Headers.Contains("Access-Control-Allow-Private-Network"));
    }

    [Fact]
    public void BestOfficeCandidateIsTheHighestScoringNonEmptyOne()
    {
        var reader = new ClipboardNativeReader();
        // Every entry uses id 1 and a null final argument; only name, size, candidate flag and
        // preview vary.
        ClipboardFormatEntry Entry(string name, long size, bool candidate, string preview = "") =>
            new(1, name, size, candidate, preview, null!);
        ClipboardSnapshot Snapshot(params ClipboardFormatEntry[] formats) => new(DateTimeOffset.UtcNow, formats);

        // The text entry is not a candidate despite its package preview, Embed Source XML is
        // empty, and CF_DIB loses although it is largest, so ranking is not by size alone.
        var best = reader.FindBestOfficeCandidate(Snapshot(
            Entry("CF_UNICODETEXT", 5000, false, "<pkg:package>"),
            Entry("HTML Format", 200, true, "<table>"),
            Entry("Embed Source XML", 0, true),
            Entry("Office Drawing Shape Format", 300, true),
            Entry("CF_DIB", 9000, true)));
        Assert.Equal("Office Drawing Shape Format", best?.Name);

        // The only candidate has size zero, so nothing qualifies and null is expected.
        Assert.Null(reader.FindBestOfficeCandidate(Snapshot(
            Entry("CF_TEXT", 10, false),
            Entry("Art::GVML ClipFormat XML", 0, true))));
    }
}
