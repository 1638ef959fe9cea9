/*
 * Adapts a comparison delegate to IComparer<T>, so a lambda can be passed wherever a comparer is
 * required. The delegate must be given at construction and is called unchanged on every Compare.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Common
{
    public class LambdaComparer<T> : IComparer<T>
    {
        private readonly Func<T, T, int> lambdaComparer;

        public LambdaComparer(Func<T, T, int> lambdaComparer_)
        {
            if (lambdaComparer_ == null)
            {
                throw new ArgumentNullException("lambdaComparer");
            }

            lambdaComparer = lambdaComparer_;
        }

        public int Compare(T x, T y)
        {
            return lambdaComparer(x, y);
        }
    }
}
