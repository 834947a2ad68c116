/*
 * Local stand-in for the Anthropic Messages API and the account/credits/purchase server, for
 * development and tests. Entry point: picks the URL from --urls, ASPNETCORE_URLS or a default and
 * runs StubServer until Ctrl+C.
 */
namespace BradaRa.StubServer;

public static class Program
{
    public const string DefaultUrl = "http://127.0.0.1:5087";

    public static void Main(string[] args)
    {
        var url = UrlFrom(args) ?? Environment.GetEnvironmentVariable("ASPNETCORE_URLS") ?? DefaultUrl;
        var app = StubServer.Start(url);
        Console.WriteLine("Stub server listening on " + string.Join(", ", app.Urls));
        Console.WriteLine("Point the client at it with BRADARA_SERVER_URL=" + app.Urls.First()
                          + " and any BRADARA_ACCOUNT_TOKEN. Ctrl+C stops.");
        app.WaitForShutdown();
    }

    private static string? UrlFrom(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--urls=", StringComparison.Ordinal)) return args[i]["--urls=".Length..];
            if (args[i] == "--urls" && i + 1 < args.Length) return args[i + 1];
        }
        return null;
    }
}
