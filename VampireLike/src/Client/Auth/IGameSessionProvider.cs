using System.Threading;
using System.Threading.Tasks;

namespace VampireLike.Client.Auth;

/// <summary>
/// Hands out multiplayer tickets for the signed-in account, so a game server can check who joins.
/// </summary>
public interface IGameSessionProvider
{
    Task<MultiplayerTicketResponse> CreateMultiplayerTicketAsync(CancellationToken cancellationToken);
}
