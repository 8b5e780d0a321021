/*
 * Attribute holding an integer Version, set by its constructor and writable afterwards.
 */
using System;

namespace MiriLia.NsUtility
{
    public class ClassVersionAttribute : Attribute
    {
        public int Version { get; set; }

        public ClassVersionAttribute(int version)
        {
            Version = version;
        }
    }
}
