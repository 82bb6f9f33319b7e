using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nordetra.Data;
using RabbitMQ.Client;

namespace Nordetra.Video.Service.Interface.Example
{
    /// <summary>
    /// Plays the caller and the transcoding service once:
    /// RABBITMQ_URL QUEUE INPUT_URL FORMATS FILE (FORMATS such as Web,iPad; FILE stands for the output).
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string rabbitMqUrl = args[0], queue = args[1], inputUrl = args[2], outputFile = args[4];
            OutputFormat[] formats = args[3].Split(',').Select(x => (OutputFormat)Enum.Parse(typeof(OutputFormat), x)).ToArray();

            // The caller's part: an HttpListener on 127.0.0.1 receives the answer into ./received.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string responseUrl = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)port.LocalEndpoint).Port);
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(responseUrl);
            listener.Start();
            string dataPath = Directory.CreateDirectory("received").FullName;
            Task<TranscodeResponseMessage> answer = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                var msg = TranscodeResponseMessage.ReadFrom(new JsonTextReader(new StreamReader(context.Request.InputStream)), dataPath);
                context.Response.Close();
                return msg;
            });

            new VideoClient(rabbitMqUrl, queue).RequestTranscode(new TranscodeRequestMessage(
                Guid.NewGuid(), inputUrl, responseUrl, TranscodingEngine.Handbrake, false, formats, true));

            // The transcoding service's part: take the request off the queue and answer it.
            var url = new RabbitMQUrlBuilder(rabbitMqUrl);
            var factory = new ConnectionFactory { HostName = url.Host };
            if (url.Username != null) { factory.UserName = url.Username; }
            if (url.Password != null) { factory.Password = url.Password; }
            TranscodeRequestMessage request;
            using (IConnection connection = factory.CreateConnection())
            using (IModel channel = connection.CreateModel())
            {
                request = TranscodeRequestMessage.FromByteArray(channel.BasicGet(queue, true).Body);
            }
            Console.WriteLine(request);

            // SendResponse deletes the file it sends, so it sends a copy.
            string copy = Path.GetTempFileName();
            File.Copy(outputFile, copy, true);
            new TranscodeResponseMessage(request.JobId, TranscodeStatus.Success, null, request.Formats[0], copy, Path.GetFileName(outputFile))
                .SendResponse(request.ResponseUrl);

            TranscodeResponseMessage received = answer.Result;
            listener.Close();
            Console.WriteLine("jobId: {0}, status: {1}, format: {2}, file: {3}, {4} bytes",
                received.JobId, received.Status, received.Format, received.FilePath, new FileInfo(received.FilePath).Length);
        }
    }
}
