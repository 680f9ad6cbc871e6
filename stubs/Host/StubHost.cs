// Stand-in for the host program: reads the PostgreSQL connection string, registers the host's
// services, finds the plug-in's start class and calls it, applies the plug-in's migrations once
// each, and serves the plug-in's controllers and views beside the host's layout and assets.
using System.Reflection;
using BTCPayServer.Abstractions.Models;
using BTCPayServer.Data;
using BTCPayServer.Security;
using BTCPayServer.Services.Stores;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.FileProviders;

namespace BTCPayServer.Host;

public static class StubHost
{
    public static async Task<WebApplication> BuildAsync(string[] args)
    {
        // Named after this assembly, so its layout and partials are found however it is started.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(StubHost).Assembly.GetName().Name });
        var connectionString = builder.Configuration.GetConnectionString("Postgres")
            ?? throw new InvalidOperationException("Set ConnectionStrings:Postgres (ConnectionStrings__Postgres).");
        builder.Services.Configure<DatabaseOptions>(options => options.ConnectionString = connectionString);
        builder.Services.AddSingleton<StoreRepository>();
        builder.Services.AddScoped<ContentSecurityPolicies>();

        var pluginAssembly = Assembly.Load(builder.Configuration["Plugin"] ?? "BTCPayServer.Plugins.TalleTo.EventTickets");
        var pluginType = pluginAssembly.GetTypes().Single(type => typeof(BaseBTCPayServerPlugin).IsAssignableFrom(type) && !type.IsAbstract);
        ((BaseBTCPayServerPlugin)Activator.CreateInstance(pluginType)!).Execute(builder.Services);
        builder.Services.AddControllersWithViews().ConfigureApplicationPartManager(manager =>
        {
            foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(pluginAssembly).GetApplicationParts(pluginAssembly))
                manager.ApplicationParts.Add(part);
        });

        var app = builder.Build();
        foreach (var migration in app.Services.GetServices<MigrationBase>().OrderBy(value => value.Id, StringComparer.Ordinal))
        {
            if (await migration.ApplyAsync(app.Services, CancellationToken.None))
                app.Logger.LogInformation("Applied migration {Id}", migration.Id);
        }

        app.Use(async (context, next) =>
        {
            var policies = context.RequestServices.GetRequiredService<ContentSecurityPolicies>();
            context.Response.OnStarting(() =>
            {
                var header = policies.ToString();
                if (header.Length > 0)
                    context.Response.Headers.ContentSecurityPolicy = header;
                return Task.CompletedTask;
            });
            await next();
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new EmbeddedFileProvider(pluginAssembly, pluginAssembly.GetName().Name + ".wwwroot")
        });
        ServePackage(app, "bootstrap/dist", "/lib/bootstrap");
        ServePackage(app, "qrcodejs", "/js");
        app.MapControllers();
        return app;
    }

    // Front-end packages come from npm (stubs/Host/package.json) and are served where the views ask.
    private static void ServePackage(WebApplication app, string folder, string requestPath)
    {
        var path = Path.Combine(app.Environment.ContentRootPath, "node_modules", folder);
        if (Directory.Exists(path))
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(path), RequestPath = requestPath });
    }
}
