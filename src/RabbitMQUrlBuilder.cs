using System;
using System.Linq;

namespace Nordetra.Data
{
    public enum XHaPolicy
    {
        None,
        All
    }

    /// <summary>
    /// Parses a RabbitMQ URL such as amqp://user:password@host[:port][/vhost][?x-ha-policy=all].
    /// </summary>
    public class RabbitMQUrlBuilder
    {
        public string Host { get; private set; }

        /// <summary>
        /// Null when the URL has no user info, so that the connection keeps its defaults.
        /// </summary>
        public string Username { get; private set; }

        public string Password { get; private set; }

        public XHaPolicy XHaPolicy { get; private set; }

        public RabbitMQUrlBuilder(string url)
        {
            Uri uri = new Uri(url);
            Host = uri.Host;

            if (uri.UserInfo.Length > 0)
            {
                string[] userInfo = uri.UserInfo.Split(new[] { ':' }, 2);
                Username = Uri.UnescapeDataString(userInfo[0]);
                Password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : null;
            }

            XHaPolicy = uri.Query.TrimStart('?').Split('&').Contains("x-ha-policy=all") ? XHaPolicy.All : XHaPolicy.None;
        }
    }
}
