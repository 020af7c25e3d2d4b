using System;

namespace VeldeNia.Common
{
    /// <summary>
    /// Keeps the newest items up to a fixed capacity; once full, each Add drops the oldest. Index 0
    /// is the oldest item kept.
    /// </summary>
    public class CircularList<T>
    {
        readonly T[] items;
        int start;
        int count;

        public CircularList(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException("capacity", "capacity must be positive");
            }
            items = new T[capacity];
        }

        public int Count
        {
            get { return count; }
        }

        public void Add(T item)
        {
            if (count < items.Length)
            {
                items[(start + count) % items.Length] = item;
                ++count;
            }
            else
            {
                items[start] = item;
                start = (start + 1) % items.Length;
            }
        }

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= count)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                return items[(start + index) % items.Length];
            }
        }
    }
}
