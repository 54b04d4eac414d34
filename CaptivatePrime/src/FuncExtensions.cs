/*
 * Extension methods that reshape delegates. Curry turns a function of two to five arguments into a
 * chain of one-argument functions. Partial fixes the first argument, or both arguments of a
 * two-argument function, and returns a delegate that takes the rest. Every returned delegate
 * captures the original func and arguments, and calls func only when it is finally invoked.
 */
using System;

namespace CaptivatePrime
{
    public static class FuncExtensions
    {
        public static Func<T, Func<T2, TRet>> Curry<T, T2, TRet>(this Func<T, T2, TRet> func)
        {
            // For add(a, b) = a + b, add.Curry()(2)(3) returns 5, and add runs only at the last
            // application.
            return (T x) => (T2 y) => func(x, y);
        }

        public static Func<T, Func<T2, Func<T3, TRet>>> Curry<T, T2, T3, TRet>(this Func<T, T2, T3, TRet> func)
        {
            return (T x) => (T2 y) => (T3 z) => func(x, y, z);
        }

        public static Func<T, Func<T2, Func<T3, Func<T4, TRet>>>> Curry<T, T2, T3, T4, TRet>(this Func<T, T2, T3, T4, TRet> func)
        {
            return (T x1) => (T2 x2) => (T3 x3) => (T4 x4) => func(x1, x2, x3, x4);
        }

        public static Func<T, Func<T2, Func<T3, Func<T4, Func<T5, TRet>>>>> Curry<T, T2, T3, T4, T5, TRet>(this Func<T, T2, T3, T4, T5, TRet> func)
        {
            return (T x1) => (T2 x2) => (T3 x3) => (T4 x4) => (T5 x5) => func(x1, x2, x3, x4, x5);
        }

        /// <summary>
        /// Fixes both arguments, giving a thunk; the values are captured now, but func runs again
        /// on each invocation.
        /// </summary>
        public static Func<TRet> Partial<T, T2, TRet>(this Func<T, T2, TRet> func, T arg, T2 arg1)
        {
            return () => func(arg, arg1);
        }

        public static Func<TRet> Partial<T, TRet>(this Func<T, TRet> func, T arg)
        {
            return () => func(arg);
        }

        public static Func<T2, TRet> Partial<T, T2, TRet>(this Func<T, T2, TRet> func, T arg)
        {
            return (T2 x) => func(arg, x);
        }

        public static Func<T2, T3, TRet> Partial<T, T2, T3, TRet>(this Func<T, T2, T3, TRet> func, T arg)
        {
            return (T2 x, T3 y) => func(arg, x, y);
        }

        public static Func<T2, T3, T4, TRet> Partial<T, T2, T3, T4, TRet>(this Func<T, T2, T3, T4, TRet> func, T arg)
        {
            return (T2 x1, T3 x2, T4 x3) => func(arg, x1, x2, x3);
        }

        public static Func<T2, T3, T4, T5, TRet> Partial<T, T2, T3, T4, T5, TRet>(this Func<T, T2, T3, T4, T5, TRet> func, T arg)
        {
            return (T2 x1, T3 x2, T4 x3, T5 x4) => func(arg, x1, x2, x3, x4);
        }
    }
}
