// Stand-in for the maker's tooling helpers (not to be fetched): distinct plot colours by index,
// and by scan head and camera.
using OxyPlot;

namespace JSHelpers
{
    public static class OxyColorGenerator
    {
        private const int MaxCamerasPerHead = 4;

        /// <summary>
        /// Hues step by the golden ratio, so neighbouring indexes get far-apart colours.
        /// </summary>
        public static OxyColor GetColor(int index)
        {
            return OxyColor.FromHsv(index * 0.618033988749895 % 1.0, 0.85, 0.85);
        }

        public static OxyColor GetColor(int head, int camera)
        {
            return GetColor(head * MaxCamerasPerHead + camera);
        }
    }
}
