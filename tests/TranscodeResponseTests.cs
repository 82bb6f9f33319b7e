using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace Nordetra.Video.Service.Interface.Tests
{
    public class TranscodeResponseTests
    {
        readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        string dataFolder { get { return Directory.CreateDirectory(Path.Combine(_root, "data")).FullName; } }

        // Whether the last answer's body came in chunks as it was written, rather than buffered whole.
        bool chunked;

        // Starts an HttpListener on 127.0.0.1 that reads one answer into the data folder and replies with status.
        Task<TranscodeResponseMessage> listen(int status, out string url)
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)port.LocalEndpoint).Port);
            port.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            string folder = dataFolder;
            return Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                chunked = context.Request.Headers["Transfer-Encoding"] == "chunked";
                var received = TranscodeResponseMessage.ReadFrom(new JsonTextReader(new StreamReader(context.Request.InputStream)), folder);
                context.Response.StatusCode = status;
                context.Response.Close();
                listener.Close();
                return received;
            });
        }

        [Fact]
        public async Task SendResponseDeliversTheFileAndDeletesIt()
        {
            byte[] sent = new byte[1536 * 1024];
            new Random(7).NextBytes(sent);
            string path = Path.Combine(_root, "out.mp4");
            File.WriteAllBytes(path, sent);
            File.WriteAllBytes(Path.Combine(dataFolder, "out.mp4"), new byte[2048 * 1024]);
            Guid jobId = Guid.NewGuid();

            Task<TranscodeResponseMessage> answer = listen(200, out string url);
            new TranscodeResponseMessage(jobId, TranscodeStatus.Success, null, OutputFormat.iPad, path).SendResponse(url);
            TranscodeResponseMessage received = await answer;

            Assert.Equal(sent, File.ReadAllBytes(received.FilePath));
            Assert.Equal(Path.Combine(dataFolder, "out.mp4"), received.FilePath);
            Assert.Equal(jobId, received.JobId);
            Assert.Equal(TranscodeStatus.Success, received.Status);
            Assert.Equal(OutputFormat.iPad, received.Format);
            Assert.False(File.Exists(path));
            Assert.True(chunked);
        }

        [Fact]
        public void FailedAnswerWithoutFileReadsBack()
        {
            var text = new StringWriter();
            new TranscodeResponseMessage(Guid.NewGuid(), TranscodeStatus.Failed, "bad input", null, null).WriteTo(new JsonTextWriter(text));

            var received = TranscodeResponseMessage.ReadFrom(new JsonTextReader(new StringReader(text.ToString())), dataFolder);

            Assert.Equal(TranscodeStatus.Failed, received.Status);
            Assert.Equal("bad input", received.ErrorMessage);
            Assert.Null(received.Format);
            Assert.Null(received.FilePath);
        }

        [Fact]
        public async Task SendResponseKeepsTheFileWhenTheServerFails()
        {
            string path = Path.Combine(_root, "out.mp4");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });

            Task<TranscodeResponseMessage> answer = listen(500, out string url);

            Assert.Throws<WebException>(() => new TranscodeResponseMessage(Guid.NewGuid(), TranscodeStatus.Success, null, OutputFormat.Web, path).SendResponse(url));
            await answer;
            Assert.True(File.Exists(path));
        }

        [Theory]
        [InlineData("{\"colour\":\"red\"}")]
        [InlineData("{\"fileData\":[\"AQID\"]}")]
        [InlineData("{\"fileName\":\"../x.mp4\",\"fileData\":[\"AQID\"]}")]
        public void ReadFromRefusesBadAnswers(string json)
        {
            string folder = dataFolder;

            Assert.ThrowsAny<Exception>(() => TranscodeResponseMessage.ReadFrom(new JsonTextReader(new StringReader(json)), folder));
            Assert.Empty(Directory.GetFiles(_root));
        }
    }
}
