/*
 * Pairs a line number with a message describing a validation problem.
 */
namespace MELTETIX.SimpleTestGUI.Utilities;

public record ValidationError(int Line, string Message);
