// Stand-in for the maker's TelteFen.RabbitMQ library (not served by any registry):
// ConfigureNotifyMeWhenPublisherFull wires Wolverine to RabbitMQ through WolverineFx.RabbitMQ so the
// product's messages (namespace NotifyMeWhen.Messages) are published to one durable queue.
using System.Reflection;
using Microsoft.Extensions.Hosting;
using RabbitMQ.Client;
using TelteFen.RabbitMQ.NotifyMeWhen.Contracts;
using Wolverine;
using Wolverine.RabbitMQ;

namespace TelteFen.RabbitMQ.Utilities.Wolverine
{
    public static class NotifyMeWhenPublisherExtensions
    {
        /// <summary>The queue the relay reads NotifyMeWhen's notifications from.</summary>
        public const string NotificationQueue = "notifymewhen.notifications";

        /// <summary>The namespace of the messages that go to <see cref="NotificationQueue"/>.</summary>
        public const string MessagesNamespace = "NotifyMeWhen.Messages";

        /// <summary>Wolverine over RabbitMQ: the first endpoint is the broker and, with more than one,
        /// all are cluster nodes; the queue is declared when missing; messages from
        /// <paramref name="applicationAssembly"/>'s NotifyMeWhen.Messages go to the queue.</summary>
        public static IHostBuilder ConfigureNotifyMeWhenPublisherFull(this IHostBuilder host, List<RabbitMqEndpoint> endpoints, Assembly applicationAssembly)
        {
            if (endpoints == null || endpoints.Count == 0)
                throw new ArgumentException("At least one RabbitMQ endpoint is needed.", nameof(endpoints));

            return host.UseWolverine(opts =>
            {
                opts.ApplicationAssembly = applicationAssembly;
                var first = endpoints[0];
                var rabbit = opts.UseRabbitMq(factory =>
                {
                    factory.HostName = first.Host;
                    factory.Port = first.Port;
                    if (!string.IsNullOrEmpty(first.UserName))
                    {
                        factory.UserName = first.UserName;
                        factory.Password = first.Password ?? "";
                    }
                }).AutoProvision();
                // With cluster nodes listed the client connects to those alone, so the first is listed too.
                if (endpoints.Count > 1)
                    foreach (var node in endpoints)
                        rabbit.AddClusterNode(new AmqpTcpEndpoint(node.Host, node.Port));

                opts.Publish(rule => rule.MessagesFromNamespace(MessagesNamespace).ToRabbitQueue(NotificationQueue));
            });
        }
    }
}
