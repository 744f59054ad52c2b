using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BelneLia.SimulationService.Simulators.RunnningMethods.Pools
{
    [ExcludeFromCodeCoverage]
    class ObjectPool<T> where T : IDisposable
    {
        /// <summary>
        /// Counts objects created, including ones never returned, and calls that found the limit
        /// reached; raised before the check, so concurrent calls cannot exceed the limit.
        /// </summary>
        private int Counter;
        
        /// <summary>
        /// Stores the objects creation logic
        /// </summary>
        private Func<T> Generator { get; set; }

        /// <summary>
        /// Holds the objects created so far
        /// </summary>
        private BlockingCollection<T> Objects { get; set; }

        private int MaxNumberOfObjects { get; set; }

        /// <summary>
        /// Creates an Object pool
        /// </summary>
        /// <param name="generator">The function that creates a new object</param>
        /// <param name="storage">The collection that will handle the concurrent calls to the object pool</param>
        /// <param name="maxNumberOfObjects">The maximum number of objects the pool creates</param>
        public ObjectPool(Func<T> generator, BlockingCollection<T> storage, int maxNumberOfObjects)
        {
            // Null generator and null storage are both rejected at construction.
            Generator = generator ?? throw new System.ArgumentException("generator");
            Objects = storage ?? throw new ArgumentNullException("storage");
            MaxNumberOfObjects = maxNumberOfObjects;
        }

        public ObjectPool(Func<T> generator, int maxNumberOfObjects)
            : this(generator, new BlockingCollection<T>(new ConcurrentBag<T>()), maxNumberOfObjects)
        {
        }

        /// <summary>
        /// Gets an object from the pool; if none is available and the limit is not reached a new one is created,
        /// otherwise waits until one is put back
        /// </summary>
        /// <returns>The object from the pool or a new one</returns>
        public T Get()
        {
            T item;
            // Creates a new object only when none is free and fewer than the maximum have been
            // made.
            if (Objects.TryTake(out item) == false && System.Threading.Interlocked.Increment(ref Counter) <= MaxNumberOfObjects) {
                item = Generator();
                return item;
            } else if (item != null) {
                return item;
            }
            // Blocks until another caller puts an object back.
            return Objects.Take();
        }

        /// <summary>
        /// Put an object back in the pool
        /// </summary>
        /// <param name="item"></param>
        public void Put(T item)
        {
            Objects.TryAdd(item);
        }

        public void CloseSimulators()
        {
            // Disposes only objects currently in the pool; objects handed out are not disposed
            // here.
            foreach(var item in Objects)
            {
                item.Dispose();
            }
        }
    }
}
