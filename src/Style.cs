namespace DiskSpace {
    /// <summary>
    /// Being const, these values are compiled into the code that reads them, so other assemblies
    /// must be rebuilt to see a change.
    /// </summary>
    internal static class Style {
        public const string Key = "vortex-trial";
        public const string Ui = "vortex";
        public const string Title = "Disk Space Pilot";
        public const string Page = "index.html";
        /// <summary>
        /// Colors are six-digit hex RGB strings.
        /// </summary>
        public const string IconTop = "#5cc0ff";
        public const string IconBottom = "#1a5fd0";
        public const string Back = "#183563";
        public const bool Glass = false;
        public const bool Trial = true;
    }
}
