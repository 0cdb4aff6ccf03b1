namespace MiroTia.Core.Connection;

public sealed record AmneziaWgObfuscation(
    int Jc,
    int Jmin,
    int Jmax,
    int S1,
    int S2,
    uint H1,
    uint H2,
    uint H3,
    uint H4)
{
    /// <summary>
    /// Beyond the ranges, S2 must not be exactly 56 above S1 (S1 = 0, S2 = 56 fails), and H1–H4
    /// must all be at least 5 and pairwise distinct.
    /// </summary>
    public bool IsValid() =>
        Jc is >= 1 and <= 128 &&
        Jmin is >= 1 and <= 1280 &&
        Jmax >= Jmin &&
        Jmax <= 1280 &&
        S1 is >= 0 and <= 1132 &&
        S2 is >= 0 and <= 1188 &&
        S1 + 56 != S2 &&
        new[] { H1, H2, H3, H4 }.All(value => value >= 5) &&
        new[] { H1, H2, H3, H4 }.Distinct().Count() == 4;

    public string ToInterfaceLines() =>
        $"Jc = {Jc}\r\nJmin = {Jmin}\r\nJmax = {Jmax}\r\nS1 = {S1}\r\nS2 = {S2}\r\nH1 = {H1}\r\nH2 = {H2}\r\nH3 = {H3}\r\nH4 = {H4}\r\n";
}
