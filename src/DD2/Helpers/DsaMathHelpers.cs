// Stand-in for the app's missing DD2.Helpers.DsaMathHelpers (imported with `using static` by SeparationAxisTuneStageController; nothing in it is called).

namespace DD2.Helpers
{
    public static class DsaMathHelpers
    {
    }
}
