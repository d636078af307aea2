/*
 * Provides a small mutable pair and a triple that extends it, plus static Create helpers that
 * infer the type arguments from the values passed.
 */
using System;

namespace EvreBex.Common {
    public class Tuple<T1, T2> {
        public Tuple(T1 item1, T2 item2) {
            Item2 = item2;
            Item1 = item1;
        }

        /// <summary>
        /// Returns only Item2's text, so a triple prints the same as its pair part; a null Item2
        /// makes this throw.
        /// </summary>
        public override string ToString()
        {
            return Item2.ToString();
        }
        public T2 Item2 { get; set; }
        public T1 Item1 { get; set; }
    }
    /// <summary>
    /// Inherits Item1 and Item2 and adds only Item3.
    /// </summary>
    public class Tuple<T1, T2, T3> : Tuple<T1,T2> {
        public Tuple(T1 item1, T2 item2,T3 item3) : base(item1,item2) {
            Item3 = item3;
        }

        public T3 Item3 { get; set; }
    }

    public static class Tuple {
        public static Tuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2) {
            return new Tuple<T1, T2>(item1, item2);
        }

        public static Tuple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2,T3 item3) {
            return new Tuple<T1, T2,T3>(item1, item2,item3);
        }
    }
}
