using System;

namespace SyviRo.Loader.CommunicationCore.Utils
{
	/// <summary>
	/// Атрибут для явного разрешения конкретных статических/readonly полей в режиме TaltatiaStaticConstant=Error.
	/// Применяется только к константам, immutable-данным, read-only настройкам — но НЕ к мутабельному глобальному состоянию.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class TaltatiaStaticConstantOKAttribute : Attribute
	{
	}
}
