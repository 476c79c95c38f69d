/*
 * Gathers file findings from scan passes running at once into one list behind a single lock. Add,
 * Count and Snapshot all take the same lock, so a reader never sees a half-finished AddRange.
 */
namespace Services.DuplicateFileScan
{
    /// <summary>
    /// Thread-safe accumulator for file findings gathered by several scan passes.
    /// Each pass calls Add() with whatever it found, and Snapshot() hands back
    /// a copy of everything collected so far.
    /// </summary>
    public sealed class DuplicateCollector
    {
        private readonly object _gate = new object();
        private readonly System.Collections.Generic.List< Utilss.FindDataInfo > _all
            = new System.Collections.Generic.List< Utilss.FindDataInfo >();

        /// <summary>Append a pass's findings. Null/empty is legal and adds nothing.</summary>
        public void Add( System.Collections.Generic.List< Utilss.FindDataInfo > found )
        {
            // Returns before taking the lock, so empty passes never contend with busy ones.
            if ( found == null || found.Count == 0 ) return;
            lock ( _gate ) { _all.AddRange( found ); }
        }

        public int Count
        {
            get { lock ( _gate ) { return _all.Count; } }
        }

        /// <summary>Copy of everything collected so far.</summary>
        public System.Collections.Generic.List< Utilss.FindDataInfo > Snapshot()
        {
            lock ( _gate )
            {
                // The copy is built while the lock is held, so callers can walk it while other
                // passes keep adding, and later Add calls leave it unchanged.
                return new System.Collections.Generic.List< Utilss.FindDataInfo >( _all );
            }
        }
    }
}
