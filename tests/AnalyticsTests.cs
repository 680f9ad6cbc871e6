/*
 * Renders the public analytics partial through a test endpoint and checks its output. The endpoint
 * takes the provider, the id and the privacy URL from the request. The tests then inspect the
 * rendered configuration JSON, the privacy link and the Content-Security-Policy header. Valid ids
 * must switch on the provider and its Google sources. Malformed ids, or ids that do not match the
 * provider, must leave analytics disabled with only the self and nonce script sources.
 */
using System.Text.RegularExpressions;
using BTCPayServer.Plugins.TalleTo.EventTickets.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace BTCPayServer.Plugins.TalleTo.EventTickets.Tests;

public sealed class AnalyticsTests : IClassFixture<PostgresDatabase>
{
    private readonly PostgresDatabase _database;

    public AnalyticsTests(PostgresDatabase database)
    {
        _database = database;
        // A page of the host that renders the partial the way the public pages include it.
        if (Mapped.Add(database))
        {
            // The one id fills both the measurement and container settings, so only the chosen
            // provider decides which format the id must match.
            database.App.MapGet("/analytics/{provider}", (HttpContext http, AnalyticsProvider provider, string id, string privacy) =>
                Render(http, new EventTicketAnalyticsContext
                {
                    StoreId = "store1", PageType = "event", EventId = "e1", EventSlug = "summer",
                    Settings = new StoreSettings { AnalyticsProvider = provider, GoogleAnalyticsMeasurementId = id, GoogleTagManagerContainerId = id, PrivacyUrl = privacy }
                }));
        }
    }

    /// <summary>
    /// xUnit builds a new test class for every test but shares the fixture. This set records which
    /// fixture's app already has the route, so the route is mapped only once.
    /// </summary>
    private static readonly HashSet<PostgresDatabase> Mapped = [];

    private static async Task<IResult> Render(HttpContext http, EventTicketAnalyticsContext model)
    {
        // The partial is found by its absolute path and rendered as a partial, not a main page.
        // The test fails at once if the view cannot be found.
        var view = http.RequestServices.GetRequiredService<ICompositeViewEngine>()
            .GetView(null, "/Views/EventTickets/Public/_Analytics.cshtml", isMainPage: false).View;
        Assert.NotNull(view);
        await using var writer = new StringWriter();
        // A typed view-data dictionary carries the model, so the partial sees it as its Model.
        var viewData = new ViewDataDictionary<EventTicketAnalyticsContext>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model };
        var tempData = new TempDataDictionary(http, http.RequestServices.GetRequiredService<ITempDataProvider>());
        var context = new ViewContext(new ActionContext(http, http.GetRouteData(), new ActionDescriptor()), view, viewData, tempData, writer, new HtmlHelperOptions());
        await view.RenderAsync(context);
        return Results.Content(writer.ToString(), "text/html");
    }

    private async Task<(string Html, string Policy)> Get(string path)
    {
        var response = await (await _database.ClientAsync()).GetAsync(path);
        response.EnsureSuccessStatusCode();
        // All Content-Security-Policy header values are joined with ";", so one assertion can
        // search across them.
        return (await response.Content.ReadAsStringAsync(), string.Join(";", response.Headers.GetValues("Content-Security-Policy")));
    }

    [Fact]
    public async Task ValidProviderIdsEnableTheScriptAndGoogleSources()
    {
        // The id is sent lowercase with spaces around it and is expected as G-ABC123, so it must
        // be trimmed and upper-cased. Consent and Do Not Track flags are expected to be on.
        var (html, policy) = await Get("/analytics/GoogleAnalytics?id=%20g-abc123%20&privacy=https://example.com/privacy");
        Assert.Contains("{\"provider\":\"ga4\",\"providerId\":\"G-ABC123\",\"requireConsent\":true,\"respectDoNotTrack\":true,\"storeId\":\"store1\",\"pageType\":\"event\",\"eventId\":\"e1\",\"eventSlug\":\"summer\"}", html);
        Assert.Contains("script-src 'self' https://www.googletagmanager.com", policy);
        Assert.Contains("connect-src 'self' https://www.google-analytics.com", policy);
        Assert.Contains("href=\"https://example.com/privacy\"", html);
        // The nonce is read from the script tag and HTML-decoded, and it must appear in the policy
        // as a nonce source.
        var nonce = System.Net.WebUtility.HtmlDecode(Regex.Match(html, "<script nonce=\"([^\"]+)\"").Groups[1].Value);
        Assert.NotEmpty(nonce);
        Assert.Contains($"'nonce-{nonce}'", policy);

        var (gtm, gtmPolicy) = await Get("/analytics/GoogleTagManager?id=GTM-XYZ");
        Assert.Contains("{\"provider\":\"gtm\",\"providerId\":\"GTM-XYZ\"", gtm);
        Assert.Contains("googletagmanager", gtmPolicy);
    }

    [Fact]
    public async Task MalformedOrMismatchedIdsDisableAnalytics()
    {
        // The four cases are an invalid character in a GA id, a GA provider given a GTM id, a GTM
        // provider given a GA id, and no provider with a blank privacy URL.
        foreach (var path in new[] { "/analytics/GoogleAnalytics?id=G-abc!", "/analytics/GoogleAnalytics?id=GTM-XYZ", "/analytics/GoogleTagManager?id=G-ABC123", "/analytics/None?id=G-ABC123&privacy=%20" })
        {
            var (html, policy) = await Get(path);
            Assert.Contains("{\"provider\":\"disabled\",\"providerId\":null", html);
            Assert.DoesNotContain("google", policy);
            Assert.DoesNotContain("Privacy policy", html);
            // The nonce source stays in the policy even when analytics is disabled.
            Assert.Contains("script-src 'self' 'nonce-", policy);
        }
    }
}
