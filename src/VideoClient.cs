/*
 * Publishes transcode requests to a RabbitMQ queue, opening a fresh connection and channel for
 * each request and making sure the durable queue exists before publishing.
 */
using System;
using System.Collections.Generic;
using RabbitMQ.Client;
using Nordetra.Data;

namespace Nordetra.Video.Service.Interface
{
    public class VideoClient
    {
        private RabbitMQUrlBuilder _rabbitMQUrl;
        private string _requestQueueName;

        public VideoClient(string rabbitMqUrl, string requestQueueName)
        {
            _rabbitMQUrl = new RabbitMQUrlBuilder(rabbitMqUrl);
            _requestQueueName = requestQueueName;
        }

        private IModel getRabbitMQChannel()
        {
            if (_rabbitMQUrl == null)
            {
                throw new ArgumentException("No queue connection string specified");
            }

            var factory = new ConnectionFactory();
            factory.Protocol = Protocols.DefaultProtocol;
            factory.HostName = _rabbitMQUrl.Host;
            // Heartbeat interval in seconds.
            factory.RequestedHeartbeat = 10;
            if(_rabbitMQUrl.Username != null) { factory.UserName = _rabbitMQUrl.Username; }
            if(_rabbitMQUrl.Password != null) { factory.Password = _rabbitMQUrl.Password; }

            var connection = factory.CreateConnection();
            
            var channel = connection.CreateModel();
            // With AutoClose set, the connection closes when its last channel closes, so disposing
            // the channel in RequestTranscode also releases the connection.
            connection.AutoClose = true;

            var extraArgs = new Dictionary<string, object>();
            if (_rabbitMQUrl.XHaPolicy == XHaPolicy.All) { extraArgs["x-ha-policy"] = "all"; }

            // Durable, not exclusive and not auto-deleted, so queued requests outlast this client;
            // redeclaring with different arguments makes the broker reject the call.
            channel.QueueDeclare(_requestQueueName, true, false, false, extraArgs);
            return channel;
        }

        public void RequestTranscode(TranscodeRequestMessage requestMsg)
        {
            using (IModel channel = getRabbitMQChannel())
            {
                IBasicProperties props = channel.CreateBasicProperties();
                // The empty exchange name is the default exchange, which routes by queue name
                // straight to the request queue.
                channel.BasicPublish("", _requestQueueName, props, requestMsg.ToByteArray());
            }
        }
    }
}
