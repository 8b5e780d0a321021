namespace MiriLia.NsUtility
{
    /// <summary>
    /// An item that AlphaNumericComparer orders by its Name.
    /// </summary>
    public interface IAlphaNumericComparer
    {
        string Name { get; }
    }
}
