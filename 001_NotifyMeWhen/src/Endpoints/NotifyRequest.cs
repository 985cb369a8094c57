/*
 * Holds a notification's channel, recipient list, subject and body together.
 */
namespace NotifyMeWhen.Endpoints;

public sealed record NotifyRequest(string Channel, List<string> Recipients, string Subject, string Body);
