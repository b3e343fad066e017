namespace SyviRo.Utils.OtherTypes;

/// <summary>
/// Этот интерфейс применим к классам если необходимо использовать их
/// в пользовательских функциях и передавать через границу доменов
/// Примечание для класса необходимо реализовать конструктор по умолчанию
/// для создания класса из последовательности токенов
/// </summary>
public interface IRemoteFunctionSerializable
{
	/// <summary>
	/// Метод, который сериализует класс в последовательность токенов
	/// </summary>
	/// <param name="args">Токены для сериализации</param>
	void Serialize(IList<string> args);

	/// <summary>
	/// Метод, который десериализует класс в последовательность токенов
	/// </summary>
	/// <param name="args">Токены для десериализации</param>
	/// <param name="currentIndex">Входной параметр определяет индекс элемента с которого необходимо создать класс</param>
	void Deserialize(IList<string> args, ref int currentIndex);
}
