/*
 * Marker attribute for any target, with two settable flags.
 */
using System;

[AttributeUsage(AttributeTargets.All)]
public class PreserveAttribute : Attribute
{
    public bool Conditional { get; set; }

    public bool AllMembers { get; set; }
}
