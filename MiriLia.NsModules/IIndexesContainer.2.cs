/*
 * Contract for objects that hold per-band and octave index values, together with a ModifyStatus.
 */
using MiriLia.NsModules.Db;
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
