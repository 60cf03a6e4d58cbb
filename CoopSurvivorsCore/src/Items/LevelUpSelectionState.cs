/*
 * Tracks one level-up round across peers: each peer's registered offer and whether that peer has
 * already picked. Register each peer, take picks through TrySelect, and poll IsComplete. Call
 * Reset before the next round. Remove a departing peer so that peer no longer blocks completion.
 */
namespace CoopSurvivors.Core.Items;

public sealed class LevelUpSelectionState
{
    private readonly Dictionary<long, ItemId[]> _offers = new();
    private readonly HashSet<long> _completedPeers = new();

    public bool IsComplete
    {
        get
        {
            // A round with no registered offers counts as complete, so it never waits on nobody.
            if (_offers.Count == 0)
            {
                return true;
            }

            foreach (var peerId in _offers.Keys)
            {
                if (!_completedPeers.Contains(peerId))
                {
                    return false;
                }
            }

            return true;
        }
    }

    public void Reset()
    {
        _offers.Clear();
        _completedPeers.Clear();
    }

    public void Register(long peerId, IReadOnlyList<ItemId> offer)
    {
        ArgumentNullException.ThrowIfNull(offer);

        // The offer is copied on the way in, and GetOffer copies it on the way out. Neither side
        // can change the stored offer afterwards.
        var copy = offer.ToArray();
        _offers[peerId] = copy;
        // Re-registering a peer reopens its choice. An empty offer marks the peer done at once,
        // since there is nothing to pick.
        _completedPeers.Remove(peerId);

        if (copy.Length == 0)
        {
            _completedPeers.Add(peerId);
        }
    }

    public IReadOnlyList<ItemId> GetOffer(long peerId) =>
        _offers.TryGetValue(peerId, out var offer)
            ? offer.ToArray()
            : Array.Empty<ItemId>();

    public bool TrySelect(long peerId, ItemId itemId)
    {
        // Unknown peers and second picks are rejected, so only the first valid pick counts. Only
        // the fact of completion is kept; the chosen item is not stored here.
        if (!_offers.TryGetValue(peerId, out var offer) || _completedPeers.Contains(peerId))
        {
            return false;
        }

        if (!offer.Contains(itemId))
        {
            return false;
        }

        _completedPeers.Add(peerId);
        return true;
    }

    public void Remove(long peerId)
    {
        _offers.Remove(peerId);
        _completedPeers.Remove(peerId);
    }
}
