/*
 * Immutable positional record of five strings, compared by value rather than reference.
 */
namespace ValroRio
{
    public sealed record DailyRow(string Dia, string Download, string Upload, string Total, string Lan);
}
