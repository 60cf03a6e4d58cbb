// Part of the account service stand-in: the page where a person approves a device's user code.
using System.Net;

namespace VampireLike.AuthService;

internal static class VerificationPage
{
    public static string Form(string? message) =>
        $"""
        <!DOCTYPE html>
        <html><head><title>Approve a game sign-in</title></head>
        <body>
        <h1>Approve a game sign-in</h1>
        <p>{WebUtility.HtmlEncode(message ?? "Enter the code the game shows.")}</p>
        <form method="post" action="/verify">
        <input name="userCode" autocomplete="off" autofocus>
        <button type="submit">Approve</button>
        </form>
        </body></html>
        """;
}
