/*
 * Reports a transcode result back to the requester as JSON, optionally carrying the produced file
 * inline. SendResponse streams WriteTo's output as a chunked HTTP POST and deletes the local file
 * once the server has answered. The receiver passes the body to ReadFrom, which walks the tokens,
 * hands each property to readProperty and writes any file data into a given folder. FilePath names
 * the file being sent on the sending side and the file written on the receiving side.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;

namespace Nordetra.Video.Service.Interface
{
    public class TranscodeResponseMessage
    {
        public Guid JobId { get; set; }

        public TranscodeStatus Status { get; set; }

        public string ErrorMessage { get; set; }

        public OutputFormat? Format { get; set; }

        public string FileName { get; set; }

        public string FilePath { get; set; }

        public TranscodeResponseMessage() { }

        /// <summary>
        /// Derives FileName from the last segment of filePath, e.g. /tmp/out/job.mp4 gives job.mp4,
        /// so only the bare name is sent.
        /// </summary>
        public TranscodeResponseMessage(Guid jobId, TranscodeStatus status, string errorMessage, OutputFormat? format, string filePath)
            : this(jobId, status, errorMessage, format, filePath, Path.GetFileName(filePath))
        { }

        public TranscodeResponseMessage(Guid jobId, TranscodeStatus status, string errorMessage, OutputFormat? format, string filePath, string fileName)
        {
            this.JobId = jobId;
            this.Status = status;
            this.ErrorMessage = errorMessage;
            this.Format = format;
            this.FileName = fileName;
            this.FilePath = filePath;
        }

        public void WriteTo(JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("jobId");
            writer.WriteValue(this.JobId);

            writer.WritePropertyName("status");
            writer.WriteValue(this.Status);

            writer.WritePropertyName("errorMessage");
            writer.WriteValue(this.ErrorMessage);

            writer.WritePropertyName("format");
            // ToString on an empty nullable yields an empty string, which readProperty maps back
            // to null.
            writer.WriteValue(this.Format.ToString());

            // Without a file, fileName and fileData are omitted and the object ends after format.
            if (this.FilePath != null)
            {
                writer.WritePropertyName("fileName");
                writer.WriteValue(this.FileName);

                writer.WritePropertyName("fileData");
                writer.WriteStartArray();
                {
                    using (var file = File.OpenRead(FilePath))
                    {
                        // Reads 1 MiB at a time and writes each block as its own array element,
                        // which JsonWriter encodes as base64 text.
                        byte[] buffer = new byte[1048576];
                        int read = 0;
                        while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // A short read leaves stale bytes at the end of the reused buffer, so
                            // only the first read bytes are copied out; a 2.5 MiB file yields
                            // elements of 1048576, 1048576 and 524288 bytes.
                            if (read == buffer.Length)
                            {
                                writer.WriteValue(buffer);
                            }
                            else
                            {
                                writer.WriteValue(buffer.Take(read).ToArray());
                            }
                        }
                    }
                }
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        public static TranscodeResponseMessage ReadFrom(JsonReader reader, string dataPath)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            TranscodeResponseMessage result = new TranscodeResponseMessage();
            // Reads to the end of input, dispatching every property name; readProperty consumes
            // the value, including a whole fileData array, so the loop resumes at the next
            // property.
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    readProperty(reader, result, dataPath);
                }
            }

            return result;
        }

        static void readProperty(JsonReader reader, TranscodeResponseMessage result, string dataPath)
        {
            string propName = reader.Value.ToString();
            // Names match ignoring case, and any name not handled below throws, so a message with
            // an extra field cannot be read.
            if (string.Compare(propName, "jobId", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                reader.Read();
                result.JobId = Guid.Parse(reader.Value.ToString());
            }
            else if (string.Compare(propName, "status", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                reader.Read();
                // Enum.Parse accepts a member name or its numeric text, so either form written for
                // status is understood.
                result.Status = (TranscodeStatus)Enum.Parse(typeof(TranscodeStatus), reader.Value.ToString());
            }
            else if (string.Compare(propName, "errorMessage", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                reader.Read();
                result.ErrorMessage = (string)reader.Value;
            }
            else if (string.Compare(propName, "format", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                reader.Read();
                result.Format = string.IsNullOrWhiteSpace((string)reader.Value) ? null : (OutputFormat?)Enum.Parse(typeof(OutputFormat), (string)reader.Value);
            }
            else if (string.Compare(propName, "fileName", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                reader.Read();
                result.FileName = (string)reader.Value;
            }
            else if (string.Compare(propName, "fileData", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                reader.Read();
                // The file's location comes from fileName, so WriteTo's order of fileName before
                // fileData is required here.
                if (string.IsNullOrWhiteSpace(result.FileName))
                {
                    throw new Exception("fileName must come before fileData");
                }

                result.FilePath = Path.Combine(dataPath, result.FileName);
                // Rejects names that resolve outside dataPath, e.g. ../x with dataPath /data
                // resolves to /x and throws before any file is created.
                if (!isInsideFolder(dataPath, result.FilePath))
                {
                    throw new Exception(string.Format("fileName {0} is outside the data folder", result.FileName));
                }

                using (var file = File.Create(result.FilePath))
                {
                    // Each element is appended in order until the closing bracket; File.Create
                    // truncates any existing file of that name.
                    while (reader.Read() && reader.TokenType != JsonToken.EndArray)
                    {
                        if (reader.TokenType != JsonToken.Bytes && reader.TokenType != JsonToken.String)
                        {
                            throw new Exception(string.Format("Unexpected token {0}", reader.TokenType));
                        }

                        // A text reader reports base64 elements as strings, decoded here, while
                        // other readers may already supply bytes.
                        var chunk = reader.Value as byte[] ?? Convert.FromBase64String((string)reader.Value);
                        file.Write(chunk, 0, chunk.Length);
                    }
                }
            }
            else
            {
                throw new Exception(
                    string.Format("Unknown property parsing json.  Property name: {0}", propName));
            }

        }

        private static bool isInsideFolder(string basePath, string path)
        {
            // An empty base means the current directory; the trailing separator stops /data from
            // matching a sibling such as /data2/x.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }

            string full = Path.GetFullPath(path);
            // The length test rejects a path equal to the folder itself, which names no file.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) && full.Length > baseFull.Length;
        }

        public void SendResponse(string responseUrl)
        {
            var webreq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(responseUrl);
            webreq.ContentType = "application/octet-stream";
            webreq.Method = "POST";
            webreq.KeepAlive = true;
            // 30 * 60 * 1000 ms is a 30-minute timeout, leaving time to upload large files.
            webreq.Timeout = 30 * 60 * 1000;
            // The length is not known before the file is encoded, so the body is sent in chunks as
            // it is written instead of being buffered in memory.
            webreq.SendChunked = true;
            webreq.AllowWriteStreamBuffering = false;

            using (var reqStream = webreq.GetRequestStream())
            {
                using (var streamWriter = new StreamWriter(reqStream))
                {
                    JsonWriter jsonWriter = new JsonTextWriter(streamWriter);
                    this.WriteTo(jsonWriter);

                    jsonWriter.Flush();
                    streamWriter.Flush();

                    // Waits for the server's reply before deleting; if writing or the request
                    // fails, the exception leaves the file in place.
                    var response = webreq.GetResponse();
                    response.Close();

                    if (this.FilePath != null)
                    {
                        File.Delete(this.FilePath);
                    }
                }
            }
        }
    }
}
