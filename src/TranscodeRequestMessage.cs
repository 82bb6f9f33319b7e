/*
 * Carries one transcode job request between client and service, serialising it to a JSON object
 * encoded as UTF-16 bytes and rebuilding it from such bytes. ToByteArray and FromByteArray must
 * agree on property names and value forms: enums travel as member names, the GPU flag as the text
 * True or False, and the thumbnail flag as a JSON boolean. The byte array is what VideoClient
 * publishes to the queue.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;

namespace Nordetra.Video.Service.Interface
{
    public class TranscodeRequestMessage
    {
        public Guid JobId { get; set; }
        public string InputUrl { get; set; }
        public string ResponseUrl { get; set; }
        public TranscodingEngine TranscodingEngine { get; set; }
        public bool EnableGPUEncoding { get; set; }
        public OutputFormat[] Formats { get; set; }
        public bool CreateThumbnail { get; set; }

        public TranscodeRequestMessage(Guid jobId, string inputUrl, string responseUrl, TranscodingEngine transcodingEngine, bool enableGPUEncoding, OutputFormat[] formats, bool createThumbnail)
        {
            JobId = jobId;
            InputUrl = inputUrl;
            ResponseUrl = responseUrl;
            TranscodingEngine = transcodingEngine;
            EnableGPUEncoding = enableGPUEncoding;
            Formats = formats;
            CreateThumbnail = createThumbnail;
        }

        public byte[] ToByteArray()
        {
            JObject result = new JObject();

            result["jobId"] = JToken.FromObject(JobId);
            result["inputUrl"] = InputUrl;
            result["responseUrl"] = ResponseUrl;
            result["transcodingEngine"] = TranscodingEngine.ToString();
            // Stored as the string True or False rather than a JSON boolean, which is why
            // FromByteArray reads it with bool.Parse; changing one side alone breaks parsing.
            result["enableGPUEncoding"] = EnableGPUEncoding.ToString();
            // Each format is written by name, e.g. iPhone4, and read back with Enum.Parse, so
            // renaming an OutputFormat member breaks messages already queued.
            result["formats"] = new JArray(Formats.Select(x => x.ToString()));
            result["createThumbnail"] = CreateThumbnail;

            return Encoding.Unicode.GetBytes(result.ToString());
        }

        public override string ToString()
        {
            // Leaves out the engine and the GPU flag; string.Join writes format names such as
            // Web,iPad.
            return string.Format("TranscodeRequestMessage: jobId: {0}, inputUrl: {1}, responseUrl: {2}, formats: {3}, createThumbnail: {4}",
                JobId,
                InputUrl,
                ResponseUrl,
                string.Join(",", Formats),
                CreateThumbnail);
        }

        public static TranscodeRequestMessage FromByteArray(byte[] input)
        {
            string jsonString = Encoding.Unicode.GetString(input);
            JObject parsed = JObject.Parse(jsonString);

            return new TranscodeRequestMessage(
                Guid.Parse(parsed["jobId"].Value<string>()),
                parsed["inputUrl"].Value<string>(),
                parsed["responseUrl"].Value<string>(),
                (TranscodingEngine)Enum.Parse(typeof(TranscodingEngine), parsed["transcodingEngine"].Value<string>()),
                bool.Parse(parsed["enableGPUEncoding"].Value<string>()),
                parsed["formats"].Select(x => (OutputFormat)Enum.Parse(typeof(OutputFormat), x.Value<string>())).ToArray(),
                parsed["createThumbnail"].Value<bool>());
        }
    }
}
