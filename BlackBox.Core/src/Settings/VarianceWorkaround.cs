/*
 * Exposes an enumerator of a derived type as an enumerator of a base type by wrapping it. Every
 * member forwards to the wrapped enumerator, and Current converts each item through the D : B
 * constraint. The settings collections use it to enumerate their concrete settings as ISetting.
 */
using System;
using System.Collections.Generic;

namespace BlackBox.Core.Settings
{
    public static class VarianceWorkaround
    {
        // convert IEnumerator<Derived> into IEnumerator<Base>
        public static IEnumerator<B> Convert<D, B>(IEnumerator<D> source)
            where D : B
        {
            return new EnumeratorWrapper<D, B>(source);
        }

        // Wrapper class that provides the enumerator conversion
        private class EnumeratorWrapper<D, B> : IEnumerator<B>
            where D : B
        {
            private IEnumerator<D> source;

            public EnumeratorWrapper(IEnumerator<D> source)
            {
                this.source = source;
            }

            Object System.Collections.IEnumerator.Current
            { get { return source.Current; } }

            public B Current
            { get { return source.Current; } }

            public bool MoveNext()
            { return source.MoveNext(); }

            public void Reset()
            { source.Reset(); }

            /// <summary>
            /// Disposing the wrapper disposes the wrapped enumerator too.
            /// </summary>
            public void Dispose()
            { source.Dispose(); }
        }
    }
}
