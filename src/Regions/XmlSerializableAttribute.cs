using System;

namespace Regions
{
    /// <summary>Marks a region property that a worksheet saves.</summary>
    public class XmlSerializableAttribute : Attribute
    {
    }
}
