using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obnovel.Libraries.Utility.LinqExtensions {
    public static class LinqExtensions {
        /// <summary>
        /// All predicates are started before any is awaited, so they run concurrently. The result
        /// keeps the input order.
        /// </summary>
        public static async Task<IEnumerable<T>> WhereAsync<T>(this IEnumerable<T> items, Func<T, Task<bool>> predicate) {
            //This how we store our results
            List<T> results = new List<T>();


            //This is how we preserve async-ness.
            List<Task<bool>> tasks = new List<Task<bool>>();

            // The source is enumerated twice, once here and once below. It must yield the same
            // items in the same order both times, or the results get paired with the wrong items.
            foreach (T item in items) {
                Task<bool> task = predicate(item);
                tasks.Add(task);
            }

            //We wait asynchronously for all the predicates to complete.
            bool[] predicateResults = await Task.WhenAll(tasks);

            int counter = 0;
            //This collects the results.
            foreach (T item in items) {
                // predicateResults has one entry per task, in the order the tasks were started.
                bool predicateResult = predicateResults.ElementAt(counter);
                if (predicateResult) results.Add(item);
                counter++;
            }
            return results.AsEnumerable();
        }
    }
}
