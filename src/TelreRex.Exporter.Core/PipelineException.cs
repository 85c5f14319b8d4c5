/*
 * Exception holding all collected pipeline errors, whose message leads with the first root-cause
 * error when one exists.
 */
namespace TelreRex.Exporter.Core;

public class PipelineException(IReadOnlyList<PipelineError> errors) : Exception(FormatMessage(errors))
{
    public IReadOnlyList<PipelineError> Errors { get; } = errors;

    private static string FormatMessage(IReadOnlyList<PipelineError> errors)
    {
        var rootCause = errors.FirstOrDefault(e => e.IsRootCause);
        if (rootCause != null)
        {
            // Counts every other error as cascading: three errors with one root cause give "(+2
            // cascading error(s))".
            var secondaryCount = errors.Count - 1;
            return secondaryCount > 0
                ? $"Pipeline failed: [{rootCause.BlockName}] {rootCause.Message} (+{secondaryCount} cascading error(s))"
                : $"Pipeline failed: [{rootCause.BlockName}] {rootCause.Message}";
        }

        return $"Pipeline failed with {errors.Count} error(s)";
    }
}
