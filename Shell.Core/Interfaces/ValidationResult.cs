/*
 * Pairs a validity flag with error messages: Success carries none, and Failure carries whatever
 * messages are passed.
 */
namespace Shell.Core.Interfaces;

public record ValidationResult(
    bool IsValid,
    IReadOnlyList<string> Errors
)
{
    public static ValidationResult Success => new(true, Array.Empty<string>());

    public static ValidationResult Failure(params string[] errors) =>
        new(false, errors);
}
