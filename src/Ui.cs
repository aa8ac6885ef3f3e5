namespace WordPeek;

/// <summary>
/// Runs an action on the UI thread. The classes that raise <c>Changed</c> events post through a
/// plain SynchronizationContext rather than a Dispatcher, so they hold no WPF type and load in
/// the tests, where there is no context and the action runs at once.
/// </summary>
public static class Ui
{
    /// <summary>The UI thread's context, stored by Program's Startup handler.</summary>
    public static SynchronizationContext? Context;

    public static void Post(Action action)
    {
        if (Context is { } c) c.Post(_ => action(), null);
        else action();
    }
}
