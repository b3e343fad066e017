namespace SyviRo.Utils.Parser
{
	/// <summary>
	/// There are no explicit values: ACCEPT is 0 and thus the default, and EOF is 3. Reordering the
	/// members changes these numbers.
	/// </summary>
	public enum ParseResult
	{
		/// <summary>
		/// Соответствие между перевденным словом и нетерминалом было выполнено успешно
		/// </summary>
		ACCEPT,
		/// <summary>
		/// Соответствие между перевденным словом и нетерминалом не верно, искать на других правилах
		/// </summary>
		NOACCEPT,
		/// <summary>
		/// Синтаксическая ошибка, искать на других правилах
		/// </summary>
		ERROR,
		/// <summary>
		/// Конец входного потока был достигнут, но нетерминал не завершён
		/// Дальнейший разбор не имеет смысла, т.к. нетерминал еще можно дополнить
		/// входной последовательностью
		/// </summary>
		EOF
	}
}
