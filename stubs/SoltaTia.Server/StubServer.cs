// Small stand-in for the SoltaTia server (the real one can't be had), for local runs and tests:
// the WebSocket at /ws (device codes, connection routing, relay) and the account/licence API, as in DESIGN.md "Protocol".
namespace SoltaTia.Server;

public static class StubServer
{
    /// <summary>Builds the app; config key <c>RingTimeoutSeconds</c> (default 60) is how long a host may leave a request ringing.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var accounts = new Accounts();
        var hub = new Hub(accounts, TimeSpan.FromSeconds(app.Configuration.GetValue("RingTimeoutSeconds", 60.0)));
        app.UseWebSockets();
        app.Map("/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await hub.RunAsync(ws);
        });
        accounts.Map(app);
        return app;
    }
}
