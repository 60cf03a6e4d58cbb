/*
 * Adapts System.Random to IRandomSource. The seeded constructor gives a repeatable sequence, so
 * level-up offers can be replayed from a seed.
 */
namespace CoopSurvivors.Core.Items;

public sealed class SystemRandomSource : IRandomSource
{
    private readonly Random _random;

    public SystemRandomSource()
        : this(new Random())
    {
    }

    public SystemRandomSource(int seed)
        : this(new Random(seed))
    {
    }

    private SystemRandomSource(Random random)
    {
        _random = random;
    }

    public int Next(int maxExclusive)
    {
        // Non-positive bounds throw, so every result falls in [0, maxExclusive).
        if (maxExclusive <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxExclusive));
        }

        return _random.Next(maxExclusive);
    }
}
