/*
 * Carries one value of any type as event data, such as progress fractions and error messages.
 */
using System;

namespace ZaltaTra
{
    public class PrimitiveEventArgs<T>: EventArgs
    {
        public T Data { get; set; }
        public PrimitiveEventArgs(T Data)
        {
            this.Data = Data;
        }
    }
}
