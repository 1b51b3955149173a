/*
 * Cuts a support-chat history down to the last 24 hours and decides whether the chat must restart.
 * It is a pure function of the messages, the current time and the bot's welcome text. It returns
 * original indices, not copies, so the caller rebuilds its own list from them.
 */
namespace TalriRia.Services;

/// <summary>
/// Решает, что делать с прежней историей чата при открытии окна бота поддержки.
/// </summary>
public static class ChatFreshness
{
    /// <summary>24 часа.</summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromHours(24);

    /// <summary>
    /// Возраст, после которого единственное оставшееся приветствие бота
    /// считается устаревшим и чат начинается заново.
    /// </summary>
    public static readonly TimeSpan WelcomeStale = TimeSpan.FromMinutes(10);

    /// <summary>Сообщение чата: автор, текст, время (UTC).</summary>
    public readonly record struct Msg(bool IsUser, string Text, DateTime Timestamp);

    /// <summary>
    /// Итог: какие элементы оставить (исходные индексы, по порядку), нужно ли
    /// начать чат заново (пустой выбор → нужен bootstrap), и изменилась ли история.
    /// </summary>
    public readonly record struct Decision(
        IReadOnlyList<int> Keep,
        bool FreshWelcome,
        bool Changed);

    /// <summary>
    /// Example: [user message 25 h ago, welcome 5 min ago] keeps only index 1. That single welcome
    /// is not older than 10 minutes, so the result is Keep=[1], FreshWelcome=false, Changed=true.
    /// </summary>
    public static Decision Evaluate(
        IReadOnlyList<Msg> messages, DateTime now, string welcomeText)
    {
        var keep = new List<int>();
        // The cutoff is inclusive, so a message exactly 24 h old is kept. DateTime subtraction
        // ignores Kind, so now must use the same clock as the stored UTC timestamps. Timestamps in
        // the future are always kept.
        DateTime cutoff = now - Ttl;
        for (int i = 0; i < messages.Count; i++)
        {
            if (messages[i].Timestamp >= cutoff) keep.Add(i);
        }

        // Чат начинается заново, если свежих элементов нет, либо единственный
        // свежий элемент — приветствие бота старше 10 минут.
        bool freshWelcome = keep.Count == 0;
        // Restarts only on an exact, case-sensitive match with the welcome text. A lone user
        // message or any other bot text keeps the chat. A welcome 15 minutes old restarts it; one
        // exactly 10 minutes old does not.
        if (!freshWelcome && keep.Count == 1)
        {
            Msg last = messages[keep[0]];
            freshWelcome = !last.IsUser
                && last.Text == welcomeText
                && now - last.Timestamp > WelcomeStale;
        }

        // An empty history also counts as changed, because it forces a restart. Otherwise Changed
        // is true only when some message was dropped.
        bool changed = freshWelcome || keep.Count < messages.Count;
        return new Decision(freshWelcome ? Array.Empty<int>() : keep, freshWelcome, changed);
    }
}
