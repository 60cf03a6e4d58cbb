/*
 * Builds one level-up offer. It collects every item id the build can still acquire, then draws up
 * to maxChoices distinct ids with a partial Fisher–Yates shuffle.
 */
namespace CoopSurvivors.Core.Items;

public static class LevelUpOfferGenerator
{
    public static ItemId[] Generate(
        PlayerBuild build,
        IRandomSource random,
        int maxChoices = 3)
    {
        ArgumentNullException.ThrowIfNull(build);
        ArgumentNullException.ThrowIfNull(random);

        var eligible = new List<ItemId>();
        foreach (var definition in build.Definitions)
        {
            if (build.CanAcquire(definition.Id))
            {
                eligible.Add(definition.Id);
            }
        }

        // A negative maxChoices gives an empty offer. With fewer eligible items than requested,
        // all eligible items are returned in shuffled order.
        var count = Math.Min(Math.Max(0, maxChoices), eligible.Count);
        for (var index = 0; index < count; index++)
        {
            // Swaps slot index with a random slot from index onward. For example, with 5 eligible
            // items, the first pick calls Next(5). Next is never called with 0, because index
            // stays below count.
            var swapIndex = index + random.Next(eligible.Count - index);
            (eligible[index], eligible[swapIndex]) = (eligible[swapIndex], eligible[index]);
        }

        return eligible.Take(count).ToArray();
    }
}
