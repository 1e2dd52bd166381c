// Stand-in for the servers around the library: the service discovery server (/discovery),
// the licence server (/license), which always refuses, and a peer service, Echo (/echo).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Linq;

ServiceHost.Create(args).Run();

public static class ServiceHost
{
    public static WebApplication Create(string[] args)
    {
        var registrations = args.Where(arg => !arg.StartsWith("-") && arg.Contains('='))
                                .Select(arg => arg.Split('=', 2))
                                .ToDictionary(pair => pair[0], pair => pair[1]);

        var app = WebApplication.CreateBuilder(args).Build();

        app.MapGet("/discovery/{name}", (string name) => registrations.TryGetValue(name, out var url) ? Results.Json(url) : Results.NotFound());
        app.MapGet("/license/{name}", (string name) => false);
        app.MapGet("/echo/{**path}", (string path) => Results.Text(Uri.UnescapeDataString(path.Split('/').Last()), "application/json"));
        app.MapPost("/echo/{**path}", async (HttpRequest request) => Results.Text(await new StreamReader(request.Body).ReadToEndAsync(), "application/json"));

        return app;
    }
}
