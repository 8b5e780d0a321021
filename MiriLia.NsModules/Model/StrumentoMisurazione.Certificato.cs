// Calibration certificate of an instrument: its number, issue date and validity.
namespace MiriLia.RavenDb.Entities
{
    public partial class StrumentoMisurazione
    {
        public string? CertificatoTaratura { get; set; }
        public DateTime? DataCertificatoTaratura { get; set; }
        public TimeSpan? DurataCertificatoTimeSpan { get; set; }
    }
}
