/*
 * Small mutable tuple types holding two to six values. Each larger arity derives from the next
 * smaller one and passes its leading values to the base constructor. A wider tuple can therefore
 * be used wherever a narrower one with the same leading type arguments is expected.
 */
namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    /// <summary>
    /// Tuple of two values
    /// </summary>
    public class Tuple<T1, T2>
    {
        /// <summary>
        /// The setters are public, so values can be replaced after construction.
        /// </summary>
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public Tuple(T1 value1, T2 value2)
        {
            Item1 = value1;
            Item2 = value2;
        }
    }

    /// <summary>
    /// Tuple of three values
    /// </summary>
    public class Tuple<T1, T2, T3> : Tuple<T1, T2>
    {
        public T3 Item3 { get; set; }
        public Tuple(T1 value1, T2 value2, T3 value3)
            : base(value1, value2)
        {
            Item3 = value3;
        }
    }

    /// <summary>
    /// Tuple of four values
    /// </summary>
    public class Tuple<T1, T2, T3, T4> : Tuple<T1, T2, T3>
    {
        public T4 Item4 { get; set; }
        public Tuple(T1 value1, T2 value2, T3 value3, T4 value4)
            : base(value1, value2, value3)
        {
            Item4 = value4;
        }
    }

    /// <summary>
    /// Five-value tuple; Item1 to Item4 come from the base constructor chain.
    /// </summary>
    public class Tuple<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4>
    {
        public T5 Item5 { get; set; }
        public Tuple(T1 value1, T2 value2, T3 value3, T4 value4, T5 value5)
            : base(value1, value2, value3, value4)
        {
            Item5 = value5;
        }
    }

    public class Tuple<T1, T2, T3, T4, T5, T6> : Tuple<T1, T2, T3, T4, T5>
    {
        public T6 Item6 { get; set; }
        public Tuple(T1 value1, T2 value2, T3 value3, T4 value4, T5 value5, T6 value6)
            : base(value1, value2, value3, value4, value5)
        {
            Item6 = value6;
        }
    }
}
