/*
 * Names five match outcomes; an unset value defaults to Exact.
 */
namespace LanmeLio.LabelScanner
{
    internal enum MatchKind { Exact, Similar, None, Error, Skipped }
}
