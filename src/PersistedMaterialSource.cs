/*
 * Wraps a mutable material source so each successful take and each restore is followed by the
 * persist callback, with failures reported through fault. TryTake asks the inner source, persists,
 * then returns a RestoreToken wrapping the inner token. If that throws, it restores through the
 * inner token and rethrows, noting whether the rollback succeeded.
 */
using RunicCrafting.Domain;
using System;

namespace AdventureBackpackCompatibility
{
    internal sealed class PersistedMaterialSource : IMutableMaterialSource
    {
        readonly IMutableMaterialSource inner;
        readonly Action persist;
        readonly Action<Exception> fault;
        internal PersistedMaterialSource(IMutableMaterialSource inner, Action persist, Action<Exception> fault) { this.inner = inner; this.persist = persist; this.fault = fault; }
        public string SourceId => inner.SourceId;
        public MaterialSourceSnapshot Snapshot() { return inner.Snapshot(); }
        public bool TryTake(string resourceId, int quantity, out IMaterialRestoreToken restoreToken)
        {
            restoreToken = null;
            IMaterialRestoreToken taken = null;
            try
            {
                if (!inner.TryTake(resourceId, quantity, out taken)) return false;
                // A take without a token cannot be undone; throwing sends it to the catch, which
                // reports the rollback as unverified.
                if (taken == null) throw new InvalidOperationException("Material source returned no restore token.");
                persist();
                restoreToken = new RestoreToken(taken, persist, fault);
                return true;
            }
            catch (Exception error)
            {
                // Rolls back only when the inner take returned a token; this restore persists as
                // well.
                bool restored = taken != null && new RestoreToken(taken, persist, fault).Restore();
                var failure = new InvalidOperationException("Backpack material reservation failed; rollback " + (restored ? "verified." : "could not be verified."), error);
                fault(failure);
                throw failure;
            }
        }
        sealed class RestoreToken : IMaterialRestoreToken
        {
            readonly IMaterialRestoreToken inner;
            readonly Action persist;
            readonly Action<Exception> fault;
            bool done;
            internal RestoreToken(IMaterialRestoreToken inner, Action persist, Action<Exception> fault) { this.inner = inner; this.persist = persist; this.fault = fault; }
            public bool Restore()
            {
                // A restore that already succeeded returns true without touching the inner source;
                // a failed one leaves done false so it can be tried again.
                if (done) return true;
                try
                {
                    if (!inner.Restore()) throw new InvalidOperationException("RunicCrafting could not restore backpack materials.");
                    persist();
                    done = true;
                    return true;
                }
                catch (Exception error) { fault(error); return false; }
            }
        }
    }
}
