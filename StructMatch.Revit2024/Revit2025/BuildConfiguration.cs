namespace StructMatch.Revit2024;
internal static class BuildConfiguration {
    public const string RevitYear="2025";
    public const string Revision="multiversion-v13-release-20261019";
    public static readonly bool EnableDevelopmentDiagnostics=
#if STRUCTMATCH_DIAGNOSTICS
        true;
#else
        false;
#endif
    public static string ExporterVersion=>$"{RevitYear}-{Revision}";
}
