// A measuring system: the instruments of its chain, each with its calibration certificate.
using MiriLia.RavenDb.Entities;

namespace MiriLia.NsModules.Legacy
{
    public class SistemiDiMisura
    {
        public List<StrumentoMisurazione> StrumentiMisurazione { get; set; } = new List<StrumentoMisurazione>();
    }
}
