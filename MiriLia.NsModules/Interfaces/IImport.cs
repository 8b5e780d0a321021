/*
 * Imports from a uri and name into a string-keyed Dl5 dictionary.
 */
using System.Collections.Generic;

namespace MiriLia.NsModules.Interfaces;

public interface IImport
{
    Dictionary<string, Dl5> Import(string uri, string name);
}
