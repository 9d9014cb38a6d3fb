namespace FeedingTroughs.Core
{
    // The three sizes of a station; the value is the index into the per-tier arrays.
    public enum Tier
    {
        Small,
        Medium,
        Large
    }
}
