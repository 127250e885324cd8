// Build staging only: members of other parts' classes that the small plugins call, until their files come in.
namespace CalvaTec
{
    internal static partial class SeasonExempt
    {
        internal static bool LocalExempt { get { return false; } }
        internal static bool ProfileExempt { get { return false; } }
    }
}

