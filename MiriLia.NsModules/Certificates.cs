/*
 * Sorts instruments that have a calibration certificate into two notification lists, based on an
 * expiry date computed as certificate date plus certificate duration. Each instrument is tested
 * against the early-warning window first, and is tested for actual expiry only if that fails. Both
 * checks read and overwrite the last-notification timestamps on the shared NotificationsSettings,
 * so the result depends on instrument order and on what earlier calls left there.
 */
using System;
using System.Collections.Generic;
using MiriLia.NsModules.Legacy;
using MiriLia.NsUtility.Config;
using MiriLia.RavenDb.Entities;
 
 


namespace MiriLia.NsModules
{
    public class Certificates
    {
       /// <summary>
       /// The first list holds early-window matches and the second holds expired ones, and an
       /// instrument lands in at most one. A null sistemi throws on enumeration.
       /// </summary>
       public static (List<StrumentoMisurazione> finalExpired, List<StrumentoMisurazione> expired) CheckCertificateExpiration(NotificationsSettings settings, List<SistemiDiMisura> sistemi)
       {
            var result = (new List<StrumentoMisurazione>(), new List<StrumentoMisurazione>());

            foreach (var sistema in sistemi)
            {
                if (sistema.StrumentiMisurazione == null)
                    continue;

                foreach (var strumento in sistema.StrumentiMisurazione)
                {
                    // Instruments with a null or empty certificate string are never checked,
                    // whatever their dates.
                    if (!string.IsNullOrEmpty(strumento.CertificatoTaratura))
                    {
                        // If either the date or the duration is null, the sum is null, so the
                        // expiry becomes DateTime.MaxValue and the instrument counts as not yet
                        // expired.
                        var scadenza = (strumento.DataCertificatoTaratura + strumento.DurataCertificatoTimeSpan) ?? DateTime.MaxValue;
                        if (CheckEarlyExpiration(settings, scadenza))
                        {
                            result.Item1.Add(strumento);
                        }
                        else if (CheckExpiration(settings, scadenza))
                        {
                            result.Item2.Add(strumento);
                        }
                    }
                }
            }
            return result;
        }

        private static bool CheckExpiration(NotificationsSettings settings, DateTime scadenza)
        {
            var show = false;
            var nextLastNotification = settings.LastNotification.AddDays(settings.ReNotificationPeriod);

            if (scadenza < DateTime.Now)
            {
                // Notifies when there has never been a notification, or once ReNotificationPeriod
                // days have passed since the last one. Setting LastNotification to now makes later
                // expired instruments wait for the next period.
                if (settings.LastNotification == DateTime.MinValue
                    || nextLastNotification < DateTime.Now)
                {
                    show = true;
                    settings.LastNotification = DateTime.Now;
                }
            }
            else if (scadenza > DateTime.Now)
            {
                // A not-yet-expired instrument that reaches this check clears the timestamp, so
                // the next expired instrument is reported at once. With the order expired, valid,
                // expired, both expired instruments are returned.
                settings.LastNotification = DateTime.MinValue;
            }
            return show;
        }

        private static bool CheckEarlyExpiration(NotificationsSettings settings, DateTime scadenza)
        {
            var show = false;
            // With a lead time of 30 days and an expiry 10 days away, start was 20 days ago, so
            // the instrument is inside the window.
            var start = scadenza.AddDays(-settings.FirstNotificationTime);
            var nextLastNotification = settings.LastEarlyNotification.AddDays(settings.EarlyReNotificationPeriod);

            if (settings.FirstNotificationTime > 0
                && settings.EarlyNotificationEnabled
                && start < scadenza
                && start < DateTime.Now && DateTime.Now < scadenza)
            {
                if (settings.LastEarlyNotification == DateTime.MinValue
                    || nextLastNotification < DateTime.Now)
                {
                    show = true;
                    settings.LastEarlyNotification = DateTime.Now;
                }
            }
            else if (scadenza > DateTime.Now
                     || start < DateTime.Now)
            {
                // With a positive lead time, any instrument outside the window reaches this reset,
                // so the next one inside the window is reported immediately.
                settings.LastEarlyNotification = DateTime.MinValue;
            }
            return show;
        }



    }
}
