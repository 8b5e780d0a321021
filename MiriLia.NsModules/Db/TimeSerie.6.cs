/*
 * Holds process-wide static state for time series. This includes a thread-safe bag of entry
 * chunks, each tagged with an end time, plus series names and identifier constants, and a counter
 * and signal for stored audio attachments. MergeTimeSeries flattens every chunk in the bag into
 * one array ordered by each chunk's timeTo. Chunks therefore have to be added to the bag before
 * the merge is called.
 */
using MiriLia.NsUtility;
using MiriLia.RavenDb;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NodaTime;
using Raven.Client;
using Raven.Client.Documents;
using Raven.Client.Documents.Attachments;
using Raven.Client.Documents.BulkInsert;
using Raven.Client.Documents.Commands.Batches;
using Raven.Client.Documents.Operations.Attachments;
using Raven.Client.Documents.Session;
using Raven.Client.Documents.Session.TimeSeries;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Threading;

// DBAnalyze ignore

/// <summary>
/// Namespace di MiriLia per il database
/// </summary>
namespace MiriLia.NsModules.Db
{
    public partial class TimeSerie : SessionBase
    {
        /// <summary>
        /// The result is sized to the sum of all chunk lengths, so each chunk is block-copied
        /// without resizing. For example, chunks with timeTo 2 and 1 holding 3 and 2 entries give a
        /// 5-entry array with the timeTo-1 chunk's entries first. Entries inside a chunk keep their
        /// order, and the bag is left as it was.
        /// </summary>
        private static TimeSeriesEntry[] MergeTimeSeries()
        {
            var result = new TimeSeriesEntry[_timeSeriesEntries.Sum(ts => ts.timeSeriesEntries.Length)];
            var tss = _timeSeriesEntries.OrderBy(tse => tse.timeTo).ToList();
            int i = 0;
            foreach (var tse in tss)
            {
                Array.Copy(tse.timeSeriesEntries, 0, result, i, tse.timeSeriesEntries.Length);
                // The write offset advances by each chunk's length, so the next chunk lands
                // directly after the previous one.
                i += tse.timeSeriesEntries.Length;
            }
            return result;
        }
        public TimeSerie()
        {
        }
        /// <summary>
        /// This is static, so every TimeSerie instance and thread shares it. ConcurrentBag allows
        /// concurrent adds but gives no enumeration order, which is why MergeTimeSeries sorts by
        /// timeTo.
        /// </summary>
        private static ConcurrentBag<(DateTime timeTo, TimeSeriesEntry[] timeSeriesEntries)> _timeSeriesEntries = new ConcurrentBag<(DateTime timeTo, TimeSeriesEntry[] timeSeriesEntries)>();
        #region Name serie
        public static string NAME_SERIE_IMPULSE = "Impulsi";
        public static string NAME_SERIE_IMPULSE_ENG = "Impulses";
        public static string NAME_SERIE_MINIMALSPECTRE = "SpettroDeiMinimi";
        public static string NAME_SERIE_PERPERIODO = "PerPeriodo";
        public static string NAME_SERIE_RUNNINGLEQ = "RunningLeq";
        public static string ID_REPORT_DEFAULT = "REPORT_00000";
        public static string ID_BITMAP_PLAINMAP = "PlainMapFloor";
        public static string AUDIO_TYPE = "WAV";
        #endregion
        public static int MAX_VALUES = 32;
        /// <summary>
        /// The event is created signaled, so waits on it pass at once until some code resets it.
        /// </summary>
        public static ManualResetEvent AttachmentsStored = new(true);
        public static int _numAudioFilesStored = 0;

        private static readonly object _populateDbLock = new object();
    }
}
