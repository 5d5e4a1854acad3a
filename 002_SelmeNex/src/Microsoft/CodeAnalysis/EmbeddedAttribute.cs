/*
 * Declares an internal sealed attribute with no members in the Microsoft.CodeAnalysis namespace.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute { }
}
