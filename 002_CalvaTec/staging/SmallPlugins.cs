// Build staging only: members of other parts' classes that the small plugins call, until their files come in.
namespace CalvaTec
{
    internal static class SeasonsLookOnly
    {
        internal static bool Active { get { return false; } }
        internal static bool ForceForTest(int value) { return false; }
    }

    internal static class SeasonExempt
    {
        internal static bool LocalExempt { get { return false; } }
        internal static bool ProfileExempt { get { return false; } }
    }
}

