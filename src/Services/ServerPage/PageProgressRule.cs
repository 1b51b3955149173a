/*
 * Produces the displayed progress fraction, which creeps forward with time, never moves backwards
 * and stays at most 97% until loading finishes.
 */
namespace TalriRia.Services.ServerPage;

public static class PageProgressRule
{
    public const double FirstStageS = 2.5;

    public static double Creep(double elapsedS) => elapsedS switch
    {
        <= 0 => 0,
        < FirstStageS => 0.3 * elapsedS / FirstStageS,                    // 0 → 30%
        _ => 0.3 + 0.4 * (1 - Math.Exp(-(elapsedS - FirstStageS) / 6)),   // 30 → 70%
    };

    /// <summary>
    /// E.g. previous 0.5, real 0.2, 5 s elapsed: creep is about 0.44, so 0.5 stays shown.
    /// </summary>
    public static double Shown(double previous, double real, double elapsedS, bool finished) =>
        finished ? 1 : Math.Min(Math.Max(previous, Math.Max(real, Creep(elapsedS))), 0.97);
}
