namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// Event data carrying one value.
    /// </summary>
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }

    /// <summary>
    /// Event data carrying two values.
    /// </summary>
    public class EventArgs<T1, T2> : System.EventArgs
    {
        public EventArgs(T1 value1, T2 value2)
        {
            Value1 = value1;
            Value2 = value2;
        }

        public T1 Value1 { get; private set; }

        public T2 Value2 { get; private set; }
    }
}
