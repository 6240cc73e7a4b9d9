/*
 * Declares an empty attribute with no members, usable only as a marker.
 */
using System;

internal sealed class TagAttribute : Attribute
{
    #region -- Constructor --
    public TagAttribute() { }
    #endregion
}
