/*
 * A marker attribute with no members, allowed only on fields.
 */
using System;

namespace SyviRo.Loader.Win.Utils;

[AttributeUsage(AttributeTargets.Field)]
public class TaltatiaStaticConstantOKAttribute: Attribute;
