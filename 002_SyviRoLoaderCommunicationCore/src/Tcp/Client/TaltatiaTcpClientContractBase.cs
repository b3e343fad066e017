using System;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tcp.Client
{
	/// <summary>
	/// Контрактный базовый класс для Tcp КЛИЕНТА.
	/// Реализует ITaltatiaTcpContractBase и добавляет привязку к конкретному ITaltatiaEndpoint.
	/// </summary>
	public class TaltatiaTcpClientContractBase<T> : ITaltatiaTcpContractBase where T : ITaltatiaTcpContractBase
	{
		/// <summary>
		/// Контрактный базовый класс для Tcp КЛИЕНТА.
		/// Реализует ITaltatiaTcpContractBase и добавляет привязку к конкретному ITaltatiaEndpoint.
		/// </summary>
		public TaltatiaTcpClientContractBase(ITaltatiaEndpoint endpoint, byte contractId)
		{
			// A null endpoint is accepted here; IsConnected then reports false, but
			// SendWithResponse and DisconnectContract dereference Endpoint without a check.
			Endpoint = endpoint;
			ContractId = contractId;

			if (Endpoint != null)
			{
				// Every handler subscribed here is removed again in DisconnectContract, so any new
				// subscription must be paired with an unsubscription there.
				Endpoint.Reconnecting += OnReconnecting;
				Endpoint.Reconnected += OnReconnected;
				Endpoint.WaitingForResponse += OnWaitingForResponse;
				Endpoint.AliveReceived += OnAliveReceived;
				Endpoint.PacketReceived += OnPacketReceived;
				Endpoint.PacketReceivedData += OnPacketReceivedData;
				Endpoint.PacketSendData += OnPacketSendData;
				// 2026-03-28: Добавлена подписка на событие PacketSend
				Endpoint.PacketSend += OnPacketSend;
				Endpoint.ApplicationTerminated += OnApplicationTerminated;
			}
		}

		/// <summary>
		/// Есть ли активное соединение с сервером
		/// </summary>
		public bool IsConnected => (Endpoint != null) && Endpoint.IsConnected;

		/// <summary>
		/// На стадии переподключения
		/// При потере соединения сервером
		/// Stop = true - переподключаться не надо будет
		/// </summary>
		protected virtual void OnReconnecting(bool isFirst, int elapsedMilliseconds, int timeoutMilliseconds, ref bool stop)
		{
			// override if need
		}

		/// <summary>
		/// После завершения переподключения
		/// При потере соединения сервером
		/// </summary>
		protected virtual void OnReconnected(int elapsedMilliseconds, int timeoutMilliseconds, bool isConnected)
		{
			// override if need
		}

		/// <summary>
		/// На стадии ожидания ответа сервера
		/// </summary>
		protected virtual void OnWaitingForResponse(int waitCount, int waitIntervalMilliseconds)
		{
			// override if need
		}

		protected virtual void OnAliveReceived(byte messageType, TaltatiaByteArray body)
		{
			TaltatiaTcpShared.Info("TaltatiaTcpClientContractBase OnAliveReceived");
			// override if need
		}

		/// <summary>
		/// RX (без обработки контрактного уровня) - вызывается для каждого пакета,
		/// полученного с сервера (для любого уровня всех контрактов)
		/// </summary>
		protected virtual void OnPacketReceived(TaltatiaByteArray body)
		{
			// override if need
		}

		/// <summary>
		/// RX (без обработки контрактного уровня) - вызывается для каждого пакета,
		/// полученного с сервера (для любого уровня всех контрактов)
		/// </summary>
		protected virtual void OnPacketReceivedData(byte contractId, int messageNumber, byte messageType, TaltatiaByteArray body)
		{
			// override if need
		}

		/// <summary>
		/// TX (без обработки контрактного уровня) - вызывается для каждого пакета,
		/// отправляемого на сервер (для любого уровня всех контрактов)
		/// </summary>
		protected virtual void OnPacketSendData(byte contractId, int messageNumber, byte messageType, TaltatiaByteArray body, Guid publicId, TaltatiaEncryptionLevel encryptionLevel)
		{
			// override if need
		}

		/// <summary>
		/// TX (без обработки контрактного уровня) - вызывается для каждого пакета,
		/// отправляемого на сервер (для любого уровня всех контрактов)
		/// </summary>
		protected virtual void OnPacketSend(TaltatiaByteArray body)
		{
			// override if need
		}

		protected virtual void OnApplicationTerminated(string details, object detailObj)
		{
			// Only a TaltatiaTcpClient endpoint is disconnected on application termination; any other
			// endpoint type is left as it is.
			if (Endpoint is TaltatiaTcpClient client)
			{
				client.Disconnect(false);
			}
		}

		/// <summary>
		/// К какому endpoint привязан этот контракт
		/// </summary>
		protected ITaltatiaEndpoint Endpoint;

		/// <summary>
		/// Уникальный идентификатор контракта на сервере
		/// </summary>
		protected byte ContractId;

		/// <summary>
		/// Синхронная отправка с ожиданием ответа.
		/// Возвращает NULL, если нет ошибок. В противном случае возвращает текст ошибки.
		/// </summary>
		public string SendWithResponse(TaltatiaByteArray requestBody, byte requestMessageType, out TaltatiaByteArray responseBody, out byte responseMessageType)
		{
			// Returns null on success and an error text otherwise; callers must check the return
			// value rather than expect an exception.
			return Endpoint.SendWithResponse(ContractId, requestBody, requestMessageType, out responseBody, out responseMessageType);
		}

		/// <summary>
		/// Переинициализация контракта: передача некоторых данных с КЛИЕНТА на СЕРВЕР при каждом подключении КЛИЕНТА
		/// </summary>
		/// <exception cref="TaltatiaTcpClientException"></exception>
		public virtual bool InitializeContract()
		{
			string ret;

			// id параметра - десериализация
			// id параметра - содержимое
			TaltatiaByteArray b = TaltatiaByteArray.GetTaltatiaByteArray(1);  // тело сообщения - один параметр, тип VarInt
			// The body carries a single VarInt, 101, sent with request message type 1; the server
			// side has to expect exactly this pair.
			if ((ret = b.WriteVarInt(101)) != null)
			{
				throw new TaltatiaTcpClientException("InitializeContract WriteEnum failed\r\n--\r\n" + ret);
			}

			// На стороне клиента это всего лишь активация серверного контракта
			if ((ret = SendWithResponse(b, TaltatiaTcpShared.BaseMessageType, out TaltatiaByteArray b2, out byte _)) != null)
			{
				throw new TaltatiaTcpClientException("InitializeContract SendWithResponse failed\r\n--\r\n" + ret);
			}
			// A null error text does not guarantee a response body, so the body is checked
			// separately before it is read.
			if (b2 == null)
			{
				throw new TaltatiaTcpClientException("InitializeContract responseBody is null");
			}

			if ((ret = b2.ReadBool(out bool isOk)) != null)
			{
				throw new TaltatiaTcpClientException("InitializeContract ReadBool failed\r\n--\r\n" + ret);
			}

			// The server's bool answer is returned as is; a false result means the contract was
			// not activated and is not raised as an exception.
			return isOk;
		}

		/// <summary>
		/// Переинициализация контракта на СЕРВЕРЕ при закрытии контракта на КЛИЕНТЕ
		/// </summary>
		public virtual void DisconnectContract()
		{
			TaltatiaTcpShared.Info("DisconnectContract ContractId={0} Endpoint={1}", ContractId, Endpoint);

			// id параметра - десериализация
			// id параметра - содержимое
			TaltatiaByteArray b = TaltatiaByteArray.GetTaltatiaByteArray(1);  // тело сообщения - один параметр, тип VarInt
			string ret;
			// The disconnect body is the VarInt 102, sent with request message type 4.
			if ((ret = b.WriteVarInt(102)) != null)
			{
				throw new TaltatiaTcpClientException("DisconnectContract WriteEnum failed\r\n--\r\n" + ret);
			}

			// The result of the disconnect send is ignored, so the handlers below are detached
			// even when the server did not answer.
			SendWithResponse(b, TaltatiaTcpShared.DisconnectMessageType, out TaltatiaByteArray _, out byte _);

			Endpoint.Reconnecting -= OnReconnecting;
			Endpoint.Reconnected -= OnReconnected;
			Endpoint.WaitingForResponse -= OnWaitingForResponse;
			Endpoint.AliveReceived -= OnAliveReceived;
			Endpoint.PacketReceived -= OnPacketReceived;
			Endpoint.PacketReceivedData -= OnPacketReceivedData;
			Endpoint.PacketSendData -= OnPacketSendData;
			Endpoint.PacketSend -= OnPacketSend;
			Endpoint.ApplicationTerminated -= OnApplicationTerminated;
		}
	}
}
