/*
 * Event arguments that carry the old and new value of a changed value of type T, both set once at
 * construction.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class ValueChangeEventArgs<T> : EventArgs
    {
        public ValueChangeEventArgs(T oldValue, T newValue)
        {
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }

        public T NewValue { get; private set; }
        public T OldValue { get; private set; }
    }
}
