/*
 * Lets only the most recently started polling task write, by pairing a counter with a cancellation
 * source under one lock. Every Begin or Cancel cancels the previous source and bumps the counter,
 * so an older ticket fails IsCurrent both by its id and by its cancelled token.
 */
using System.Threading;

namespace Services.Utils
{
    // Ownership for a panel's polling task: when a new task starts, the old
    // one must not keep writing to the same panel. Begin() cancels whatever
    // was current and hands back a ticket; IsCurrent() says whether that
    // ticket is still the one allowed to write.
    public sealed class TaskGuard
    {
        public sealed class Ticket
        {
            public int Id { get; }
            public CancellationToken Token { get; }
            internal Ticket(int id, CancellationToken token) { Id = id; Token = token; }
        }

        private readonly object _gate = new object();
        private CancellationTokenSource _cts;
        private int _id;

        // Cancel whatever was running, and hand back a ticket for the new task.
        public Ticket Begin()
        {
            lock (_gate)
            {
                // Example: the first Begin returns id 1; a second Begin cancels token 1 and
                // returns id 2, so ticket 1 is no longer current.
                try { _cts?.Cancel(); } catch (System.ObjectDisposedException) { }
                _cts = new CancellationTokenSource();
                _id++;
                return new Ticket(_id, _cts.Token);
            }
        }

        // Retire whatever is running without starting a new one (panel hidden/stopped).
        public void Cancel()
        {
            // Bumps the id without creating a new source, so no ticket is current until the next
            // Begin.
            lock (_gate) { try { _cts?.Cancel(); } catch (System.ObjectDisposedException) { } _id++; }
        }

        public bool IsCurrent(Ticket t)
        {
            if (t == null) return false;
            lock (_gate) return t.Id == _id && !t.Token.IsCancellationRequested;
        }

        // Do the write only if this task still owns the panel.
        public bool IfCurrent(Ticket t, System.Action a)
        {
            // A null or replaced ticket skips the action and returns false.
            if (!IsCurrent(t)) return false;
            a();
            return true;
        }
    }
}
