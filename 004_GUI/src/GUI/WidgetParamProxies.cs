namespace GUI
{
    /// <summary>
    /// Registers the widget parameters (the toggle button input) for the host; every plug-in calls it
    /// from its priority hook, so registering twice keeps one entry.
    /// </summary>
    public static class WidgetParamProxies
    {
        private static readonly List<Type> registered = new();

        /// <summary>The widget parameter types registered so far.</summary>
        public static IReadOnlyList<Type> Registered
        {
            get { lock (registered) return registered.ToList(); }
        }

        public static void Register()
        {
            lock (registered)
                if (!registered.Contains(typeof(GH_ToggleParam)))
                    registered.Add(typeof(GH_ToggleParam));
        }
    }
}
