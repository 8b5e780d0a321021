/*
 * Implemented by objects holding an Indexes set, a second IndexesOct set and a modification
 * status.
 */
using MiriLia.NsUtility;

namespace MiriLia.NsModules
{
    public interface IIndexesContainer
    {
        IndexesValues Indexes { get; set; }
        IndexesValues IndexesOct { get; set; }
        ModifyStatus Status { get; set; }
    }

}
