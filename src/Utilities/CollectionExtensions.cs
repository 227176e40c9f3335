/*
 * Maps each element through a function into a new list, built at once rather than lazily.
 */
namespace Obrotro.LTSRAssistant.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal static class CollectionExtensions
    {
        public static List<TOut> TransformCollection<TIn, TOut>(this IEnumerable<TIn> list, Func<TIn, TOut> func)
        {
            return list.Select(func).ToList();
        }
    }
}
