/*
 * Declares two internal attribute classes: one with only an empty constructor and no members, and
 * one for modules that keeps the integer given to its constructor in Version.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute: System.Attribute
    {
        public EmbeddedAttribute() {}
    }
}
namespace System.Runtime.CompilerServices
{
    [System.AttributeUsageAttribute(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute: System.Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
