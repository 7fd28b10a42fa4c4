/*
 * WaitAsync either takes a free lane at once or queues a waiter in the urgent or ordinary list.
 * Release hands ownership straight to the next waiter without clearing held, and only marks the
 * lane free when both lists are empty. Cancellation unlinks the waiter's node under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace _i.Backend
{
    // A tiny fair FIFO mutex with one urgent class. Each waiter has its own queue
    // node and is removed directly on cancellation. Normal requests stay
    // serialised; urgent requests are granted before queued normal work.
    internal sealed class SessionRequestLane
    {
        private readonly object gate = new object();
        private readonly LinkedList<Waiter> urgent = new LinkedList<Waiter>();
        private readonly LinkedList<Waiter> ordinary = new LinkedList<Waiter>();
        /// <summary>
        /// True while a caller owns the lane; it stays true across a handoff in Release.
        /// </summary>
        private bool held;

        internal Task WaitAsync(CancellationToken token, bool priority = false)
        {
            token.ThrowIfCancellationRequested();
            Waiter waiter;
            lock (gate)
            {
                if (!held)
                {
                    held = true;
                    return Task.CompletedTask;
                }
                waiter = new Waiter();
                // The node is stored so that Cancel can unlink it without searching.
                waiter.Node = (priority ? urgent : ordinary).AddLast(waiter);
            }
            return WaitQueued(waiter, token);
        }

        private async Task WaitQueued(Waiter waiter, CancellationToken token)
        {
            using (token.Register(() => Cancel(waiter)))
            {
                await waiter.Ready.Task.ConfigureAwait(false);
            }
        }

        private void Cancel(Waiter waiter)
        {
            lock (gate)
            {
                if (waiter.Node == null) return; // released or cancelled already
                waiter.Node.List.Remove(waiter.Node);
                waiter.Node = null;
            }
            // Cancelled outside the lock. A null Node means Release can no longer pick this
            // waiter, so a grant and a cancel never both win.
            waiter.Ready.TrySetCanceled();
        }

        internal void Release()
        {
            Waiter next = null;
            lock (gate)
            {
                // Calling Release without ownership throws SemaphoreFullException.
                if (!held) throw new SemaphoreFullException();
                LinkedListNode<Waiter> node = urgent.First ?? ordinary.First;
                if (node == null) held = false;
                else
                {
                    next = node.Value;
                    node.List.Remove(node);
                    next.Node = null;
                }
            }
            // Completed outside the lock; the waiter's TaskCompletionSource options make
            // continuations run asynchronously instead of inside Release.
            next?.Ready.TrySetResult(true);
        }

        private sealed class Waiter
        {
            internal readonly TaskCompletionSource<bool> Ready = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            internal LinkedListNode<Waiter> Node;
        }
    }
}
