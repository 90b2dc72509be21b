namespace StructMatch.Revit2024 {
    internal static class BuildConfiguration {
        public const string RevitYear = "2023";
        public const string Revision = "multiversion-v13-release-20261019";
        public static readonly bool EnableDevelopmentDiagnostics =
#if STRUCTMATCH_DEVELOPMENT
            true;
#else
            false;
#endif
        public static string ExporterVersion { get { return RevitYear + "-" + Revision; } }
    }
}
