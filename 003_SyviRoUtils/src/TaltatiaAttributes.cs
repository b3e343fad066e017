/*
 * Declares marker attributes that hold no data: reason strings passed to the constructors are
 * accepted and discarded. Their AttributeUsage settings limit placement: one may go anywhere, one
 * only on classes and structs, and two only on properties, fields and events.
 */
using System;

namespace SyviRo.Utils
{
  [AttributeUsage(AttributeTargets.All)]
  public class TaltatiaBlazorUnresolvedAttribute : Attribute
  {
    public TaltatiaBlazorUnresolvedAttribute() {}
    public TaltatiaBlazorUnresolvedAttribute(string reason) { }
  }
  [AttributeUsage(AttributeTargets.Class|AttributeTargets.Struct)]
  public class TaltatiaImmutableAttribute : Attribute
  {
    public TaltatiaImmutableAttribute() {}
  }
  [AttributeUsage(AttributeTargets.Property|AttributeTargets.Field|AttributeTargets.Event)]
  public class TaltatiaStaticConstantOKAttribute : Attribute
  {
    public TaltatiaStaticConstantOKAttribute() { }
    public TaltatiaStaticConstantOKAttribute(string reason) {}
  }
  [AttributeUsage(AttributeTargets.Property|AttributeTargets.Field|AttributeTargets.Event)]
  public class TaltatiaStaticRewriteAttribute : Attribute
  {
    public TaltatiaStaticRewriteAttribute() { }
    public TaltatiaStaticRewriteAttribute(string reason) { }
  }
}
