using Microsoft.AspNetCore.Razor.Hosting;

// Registers the compiled analytics partial, so the view engine finds it at its path.
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_EventTickets_Public__Analytics), "mvc.1.0.view", "/Views/EventTickets/Public/_Analytics.cshtml")]
