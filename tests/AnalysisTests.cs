/*
 * Tests the time-band lookup and masking and the certificate expiry check, using two fixed bands
 * and measuring instruments built relative to the current time. The band tests trace exact
 * instants through a band that crosses midnight. The certificate test then reuses one settings
 * object and moves its last-notification stamps to show how the re-notification periods hold back
 * repeat notices.
 */
using MiriLia.NsModules;
using MiriLia.NsModules.Legacy;
using MiriLia.NsUtility;
using MiriLia.NsUtility.Config;
using MiriLia.RavenDb.Entities;
using Xunit;

namespace MiriLia.Tests;

public class AnalysisTests
{
    /// <summary>
    /// The night band ends before it starts, so it wraps past midnight; the two bands together
    /// cover all 24 hours.
    /// </summary>
    private static readonly List<FasciaOraria> Fasce = new()
    {
        new FasciaOraria { Name = "Diurno", Inizio = TimeSpan.FromHours(6), Fine = TimeSpan.FromHours(22) },
        new FasciaOraria { Name = "Notturno", Inizio = TimeSpan.FromHours(22), Fine = TimeSpan.FromHours(6) },
    };

    [Fact]
    public void GetFasciaOrariaPicksTheBandHoldingTheInstant()
    {
        // 06:00 is both the day band's start and the night band's end and resolves to Diurno.
        Assert.Equal("Diurno", FasciaOraria.GetFasciaOraria(new DateTime(2024, 5, 1, 6, 0, 0), Fasce).Name);
        var notte = FasciaOraria.GetFasciaOraria(new DateTime(2024, 5, 1, 3, 0, 0), Fasce);
        Assert.Equal("Notturno", notte.Name);
        // At 03:00 the night band is the one that began at 22:00 the previous day, so its day
        // start falls on 30 April.
        Assert.Equal(new DateTime(2024, 4, 30, 22, 0, 0), notte.DayStart(new DateTime(2024, 5, 1, 3, 0, 0)));
        Assert.Null(FasciaOraria.GetFasciaOraria(DateTime.Now, null));
    }

    [Fact]
    public void MascheraSplitsAnIntervalPerDayOfTheBand()
    {
        // The span from 1 May 20:00 to 3 May 01:00 keeps only its night parts: 20:00–22:00 is
        // dropped, the first night is kept whole, and the second is cut at the span's end at
        // 01:00.
        var pezzi = Fasce[1].Maschera(new IntervalloDateTime(new DateTime(2024, 5, 1, 20, 0, 0), new DateTime(2024, 5, 3, 1, 0, 0)), true);
        Assert.Equal(new[] { (new DateTime(2024, 5, 1, 22, 0, 0), new DateTime(2024, 5, 2, 6, 0, 0)), (new DateTime(2024, 5, 2, 22, 0, 0), new DateTime(2024, 5, 3, 1, 0, 0)) },
            pezzi.Select(p => (p.Intervallo.Start, p.Intervallo.End)));
        // The second piece begins on 2 May at 22:00, so its Date is that day with no time part.
        Assert.Equal(new DateTime(2024, 5, 2), pezzi[1].Date);
    }

    [Fact]
    public void CheckCertificateExpirationSplitsExpiringFromExpired()
    {
        // The certificate date is set back by 365 minus the given days, so the 365-day validity
        // ends that many days from now: 5 means it expires in five days and -3 means it expired
        // three days ago.
        StrumentoMisurazione Strumento(string cert, int giorniAllaScadenza) => new()
        {
            CertificatoTaratura = cert,
            DataCertificatoTaratura = DateTime.Now.AddDays(giorniAllaScadenza - 365),
            DurataCertificatoTimeSpan = TimeSpan.FromDays(365),
        };
        var inScadenza = Strumento("A1", 5);
        var scaduto = Strumento("B2", -3);
        // C3 expires far beyond the 30-day early window, and the expired certificate with an empty
        // name is expected in neither list. A system whose instrument list is null must be
        // tolerated.
        var sistemi = new List<SistemiDiMisura>
        {
            new() { StrumentiMisurazione = new() { inScadenza, scaduto, Strumento("C3", 200), Strumento("", -3) } },
            new() { StrumentiMisurazione = null },
        };
        var settings = new NotificationsSettings { EarlyNotificationEnabled = true, FirstNotificationTime = 30, ReNotificationPeriod = 7 };

        var (finalExpired, expired) = Certificates.CheckCertificateExpiration(settings, sistemi);

        Assert.Equal(new[] { inScadenza }, finalExpired);
        Assert.Equal(new[] { scaduto }, expired);
        // With default settings and no systems, both lists come back empty.
        var (vuoto1, vuoto2) = Certificates.CheckCertificateExpiration(new NotificationsSettings(), new List<SistemiDiMisura>());
        Assert.Empty(vuoto1);
        Assert.Empty(vuoto2);

        // Inside a re-notification period nothing is notified again; once it has passed, it is.
        List<SistemiDiMisura> Solo(StrumentoMisurazione s) => new() { new() { StrumentiMisurazione = new() { s } } };
        settings.EarlyReNotificationPeriod = 7;
        // One day since the last notice is inside the 7-day ReNotificationPeriod, so B2 is held
        // back; eight days is past it.
        settings.LastNotification = DateTime.Now.AddDays(-1);
        Assert.Empty(Certificates.CheckCertificateExpiration(settings, Solo(scaduto)).expired);
        settings.LastNotification = DateTime.Now.AddDays(-8);
        Assert.Equal(new[] { scaduto }, Certificates.CheckCertificateExpiration(settings, Solo(scaduto)).expired);
        // The early notices follow the same rule with LastEarlyNotification and
        // EarlyReNotificationPeriod.
        settings.LastEarlyNotification = DateTime.Now.AddDays(-1);
        Assert.Empty(Certificates.CheckCertificateExpiration(settings, Solo(inScadenza)).finalExpired);
        settings.LastEarlyNotification = DateTime.Now.AddDays(-8);
        Assert.Equal(new[] { inScadenza }, Certificates.CheckCertificateExpiration(settings, Solo(inScadenza)).finalExpired);
        // A certificate not yet expired clears the last expiry notice.
        settings.LastNotification = DateTime.Now;
        Certificates.CheckCertificateExpiration(settings, Solo(Strumento("C3", 200)));
        Assert.Equal(DateTime.MinValue, settings.LastNotification);
    }
}
