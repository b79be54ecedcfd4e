// Stand-in for the GalreDor analytics service: component views are recorded locally, in memory;
// nothing is sent anywhere, and a call never throws.
using System.Collections.Concurrent;

namespace GUI.Analytics
{
    public static class Analytics
    {
        private static readonly ConcurrentQueue<string> views = new();

        /// <summary>The component views recorded so far, oldest first.</summary>
        public static IReadOnlyCollection<string> Views => views;

        /// <summary>Records that a component was placed; fire-and-forget.</summary>
        public static void TrackComponentView(string componentName)
        {
            try { views.Enqueue(componentName ?? ""); }
            catch { }
        }
    }
}
