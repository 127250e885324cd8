namespace CalvaTec
{
    // Values of RaidGroup.TestSwitch for the raid self-test: the look-only switch on (both
    // audiences judged) or [raids] vanilla_when_only = none.
    internal static class LookOnly
    {
        internal const int LookOnlyBoth = 1;
        internal const int LookOnlyNone = 0;
    }
}
