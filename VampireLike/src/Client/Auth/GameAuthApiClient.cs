using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VampireLike.Client.Auth;

/// <summary>
/// A device sign-in in progress: the person enters UserCode at VerificationUri while the game polls
/// with DeviceCode.
/// </summary>
public sealed record DeviceCodeResponse(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    int ExpiresInSeconds,
    int IntervalSeconds);

public sealed record MultiplayerTicketResponse(string Ticket, int ExpiresInSeconds);

/// <summary>
/// The account service's HTTP calls: device sign-in, session check, multiplayer tickets and their
/// verification by a game server.
/// </summary>
public sealed class GameAuthApiClient
{
    private readonly HttpClient _httpClient;
    private readonly Uri _apiBaseAddress;

    public GameAuthApiClient(HttpClient httpClient, Uri apiBaseAddress)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(apiBaseAddress);
        _httpClient = httpClient;
        _apiBaseAddress = apiBaseAddress;
    }

    public async Task<DeviceCodeResponse> StartDeviceLoginAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsync(Address("device/code"), null, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DeviceCodeResponse>(cancellationToken)
            ?? throw new InvalidOperationException("The account service sent no device code.");
    }

    /// <summary>
    /// Null while the code still waits for approval; an expired or unknown code throws.
    /// </summary>
    public async Task<GameSessionRecord?> PollDeviceLoginAsync(string deviceCode, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(Address("device/token"), new { deviceCode }, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Accepted)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<GameSessionRecord>(cancellationToken);
    }

    /// <summary>
    /// False when the service refuses the token; an unreachable service throws.
    /// </summary>
    public async Task<bool> CheckSessionAsync(string sessionToken, CancellationToken cancellationToken)
    {
        using var request = WithSession(HttpMethod.Get, "session", sessionToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return false;
        }

        response.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<MultiplayerTicketResponse> CreateMultiplayerTicketAsync(string sessionToken, CancellationToken cancellationToken)
    {
        using var request = WithSession(HttpMethod.Post, "tickets", sessionToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MultiplayerTicketResponse>(cancellationToken)
            ?? throw new InvalidOperationException("The account service sent no ticket.");
    }

    /// <summary>
    /// The game profile the ticket was issued for, or null when the service refuses it. A ticket
    /// verifies only once.
    /// </summary>
    public async Task<Guid?> VerifyMultiplayerTicketAsync(string ticket, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(Address("tickets/verify"), new { ticket }, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var verified = await response.Content.ReadFromJsonAsync<TicketVerification>(cancellationToken);
        return verified?.GameProfileId;
    }

    private Uri Address(string relative) => new(_apiBaseAddress, relative);

    private HttpRequestMessage WithSession(HttpMethod method, string relative, string sessionToken)
    {
        var request = new HttpRequestMessage(method, Address(relative));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        return request;
    }

    private sealed record TicketVerification(Guid GameProfileId);
}
