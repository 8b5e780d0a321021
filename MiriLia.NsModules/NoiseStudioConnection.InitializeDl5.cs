/*
 * Builds the data-logger initialization response for one measurement. Its Base64 MessagePack
 * values are decoded to JSON, and the latest measurement time is turned into a Unix timestamp. The
 * work is then handed to an InitializeDl5 overload, along with this class's MeasureType and
 * SourcePosition.
 */
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using Newtonsoft.Json.Linq;
using System.Buffers;
using System.Dynamic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MessagePack;
using System.Diagnostics;

namespace MiriLia.NsModules
{
    #region NoiseStudio (new architecture)
    
    

    public partial class NoiseStudioConnection : BaseLogged
    {
        
        public async Task<InitDl5Response> InitializeDl5(SoundMeasure misura, SoundMeasure category, string sessionId, SoundSession selectedSession, DateTime maxMeasureTimeStamp)
        {
            log.Debug("Begin");

            // Any measure that is not a SoundTimeMeasure is cast to SoundSampleMeasure. Only the
            // first MessagePack structure in the stream is read.
            using MemoryStream msgStream = new MemoryStream(misura is SoundTimeMeasure ? Convert.FromBase64String(((SoundTimeMeasure)misura).values.ToString()) : Convert.FromBase64String(((SoundSampleMeasure)misura).values.ToString()));
            using MessagePackStreamReader msgReader = new MessagePackStreamReader(msgStream);
            ReadOnlySequence<byte>? read_so_far = await msgReader.ReadAsync(CancellationToken.None);

            string myJsonString = MessagePackSerializer.ConvertToJson(read_so_far.GetValueOrDefault(), null, CancellationToken.None);
            long temp = 0;
            // DateTime.MinValue means there is no previous measurement, so the timestamp stays 0.
            if (maxMeasureTimeStamp > DateTime.MinValue)
            {
                temp = maxMeasureTimeStamp.DateTimeToUnixTimeStamp();
            }

            // The dynamic result is converted to InitDl5Response at runtime when it is returned.
            dynamic res = InitializeDl5(myJsonString, misura.config.ToString(), category, sessionId, selectedSession, temp, MeasureType, SourcePosition);
            
            log.Debug("End");

            return res;
        }
    }
    #endregion
}
