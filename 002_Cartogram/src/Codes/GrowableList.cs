/*
 * An abstract array-backed list of reference types that callers can only read, while subclasses
 * fill it through the protected Items array and ItemCount fields. A subclass is expected to call
 * GrowIfFull before writing Items[ItemCount] and incrementing the count. Capacity doubles from 4,
 * and EnsureCapacity rounds any larger request up to a power of two, copying only the live prefix
 * of the old array. Enumeration goes through a struct enumerator that reads elements through the
 * bounds-checked indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Resources;

namespace Codes
{
    abstract class GrowableList<T0> : IReadOnlyList<T0>, IReadOnlyCollection<T0> where T0 : class
    {
        private const int DEFAULT_CAPACITY = 4;
        protected T0[] Items;
        protected int ItemCount;

        public T0 this[int index]
        {
            get
            {
                // Casting to uint folds the negative check into the upper-bound check: index -1
                // becomes 4294967295, which is never below ItemCount.
                if ((uint)index >= (uint)ItemCount)
                {
                    throw new ArgumentOutOfRangeException(StringTable.GetString27());
                }
                return Items[index];
            }
        }

        public int Count => ItemCount;

        public GrowableList()
        {
            Items = Array.Empty<T0>();
        }

        public GrowableList(int capacity)
        {
            Items = new T0[capacity];
        }

        public int GetCapacity() => Items.Length;

        public void EnsureCapacity(int capacity)
        {
            if (capacity > Items.Length)
            {
                // Requests are rounded up, so asking for 5 allocates 8 and asking for 8 allocates
                // exactly 8.
                capacity = (int)RoundUpToPowerOfTwo((uint)capacity);
                var newData = new T0[capacity];
                if (ItemCount > 0)
                {
                    Array.Copy(Items, newData, ItemCount);
                }
                Items = newData;
            }
        }

        /// <summary>
        /// Decrementing first and then copying the highest set bit into every lower bit gives all
        /// ones below it, and adding one gives the next power of two. Example: 5 becomes 4 (100),
        /// then 111 = 7, and the result is 8. An input that is already a power of two, such as 8,
        /// returns 8.
        /// </summary>
        private static uint RoundUpToPowerOfTwo(uint x)
        {
            x--;
            x |= x >> 1;
            x |= x >> 2;
            x |= x >> 4;
            x |= x >> 8;
            x |= x >> 16;
            return x + 1;
        }

        public void ReserveCapacity(int capacity) => EnsureCapacity(capacity);

        protected void GrowIfFull()
        {
            if (ItemCount + 1 > Items.Length)
            {
                // An empty list first jumps to 4 slots, and after that each growth doubles: 4,
                // then 8, then 16.
                int newCapacity = Items.Length == 0 ? DEFAULT_CAPACITY : 2 * Items.Length;
                EnsureCapacity(newCapacity);
            }
        }

        public virtual void Clear()
        {
            // Only the count is reset, so the array keeps its capacity and the slots keep their
            // old references until they are overwritten.
            ItemCount = 0;
        }

        public Enumerator Enumerate() => new Enumerator(this);

        IEnumerator<T0> IEnumerable<T0>.GetEnumerator() => new Enumerator(this);
        IEnumerator IEnumerable.GetEnumerator() => new Enumerator(this);

        /// <summary>
        /// Enumerate returns this struct directly without boxing; the two interface GetEnumerator
        /// methods return it boxed.
        /// </summary>
        internal struct Enumerator : IEnumerator<T0>
        {
            private readonly GrowableList<T0> _collection;
            private int _index;
            private T0 _current;

            public Enumerator(GrowableList<T0> collection)
            {
                _collection = collection;
                _index = 0;
                _current = null;
            }

            public T0 Current => _current;

            object IEnumerator.Current => _current;

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                var localCollection = _collection;
                var localIndex = _index;

                // ItemCount is re-read on every step, so items appended during enumeration are
                // also visited; there is no version check.
                if ((uint)localIndex < (uint)localCollection.ItemCount)
                {
                    _current = localCollection[localIndex];
                    _index++;
                    return true;
                }

                return MoveNextRare();
            }

            private bool MoveNextRare()
            {
                // Moving the index past the count makes later MoveNext calls fail the bounds test
                // and return false again.
                _index = _collection.ItemCount + 1;
                _current = default;
                return false;
            }

            public void Reset()
            {
                _index = 0;
                _current = default;
            }
        }
    }
}
