namespace ValriVan.Utils
{
    /// <summary>
    /// Writes tagged log lines to the command line.
    /// </summary>
    public static class WolfLogger
    {
        /// <summary>
        /// Logs a line about placing and configuring components.
        /// </summary>
        public static void Component(string message)
        {
            Rhino.RhinoApp.WriteLine("[Wolf Component] " + message);
        }

        /// <summary>
        /// Logs a line about library searches.
        /// </summary>
        public static void Search(string message)
        {
            Rhino.RhinoApp.WriteLine("[Wolf Search] " + message);
        }
    }
}
