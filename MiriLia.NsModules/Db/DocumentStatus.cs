/*
 * Names the three states a document can be given.
 */
using System.ComponentModel.DataAnnotations;

using MiriLia.NsExchangeClasses;
using MiriLia.NsProject;
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Db
{
    public enum DocumentStatus
    {
        /// <summary>
        /// As the first member, Valid is the value of any unassigned DocumentStatus.
        /// </summary>
        Valid,
        Duplicate,
        Empty
    }

}
