// Save state of an element holding indexes: saved, modified, or indexes recalculated and not saved.
namespace MiriLia.NsUtility
{
    public enum ModifyStatus
    {
        SAVED,
        Modified,
        INDEXES_RECALCULATED
    }
}
