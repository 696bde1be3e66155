// Stand-in for the SoltaTia server (the real one can't be had): the WebSocket at /ws and the account/licence API.
namespace SoltaTia.Server;

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var accounts = new Accounts();
        var hub = new Hub(accounts);
        app.UseWebSockets();
        app.Map("/ws", async (HttpContext ctx) =>
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await hub.RunAsync(ws);
        });
        accounts.Map(app);
        return app;
    }
}
