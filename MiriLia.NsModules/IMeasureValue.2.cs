/*
 * The base measure-value contract, made up of a long timestamp only.
 */
namespace MiriLia.NsModules
{
    public interface IMeasureValue
    {
        long timestamp { get; set; }
    }
}
