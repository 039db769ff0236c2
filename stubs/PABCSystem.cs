// Stand-in for the PascalABC.NET system unit, which no registry here serves: only the two
// sequence extensions that this library calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PABCSystem
{
    public static class SeqExtensions
    {
        /// <summary>
        /// Joins the texts of the items with delim between them
        /// </summary>
        public static string JoinIntoString<T>(this IEnumerable<T> seq, string delim)
        {
            return string.Join(delim, seq);
        }

        /// <summary>
        /// Pairs each item (Item2) with its index counted from from (Item1)
        /// </summary>
        public static IEnumerable<Tuple<int, T>> Numerate<T>(this IEnumerable<T> seq, int from)
        {
            return seq.Select((a, i) => Tuple.Create(from + i, a));
        }
    }
}
