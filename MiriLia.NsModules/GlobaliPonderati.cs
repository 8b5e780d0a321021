/*
 * Holds four weighted global levels (A, C, Z, User) and a name-to-flag map of which ones are
 * enabled. ToArray and ToLabelArray pack only the enabled entries, always in the order A, C, Z,
 * User, so position i in one array matches position i in the other. The index lookups rebuild the
 * whole array on every call. Max and NumAbilitati are computed on read and left out of JSON and
 * MessagePack output.
 */
using System;

namespace MiriLia.NsModules;

using MessagePack;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

public class GlobaliPonderati
{
    public const string NAME_A = "A";
    public const string NAME_C = "C";
    public const string NAME_Z = "Z";
    public const string NAME_USER = "User";

    public GlobaliPonderati(Dictionary<string, bool> abilitati, bool isPieno)
    {
        Abilitati = abilitati;
        FullView = isPieno;
    }

    /// <summary>
    /// The methods below index this map by all four name constants, so each of those keys must be
    /// present.
    /// </summary>
    public Dictionary<string, bool> Abilitati { get; set; }
    public double A { get; set; } = 0.0;
    public double C { get; set; } = 0.0;
    public double Z { get; set; } = 0.0;
    public double User { get; set; } = 0.0;

    [JsonIgnore, IgnoreMember]
    public double Max => Math.Max(Math.Max(Math.Max(A, C), Z), User);

    [JsonIgnore, IgnoreMember]
    public int NumAbilitati => Abilitati.Where(pair => pair.Value).Count();

    public bool FullView { get; set; }

    /// <summary>
    /// Example: with A and Z enabled and C and User not, this returns [A, Z] and the labels are
    /// ["A", "Z"].
    /// </summary>
    public double[] ToArray()
    {
        var ret = new double[NumAbilitati];
        int i = 0;

        if (Abilitati[NAME_A])
            ret[i++] = A;
        if (Abilitati[NAME_C])
            ret[i++] = C;
        if (Abilitati[NAME_Z])
            ret[i++] = Z;
        if (Abilitati[NAME_USER])
            ret[i] = User;

        return ret;
    }

    public string[] ToLabelArray()
    {
        string[] ret;

        // With no map, all four labels are returned.
        if (Abilitati == null)
            ret = new string[] { NAME_A, NAME_C, NAME_Z, NAME_USER };
        else
        {
            ret = new string[NumAbilitati];
            int i = 0;

            if (Abilitati[NAME_A])
                ret[i++] = NAME_A;
            if (Abilitati[NAME_C])
                ret[i++] = NAME_C;
            if (Abilitati[NAME_Z])
                ret[i++] = NAME_Z;
            if (Abilitati[NAME_USER])
                ret[i] = NAME_USER;
        }

        return ret;
    }

    public string LabelFromIndex(int index) => ToLabelArray()[index];

    public double ValueFromIndex(int index) => ToArray()[index];

    public void RefreshUser()
    {
    }
}
