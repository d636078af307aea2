namespace EvreBex.Common.type
{
    /// <summary>
    /// Tuples that Ext.ToXml writes out by their public properties, Item1 to Item4.
    /// </summary>
    public class dt<T1, T2> : Tuple<T1, T2>
    {
        public dt(T1 item1, T2 item2) : base(item1, item2)
        {
        }
    }

    public class dg<T1, T2, T3, T4> : Tuple<T1, T2, T3>
    {
        public dg(T1 item1, T2 item2, T3 item3, T4 item4) : base(item1, item2, item3)
        {
            Item4 = item4;
        }

        public T4 Item4 { get; set; }
    }
}
