/*
 * Two values kept together, and the comparer that lets a pair key a dictionary by both parts.
 */
using System.Collections.Generic;

namespace Utils
{
    /// <summary>
    /// Both parts are settable, so changing a pair that keys a dictionary changes its hash under
    /// PairComparer.
    /// </summary>
    public class Pair<T1, T2>
    {
        public T1 First { get; set; }

        public T2 Second { get; set; }

        public Pair(T1 first, T2 second)
        {
            this.First = first;
            this.Second = second;
        }
    }

    public class PairComparer<T1, T2> : IEqualityComparer<Pair<T1, T2>>
    {
        public bool Equals(Pair<T1, T2> x, Pair<T1, T2> y)
        {
            if (x == null || y == null)
            {
                // Two null pairs are equal, and a null pair never equals a non-null one.
                return x == y;
            }
            return EqualityComparer<T1>.Default.Equals(x.First, y.First) && EqualityComparer<T2>.Default.Equals(x.Second, y.Second);
        }

        public int GetHashCode(Pair<T1, T2> obj)
        {
            // Multiplying the first hash by 31 keeps (a, b) and (b, a) from always sharing a hash;
            // a null part hashes as 0.
            return EqualityComparer<T1>.Default.GetHashCode(obj.First) * 31 + EqualityComparer<T2>.Default.GetHashCode(obj.Second);
        }
    }
}
