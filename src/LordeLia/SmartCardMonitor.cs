using LordeLia.Native;

namespace LordeLia;

/// <summary>
/// Tells the app page which smart-card readers exist and which hold a card:
/// <c>{ "type": "smartCardPresence", "readers": [{ "name", "cardPresent" }] }</c>, posted only when
/// the snapshot changes and only to a document of the app's own origin that loaded successfully.
/// </summary>
internal sealed class SmartCardMonitor(
    string appOrigin,
    Func<Task<IReadOnlyList<SmartCardPresence>>> readPresence,
    Func<string, Task> executeScript)
{
    private readonly object _lock = new();
    private bool _appDocumentLoaded;
    private IReadOnlyList<SmartCardPresence>? _posted;
    private int _polling;

    public async Task PollAsync()
    {
        // The timer keeps ticking while a slow read runs; a tick that finds one in flight returns
        // rather than stacking reads on the card service.
        if (Interlocked.Exchange(ref _polling, 1) != 0)
        {
            return;
        }

        try
        {
            lock (_lock)
            {
                // No read at all while another site, an error page or a navigation is showing.
                if (!_appDocumentLoaded)
                {
                    return;
                }
            }

            IReadOnlyList<SmartCardPresence> snapshot;
            try
            {
                snapshot = await readPresence();
            }
            catch (Exception)
            {
                // A failed read says nothing about the cards, so the page keeps the last state it
                // was told and the next tick reads again.
                return;
            }

            lock (_lock)
            {
                // The page may have navigated away while the read ran.
                if (!_appDocumentLoaded || (_posted != null && _posted.SequenceEqual(snapshot)))
                {
                    return;
                }
                _posted = snapshot;
            }

            try
            {
                await executeScript(NativeMessageRouter.BuildDeliveryScript(
                    NativeMessageRouter.SerializeMessage(new { type = "smartCardPresence", readers = snapshot })));
            }
            catch (Exception)
            {
                // The timer's async handler must not throw. The undelivered snapshot is forgotten
                // (unless a navigation already reset it) so the next tick posts it again.
                lock (_lock)
                {
                    if (ReferenceEquals(_posted, snapshot))
                    {
                        _posted = null;
                    }
                }
            }
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    public void DocumentLoaded(string? source, bool isSuccess)
    {
        lock (_lock)
        {
            _appDocumentLoaded = isSuccess && source != null && ExternalWebSession.SameOrigin(appOrigin, source);
        }
    }

    /// <summary>
    /// Called when a navigation starts: the old page is gone, and the next one has been told nothing.
    /// </summary>
    public void Invalidate()
    {
        lock (_lock)
        {
            _appDocumentLoaded = false;
            _posted = null;
        }
    }
}
