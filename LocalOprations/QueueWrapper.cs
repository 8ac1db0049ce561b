/*
 * Bounded blocking queue of Chunk objects between producers and consumers; every wait is tied to
 * the cancellation token passed at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace LocalOprations
{
    public class QueueWrapper
    {
        private BlockingCollection<Chunk> _queue;
        CancellationToken m_objCancelToken;

        public QueueWrapper(int capacity, CancellationToken objCancelToken)
        {
            m_objCancelToken = objCancelToken;
            _queue = new BlockingCollection<Chunk>(capacity);
        }

        public void Enqueue(Chunk objChunk)
        {

            // Blocks while the queue is full, and throws on cancellation or after
            // CompleteAddingInQueue.
            _queue.Add(objChunk, m_objCancelToken);

        }

        public Chunk Dequeue()
        {
            Chunk nextQueueItem = null;
            try
            {
                // Blocks until an item arrives. Cancellation, or an empty queue after
                // CompleteAddingInQueue, makes Take throw and gives null, which consumers can
                // treat as the end.
                nextQueueItem = _queue.Take(m_objCancelToken);

            }
            catch (Exception ex)
            {
            }
            return nextQueueItem;
        }
       
        public void CompleteAddingInQueue()
        {
            try
            {
                _queue.CompleteAdding();
            }
            catch (Exception ex)
            {
            }

        }
    }
}
