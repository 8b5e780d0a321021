/*
 * Returns the entry Assembly through one method that implementations provide.
 */
using System.Reflection;

namespace MiriLia.NsModules.Interfaces;

public interface IAssemblyProvider
{
    Assembly GetEntryAssembly();
}
