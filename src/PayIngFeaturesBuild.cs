/*
 * Four compile-time boolean constants act as build switches, and only Sybeno is true.
 */
namespace SelsaRo
{
    internal static class PayIngFeaturesBuild
    {
        internal const bool Sybeno = true;
        internal const bool Verifone = false;
        internal const bool Printers = false;
        internal const bool Scale = false;
    }
}
