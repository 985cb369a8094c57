// Stand-in for the maker's TelteFen.RabbitMQ library (not served by any registry): the broker
// endpoint record its NotifyMeWhen contracts namespace holds.
namespace TelteFen.RabbitMQ.NotifyMeWhen.Contracts
{
    /// <summary>One RabbitMQ broker: host, AMQP port and login (a blank user name means the
    /// broker's default login).</summary>
    public record RabbitMqEndpoint(string Host, int Port, string UserName, string Password);
}
