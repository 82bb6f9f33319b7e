using System;
using System.Text;
using Newtonsoft.Json.Linq;
using Nordetra.Data;
using RabbitMQ.Client;
using Xunit;

namespace Nordetra.Video.Service.Interface.Tests
{
    public class TranscodeRequestTests
    {
        static TranscodeRequestMessage newRequest()
        {
            return new TranscodeRequestMessage(Guid.NewGuid(), "http://in/video.mov", "http://out/answer",
                TranscodingEngine.MicrosoftExpressionEncoder, true, new[] { OutputFormat.Web, OutputFormat.iPad }, true);
        }

        [Fact]
        public void RequestTranscodeQueuesAMessageThatDecodes()
        {
            string queue = "test-" + Guid.NewGuid();
            TranscodeRequestMessage sent = newRequest();

            new VideoClient("amqp://guest:guest@localhost/?x-ha-policy=all", queue).RequestTranscode(sent);

            var factory = new ConnectionFactory { HostName = "localhost", UserName = "guest", Password = "guest" };
            using (IConnection connection = factory.CreateConnection())
            using (IModel channel = connection.CreateModel())
            {
                BasicGetResult got = channel.BasicGet(queue, true);
                channel.QueueDelete(queue);

                TranscodeRequestMessage received = TranscodeRequestMessage.FromByteArray(got.Body);
                Assert.Equal(sent.JobId, received.JobId);
                Assert.Equal(sent.InputUrl, received.InputUrl);
                Assert.Equal(sent.ResponseUrl, received.ResponseUrl);
                Assert.Equal(TranscodingEngine.MicrosoftExpressionEncoder, received.TranscodingEngine);
                Assert.True(received.EnableGPUEncoding);
                Assert.Equal(sent.Formats, received.Formats);
                Assert.True(received.CreateThumbnail);
                Assert.Contains("formats: Web,iPad", received.ToString());
            }
        }

        [Theory]
        [InlineData("responseUrl", null)]
        [InlineData("transcodingEngine", "Ffmpeg")]
        public void FromByteArrayRefusesAMissingPropertyOrUnknownName(string property, string value)
        {
            JObject json = JObject.Parse(Encoding.Unicode.GetString(newRequest().ToByteArray()));
            if (value == null) { json.Remove(property); } else { json[property] = value; }

            Assert.ThrowsAny<Exception>(() => TranscodeRequestMessage.FromByteArray(Encoding.Unicode.GetBytes(json.ToString())));
        }

        [Theory]
        [InlineData("amqp://us%40er:p%3Ass@rabbit:5673/vhost?x-ha-policy=all", "us@er", "p:ss", XHaPolicy.All)]
        [InlineData("amqp://rabbit/", null, null, XHaPolicy.None)]
        public void UrlBuilderReadsCredentialsAndPolicy(string url, string username, string password, XHaPolicy policy)
        {
            var builder = new RabbitMQUrlBuilder(url);

            Assert.Equal("rabbit", builder.Host);
            Assert.Equal(username, builder.Username);
            Assert.Equal(password, builder.Password);
            Assert.Equal(policy, builder.XHaPolicy);
        }
    }
}
