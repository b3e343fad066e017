using System;

namespace SyviRo.Utils;

/// <summary>
/// Specifies default (initial) value for Enums. This attribute is applied to enum fields.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class EnumDefaultAttribute : Attribute;

/// <summary>
/// Specifies description for Enums. This attribute is applied to enum fields.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class EnumDescriptionAttribute(string description) : Attribute
{
    /// <summary>
    /// This private constructor makes the description an empty string, never null.
    /// </summary>
    private EnumDescriptionAttribute() : this(string.Empty)
    {
    }

    /// <summary>
    /// Readonly Description for enum value.
    /// </summary>
    public readonly string Description = description;
}

/// <summary>
/// Specifies a string value for Enums. This attribute is applied to enum fields.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class EnumStringValueAttribute(string stringValue) : Attribute
{
    /// <summary>
    /// Like the description attribute, this defaults the stored value to an empty string.
    /// </summary>
    private EnumStringValueAttribute() : this(string.Empty)
    {
    }

    /// <summary>
    /// Readonly string value for enum value.
    /// </summary>
    public readonly string StringValue = stringValue;
}
