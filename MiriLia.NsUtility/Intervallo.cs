namespace MiriLia.NsUtility
{
    /// <summary>
    /// A range from Start to End of any value type.
    /// </summary>
    public partial class Intervallo<T>
    {
        public T Start { get; set; }
        public T End { get; set; }

        /// <summary>A copy of the range (the bounds are copied as they are).</summary>
        public object Clone() => MemberwiseClone();
    }
}
