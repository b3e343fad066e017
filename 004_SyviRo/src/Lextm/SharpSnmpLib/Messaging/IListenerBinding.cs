using System.Net;

namespace Lextm.SharpSnmpLib.Messaging;

/// <summary>
/// Listener binding interface.
/// </summary>
public interface IListenerBinding
{
	/// <summary>
	/// The endpoint binding the current instance.
	/// </summary>
	IPEndPoint Endpoint { get; }
	
	/// <summary>
	/// Send the response to the peer.
	/// </summary>
	/// <param name="response">response.</param>
	/// <param name="receiver">Receiver</param>
	void SendResponse(ISnmpMessage response, EndPoint receiver);
}
