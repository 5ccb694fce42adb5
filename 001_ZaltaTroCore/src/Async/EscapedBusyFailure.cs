namespace ZaltaTro.Core.Async;

/// <summary>
/// Turns an unstructured background failure into the notice for the Busy
/// fault, or null when the failure is an expected cancellation that needs none.
///
/// Escaped-failure rule. A background operation must never catch an
/// unstructured failure, retry it blindly, drop it silently, or let it kill the
/// application. It converts the failure at the coordinator edge into a named
/// Busy fault that says what happened and what the user can do next - deriving
/// the wording from the underlying cause, never a constant - and logs it. This
/// is the one classification every such coordinator shares, so a new background
/// operation cannot quietly invent its own.
///
/// A failure that reached this edge is one no specific handler owned: something
/// threw where no one had decided what to say. That is exactly the failure that
/// would otherwise escape with no one accountable for it, so silence is the one
/// outcome the rule forbids.
/// </summary>
public static class EscapedBusyFailure
{
    /// <summary>
    /// Returns null only for cancellation; every other exception yields text, so callers cannot
    /// drop a real failure by mistake.
    /// </summary>
    public static string? Describe(Exception ex, string unexpectedErrorTemplate)
    {
        ArgumentNullException.ThrowIfNull(ex);
        ArgumentNullException.ThrowIfNull(unexpectedErrorTemplate);

        // The operation was cancelled on purpose, so it owes no Busy message and
        // nothing here is actually wrong.
        if (ex is OperationCanceledException)
            return null;

        // The template's {0} receives the exception message; a template with a higher placeholder
        // index makes string.Format throw.
        return string.Format(unexpectedErrorTemplate, ex.Message);
    }
}
