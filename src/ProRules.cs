namespace Torvino.BWICExchange;

internal static class ProRules
{
    /// <summary>
    /// The type with the largest stud whose channel (the stud where the channel is unknown) fits
    /// within the Structure layer, or null when none fits.
    /// </summary>
    internal static string? Match(double layerMm, IEnumerable<StudOption> types) =>
        types.Where(t => t.Stud > 0 && (t.Channel > 0 ? t.Channel : t.Stud) <= layerMm + 1e-6).OrderByDescending(t => t.Stud).FirstOrDefault()?.Name;

    internal static string Mm(double value) => ExchangeBwicCommand.FormatMm(value);

    internal static string TypeName(string seed, double widthMm, double heightMm, double wallMm, double revealMm) => TypeNaming.Create(seed, widthMm, heightMm, wallMm) + "_RV" + Mm(revealMm);
}

internal static class TypeNaming
{
    /// <summary>
    /// Generated type names carry the opening width, height and wall thickness in mm, for example
    /// CStud_92_Channel_94_OW650_OH350_WT215.
    /// </summary>
    internal static string Create(string seed, double widthMm, double heightMm, double wallMm) => seed + "_OW" + ProRules.Mm(widthMm) + "_OH" + ProRules.Mm(heightMm) + "_WT" + ProRules.Mm(wallMm);
}
