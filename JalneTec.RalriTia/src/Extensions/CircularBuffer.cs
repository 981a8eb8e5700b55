/*
 * Keeps at most capacity of the latest items, dropping the oldest on each add once full. It can
 * also remove a sequence of items from the front when they match.
 */
namespace JalneTec.RalriTia.Extensions
{
    /// <summary>
    /// https://stackoverflow.com/a/253238/1727056
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly int capacity;
        private readonly Queue<T> queue = new();

        public CircularBuffer(int capacity)
        {
            this.capacity = capacity;
        }

        public void Add(T item)
        {
            if (queue.Count == capacity)
                queue.Dequeue();

            queue.Enqueue(item);
        }

        public IEnumerable<T> Items => queue;

        public int Count => queue.Count;

        /// <summary>
        /// Compares items from the front against value in order and returns how many leading items
        /// matched. Items are dequeued only when all of value matched. Example: with a,b,c queued
        /// and value a,b, it returns 2 and leaves c.
        /// </summary>
        public int DequeueIfMatch(T[] value)
        {
            var match = 0;
            foreach (var item in queue)
            {
                if (!item.Equals(value[match]))
                    return match;
                match++;
                if (match == value.Length)
                {
                    for (var d = 0; d < value.Length; d++)
                    {
                        queue.Dequeue();
                    }

                    return match;
                }
            }

            return match;
        }

        public T Dequeue()
        {
            return queue.Dequeue();
        }

        public void Clear()
        {
            queue.Clear();
        }
    }
}
