// Stand-in for the game's account service, run on this machine's loopback: device sign-in (a
// device code for the game, a short user code that a person approves on the verification page),
// session tokens bound to a game profile, and short-lived one-time multiplayer tickets that a game
// server verifies. Everything is kept in memory.
using System.Net;
using VampireLike.AuthService;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var accounts = new AccountStore(TimeProvider.System);

app.MapPost("/device/code", (HttpRequest request) =>
{
    var login = accounts.StartDeviceLogin();
    var verificationUri = $"{request.Scheme}://{request.Host}/verify";
    return Results.Ok(new
    {
        login.DeviceCode,
        login.UserCode,
        verificationUri,
        expiresInSeconds = (int)AccountStore.DeviceCodeLifetime.TotalSeconds,
        intervalSeconds = 1
    });
});

app.MapPost("/device/token", (DeviceTokenRequest body) => accounts.PollDeviceLogin(body.DeviceCode) switch
{
    { Status: DeviceLoginStatus.Approved, Session: { } session } => Results.Ok(new { session.SessionToken, session.GameProfileId }),
    { Status: DeviceLoginStatus.Pending } => Results.StatusCode((int)HttpStatusCode.Accepted),
    _ => Results.StatusCode((int)HttpStatusCode.Gone)
});

app.MapGet("/session", (HttpRequest request) =>
    accounts.FindSession(BearerToken(request)) is { } session
        ? Results.Ok(new { session.GameProfileId })
        : Results.Unauthorized());

app.MapPost("/tickets", (HttpRequest request) =>
    accounts.CreateTicket(BearerToken(request)) is { } ticket
        ? Results.Ok(new { ticket, expiresInSeconds = (int)AccountStore.TicketLifetime.TotalSeconds })
        : Results.Unauthorized());

app.MapPost("/tickets/verify", (TicketVerifyRequest body) =>
    accounts.VerifyTicket(body.Ticket) is { } gameProfileId
        ? Results.Ok(new { gameProfileId })
        : Results.Unauthorized());

app.MapGet("/verify", () => Results.Content(VerificationPage.Form(null), "text/html"));

app.MapPost("/verify", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var approved = accounts.Approve(form["userCode"].ToString());
    return Results.Content(
        VerificationPage.Form(approved ? "Approved: return to the game." : "No pending sign-in has that code."),
        "text/html",
        statusCode: approved ? StatusCodes.Status200OK : StatusCodes.Status404NotFound);
}).DisableAntiforgery();

app.Run();

static string? BearerToken(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : null;
}

internal sealed record DeviceTokenRequest(string DeviceCode);

internal sealed record TicketVerifyRequest(string Ticket);
