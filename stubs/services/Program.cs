// Local replacement for the web services of zSiteContext, as a program: serves until stopped (Ctrl+C).
// usage: dotnet run --project stubs/services [port] [data folder]
using BrabeVik.Services;

var services = new SiteServices(args.Length > 1 ? args[1] : null).Start(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine($"BRABEVIK_SITE_SERVICES={services.BaseUrl}");
Console.WriteLine($"BRABEVIK_SITE_DATA={services.DataDir}");
Thread.Sleep(Timeout.Infinite);
