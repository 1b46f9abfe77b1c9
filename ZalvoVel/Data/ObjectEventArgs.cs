using System;

namespace ZalvoVel.Data
{
    /// <summary>
    /// Event data carrying one value that handlers may read and replace.
    /// </summary>
    public class ObjectEventArgs<T> : EventArgs
    {
        public ObjectEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
