/*
 * Builds an IEqualityComparer from two delegates, so that hashed collections or LINQ set operators
 * can compare items by a chosen key without a dedicated class. Create checks both delegates for
 * null up front, so the private comparer never has to guard its calls. The delegates must agree:
 * items that equals treats as equal need the same hash, or lookups will miss them.
 */
using System;
using System.Collections.Generic;

namespace IXRIVIA.Helpers
{
    public static class EqualityComparerFactory
    {
        #region Delegates

        private class Comparer<T> : IEqualityComparer<T>
        {
            private readonly Func<T, int> _getHashCode;
            private readonly Func<T, T, bool> _equals;

            #region Constructors

            public Comparer(Func<T, int> getHashCode, Func<T, T, bool> equals)
            {
                _getHashCode = getHashCode;
                _equals = equals;
            }

            #endregion

            #region Implementations

            public bool Equals(T x, T y)
            {
                return _equals(x, y);
            }

            public int GetHashCode(T obj)
            {
                return _getHashCode(obj);
            }

            #endregion
        }

        #endregion

        public static IEqualityComparer<T> Create<T>(Func<T, int> getHashCode, Func<T, T, bool> equals)
        {
            if (getHashCode == null)
                throw new ArgumentNullException("getHashCode");
            if (equals == null)
                throw new ArgumentNullException("equals");

            return new Comparer<T>(getHashCode, equals);
        }
    }
}
