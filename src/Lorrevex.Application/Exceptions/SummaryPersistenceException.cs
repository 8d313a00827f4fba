/*
 * Signals that a summary was generated but not saved to history, keeping the generated text in
 * SummaryText.
 */
namespace Lorrevex.Application.Exceptions;

public sealed class SummaryPersistenceException(
    string summaryText,
    Exception innerException)
    : InvalidOperationException(
        "Саммари создано, но не сохранено в истории из-за ошибки сервера.",
        innerException)
{
    public string SummaryText { get; } = summaryText;
}
