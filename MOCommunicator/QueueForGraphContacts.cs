/*
 * Wraps a bounded BlockingCollection of GraphMessage that producers and consumers share. Enqueue
 * blocks while the queue is full and Dequeue blocks while it is empty. Both honour the token given
 * at construction. After CompleteAddingInQueue runs, Dequeue on an empty queue throws instead of
 * waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace MOCommunicator
{
    public class QueueForGraphContacts
    {
        private BlockingCollection<GraphMessage> _queue;
        private System.Threading.CancellationToken m_objCancelToken;

        public QueueForGraphContacts(int capacity, System.Threading.CancellationToken objCancelToken)
        {
            m_objCancelToken = objCancelToken;
            _queue = new BlockingCollection<GraphMessage>(capacity);
        }

        public void Enqueue(GraphMessage objChunk)
        {
            _queue.Add(objChunk, m_objCancelToken);
        }

        public GraphMessage Dequeue()
        {
            return _queue.Take(m_objCancelToken);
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
