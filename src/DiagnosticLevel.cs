/*
 * Names the three severities a diagnostics report can carry, from routine activity up to fatal.
 */
namespace DalnoVan.Diagnostics.Interfaces
{
    public enum DiagnosticLevel
    {
        Activities,
        Error,
        Fatal
    }
}
