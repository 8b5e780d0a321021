/*
 * Modules is a flags enum. Environment (3) equals Ns5 | Ns2A, so a flag test for Environment
 * passes only when both bits are set. Ns3 and Isolation share the value 4 and cannot be told apart
 * at runtime. All (7) sets every bit.
 */
using Newtonsoft.Json.Converters;
using System;
using System.Text.Json.Serialization;
using System.Web;

using Newtonsoft.Json;
using Raven.Client.Documents.Conventions;
using Raven.Client.Documents.Session;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Db
{
    [Flags]
    public enum Modules
    {
        Ns5 = 1,
        Ns2A = 2,
        Environment = 3,
        Ns3 = 4,
        Isolation = 4,
        All = 7,
    }
    public enum ScalaGrafica
    {
        Log,
        Lin
    }

    public enum CursorType
    {
        Horizontal,
        Vertical
    }

    public enum FaseGiornaliera
    {
        Manuale,
        Giorno,
        Notte
    }

    public enum NotificationType
    {
        Info,
        Warning,
        HtmlWarning,
        Error,
        Download
    }

    public enum UnitàDiMisura
    {
        dB,
        Pa
    }
}
