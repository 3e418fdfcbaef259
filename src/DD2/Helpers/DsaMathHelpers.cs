/*
 * Declares the static class DsaMathHelpers in DD2.Helpers, with no members.
 */
namespace DD2.Helpers
{
    public static class DsaMathHelpers
    {
    }
}
