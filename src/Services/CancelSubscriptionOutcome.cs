/*
 * Outcome of a cancel-subscription attempt: done, a network failure, or a server reply with a
 * title and message.
 */
namespace TalriRia.Services
{
    public sealed class CancelSubscriptionOutcome
    {
        public bool IsDone { get; private init; }
        public bool IsNetwork { get; private init; }
        public string Title { get; private init; }
        public string Message { get; private init; }

        public static CancelSubscriptionOutcome Done() => new() { IsDone = true };
        public static CancelSubscriptionOutcome Network() => new() { IsNetwork = true };
        /// <summary>
        /// Neither flag is set here, which is how a server outcome is told apart.
        /// </summary>
        public static CancelSubscriptionOutcome Server(string title, string message) =>
            new() { Title = title, Message = message };
    }
}
