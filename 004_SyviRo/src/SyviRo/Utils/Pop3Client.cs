/*
 * Retrieves, counts and deletes mail on a POP3 server over a TCP socket. Each public operation
 * connects on first use through OpenEmail, which resolves the host, connects and runs the
 * greeting, USER and PASS exchange; later calls reuse that socket. Commands go out through
 * SendData as ASCII lines and single replies come back through the blocking ReadData. Full message
 * retrieval instead uses an asynchronous receive chain in ReceiveCallback, which returns its
 * result and any error through a shared event and field. Dispose sends QUIT and closes the socket.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SyviRo.Utils;

public sealed class Pop3Client : IDisposable
{
	#region
	private string _email;
	private string _emailPassword;
	/// <summary>
	/// Signalled by ReceiveCallback when a retrieved message is complete or receiving failed;
	/// GetEmailMessage resets it before each retrieval.
	/// </summary>
	private ManualResetEvent _resetEvent = new ManualResetEvent(false);
	/// <summary>
	/// Error captured on the callback side, cleared before each retrieval and rethrown by
	/// GetEmailMessage on the calling thread.
	/// </summary>
	private Pop3ReceiveException _receiveException;
	private string _server;
	private int _port;
	#endregion

	/// <summary>
	/// Email, EmailPassword and Server read a null field as an empty string, so the emptiness
	/// checks in OpenEmail also catch values that were never set.
	/// </summary>
	public string Email
	{
		get {
			if (_email == null) {
				_email = string.Empty;
			}

			return _email;
		}
		set { _email = value; }
	}

	public string EmailPassword
	{
		get {
			if (_emailPassword == null) {
				_emailPassword = string.Empty;
			}

			return _emailPassword;
		}
		set { _emailPassword = value; }
	}

	private ManualResetEvent ResetEvent => _resetEvent;

	public string Server
	{
		get {
			if (_server == null) {
				_server = string.Empty;
			}

			return _server;
		}
		set { _server = value; }
	}

	public int Port
	{
		get {
			// An unset port, or one set to 0, reads as 110, the standard POP3 port.
			if (_port == 0) {
				_port = 110;
			}

			return _port;
		}
		set { _port = value; }
	}

	private Socket ServerSocket { get; set; }

	#region
	public Pop3Client()
	{
	}

	public Pop3Client(string email, string emailPassword, string server)
	{
		_email = email;
		_emailPassword = emailPassword;
		_server = server;
	}

	public Pop3Client(string email, string emailPassword, string server, int port)
	{
		_email = email;
		_emailPassword = emailPassword;
		_server = server;
		_port = port;
	}
	#endregion

	public bool DeleteMessage(Pop3Message message)
	{
		if (message == null) {
			throw new ArgumentNullException("message");
		}

		return DeleteMessageAt(message.InboxPosition);
	}

	/// <summary>
	/// Connects first if needed. Returns true only when the reply line contains +OK; an -ERR reply
	/// gives false rather than an exception.
	/// </summary>
	public bool DeleteMessageAt(long messagePosition)
	{
		if (ServerSocket == null) {
			OpenEmail();
		}

		SendData("dele " + messagePosition);
		string data = ReadData();
		return Regex.Match(data, "^.*\\+OK.*$").Success;
	}

	#region
	/// <summary>
	/// QUIT is sent before closing, and the finally block clears the property and closes the socket
	/// even when sending fails; the reply to QUIT is not read.
	/// </summary>
	public void Dispose()
	{
		Socket socket = ServerSocket;
		if (socket != null) {
			try {
				SendData("quit");
			} finally {
				ServerSocket = null;
				socket.Close();
			}
		}
		_resetEvent?.Dispose();
		_resetEvent = null;
	}
	#endregion

	public long GetEmailMessageCount()
	{
		if (ServerSocket == null) {
			OpenEmail();
		}

		SendData("stat");
		string data = ReadData();
		// The first number after +OK is the message count: for "+OK 3 1200\r\n" the CRLF is
		// dropped and the replacement leaves "3". A reply that does not match this shape returns
		// 0.
		if (Regex.Match(data, "^.*\\+OK[ |\\t]+([0-9]+)[ |\\t]+.*$").Success) {
			var output = Regex.Replace(data.Replace("\r\n", string.Empty),
				"^.*\\+OK[ |\\t]+([0-9]+)[ |\\t]+.*$", "$1");
			if (!long.TryParse(output, out var num)) {
				throw new Pop3ReceiveException(
					"The response from the POP3 connection could not be converted into a valid email count: " + data);
			}

			return num;
		}

		return 0L;
	}

	/// <summary>
	/// Probes positions upward from 1 with LIST and stops at the first reply that starts with -ERR
	/// or is shorter than four characters. With two messages, list 1 and list 2 succeed and each
	/// message is fetched with RETR; list 3 then returns -ERR. Each LIST reply is read before RETR
	/// is sent, which keeps replies paired with their commands.
	/// </summary>
	public Pop3MessageCollection GetEmailMessages()
	{
		if (ServerSocket == null) {
			OpenEmail();
		}

		var mail = new Pop3MessageCollection();
		int i = 1;
		SendData("list " + i);
		for (string data = ReadData();
		     data.Length >= 4 && string.CompareOrdinal(data.Substring(0, 4), "-ERR") != 0;
		     data = ReadData()) {
			mail.Add(GetEmailMessage(i));
			++i;
			SendData("list " + i);
		}

		return mail;
	}

	/// <summary>
	/// Tries each resolved address in order and keeps the first socket that connects; addresses
	/// that refuse are closed and skipped. DNS and other failures are wrapped in
	/// Pop3ConnectException, and if no address connects, the final throw names the server.
	/// </summary>
	private void InitializeSocket()
	{
		try {
			IPHostEntry hostEntry = Dns.GetHostEntry(Server);
			foreach (IPAddress address in hostEntry.AddressList) {
				EndPoint remoteEP = new IPEndPoint(address, Port);
				Socket socket = new Socket(remoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try {
					socket.Connect(remoteEP);
				} catch (SocketException) {
					socket.Close();
					continue;
				}

				if (socket.Connected) {
					ServerSocket = socket;
					return;
				}

				socket.Close();
			}
		} catch (ThreadAbortException) {
			throw;
		} catch (Exception ex) {
			throw new Pop3ConnectException(ex.ToString(), ex);
		}

		throw new Pop3ConnectException("Error connecting to " + Server);
	}

	private Pop3Message GetEmailMessage(int position)
	{
		var pop3Message = new Pop3Message() {InboxPosition = position};
		SendData("retr " + pop3Message.InboxPosition);
		// Receives in 256-byte pieces; the state object carries the buffer and the growing reply
		// text between callbacks.
		var pop3StateObject = new Pop3StateObject {Buffer = new byte[256], WorkSocket = ServerSocket};
		ResetEvent.Reset();
		_receiveException = null;
		ServerSocket.BeginReceive(pop3StateObject.Buffer, 0, pop3StateObject.Buffer.Length, SocketFlags.None,
			ReceiveCallback, pop3StateObject);
		// Waits in one-second slices, with no overall limit, until the callback signals completion
		// or failure.
		while (!ResetEvent.WaitOne(1000)) {
		}

		if (_receiveException != null) {
			throw _receiveException;
		}

		string data = pop3StateObject.Data;
		// Headers run until the first empty line. Splitting on CR and stripping LF turns each CRLF
		// line into one entry, and the body starts at the entry after the blank one.
		string[] responseLines = data.Split('\r');
		int bodyStartsAtIndex = 0;
		string multipartBoundary = string.Empty;
		for (int i = 0; i < responseLines.Length; ++i) {
			string line = responseLines[i].Replace("\n", string.Empty);
			if (string.IsNullOrEmpty(line)) {
				bodyStartsAtIndex = i + 1;
				break;
			}

			if (Regex.Match(line, "^From:.*$").Success) {
				pop3Message.From = Pop3Parse.From(line);
			} else if (Regex.Match(line, "^To:.*$").Success) {
				pop3Message.To = Pop3Parse.To(line);
			} else if (Regex.Match(line, "^Subject:.*$").Success) {
				pop3Message.Subject = Pop3Parse.Subject(line);
			} else if (Regex.Match(line, "^Content-Type:.*$").Success) {
				pop3Message.ContentType = Pop3Parse.ContentType(line).Trim();
				pop3Message.IsMultipart = Pop3Parse.IsMultipart(pop3Message.ContentType);
				if (pop3Message.IsMultipart) {
					// A Content-Type ending with ';' puts the boundary on the next line, so that
					// line is consumed here and the loop skips it.
					if (pop3Message.ContentType.EndsWithOrdinal(';')) {
						++i;
						multipartBoundary =
							Pop3Parse.MultipartBoundary(responseLines[i].Replace("\n", string.Empty));
					} else {
						multipartBoundary = Pop3Parse.MultipartBoundary(pop3Message.ContentType);
					}
				}
			}
		}

		var messageComponents = new Pop3MessageComponents(responseLines, bodyStartsAtIndex,
			string.IsNullOrEmpty(multipartBoundary) ? null : multipartBoundary, pop3Message.ContentType);
		IEnumerator componentEnumerator = messageComponents.ComponentEnumerator;
		while (componentEnumerator.MoveNext()) {
			var component = (Pop3Component) componentEnumerator.Current;
			pop3Message.Components.Add(component);
			// If several components are body parts, the last one becomes Body.
			if (component.IsBody) {
				pop3Message.Body = component.Data;
			}
		}

		return pop3Message;
	}

	/// <summary>
	/// Checks the settings before opening the socket. It then requires a reply starting with +OK to
	/// the greeting, to USER and to PASS, in that order; any other reply aborts with
	/// Pop3ReceiveException.
	/// </summary>
	private void OpenEmail()
	{
		if (string.IsNullOrEmpty(Server)) {
			throw new Pop3ConnectException("The server was not specified so a connection could not be made.");
		}

		if (string.IsNullOrEmpty(Email)) {
			throw new Pop3ConnectException("The email was not specified so a connection could not be made.");
		}

		if (string.IsNullOrEmpty(EmailPassword)) {
			throw new Pop3ConnectException(
				"The email password was not specified so a connection could not be made.");
		}

		InitializeSocket();
		string message = ReadData();
		if (message.Length < 3 || string.CompareOrdinal(message.Substring(0, 3), "+OK") != 0) {
			throw new Pop3ReceiveException(
				"An invalid message was received from the POP3 connection after the initial connection was made: " +
				message);
		}

		SendData("user " + Email);
		message = ReadData();
		if (message.Length < 3 || string.CompareOrdinal(message.Substring(0, 3), "+OK") != 0) {
			throw new Pop3ReceiveException(
				"An invalid message was received from the POP3 connection after submitting the email address: " +
				message);
		}

		SendData("pass " + EmailPassword);
		message = ReadData();
		if (message.Length < 3 || string.CompareOrdinal(message.Substring(0, 3), "+OK") != 0) {
			throw new Pop3ReceiveException(
				"An invalid message was received from the POP3 connection after submitting the email and the email password: " +
				message);
		}
	}

	/// <summary>
	/// Reads 32768-byte chunks and keeps reading only while a chunk fills the buffer, so a reply
	/// counts as complete at the first shorter receive. For example, 40000 bytes that are all
	/// available read as 32768 and then 7232. Bytes are decoded as ASCII.
	/// </summary>
	private string ReadData()
	{
		if (ServerSocket == null) {
			throw new Pop3ReceiveException(
				"The POP3 connection to the server socket does not exist and cannot be read.");
		}

		byte[] buffer;
		string str;
		try {
			buffer = new byte[32768];
			using (var memoryStream = new MemoryStream()) {
				int num;
				do {
					num = ServerSocket.Receive(buffer, buffer.Length, SocketFlags.None);
					memoryStream.Write(buffer, 0, num);
				} while (num > 0 && num >= buffer.Length);

				buffer = memoryStream.ToArray();
				str = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
			}
		} catch (ThreadAbortException) {
			throw;
		} catch (Exception ex) {
			throw new Pop3ReceiveException(
				"There was a problem receiving the data from the POP3 connection: " + ex.Message, ex);
		}

		return str;
	}

	/// <summary>
	/// Appends each chunk as ASCII text and starts another receive until the text ends with the
	/// POP3 multi-line terminator CRLF.CRLF. A zero-byte receive means the server closed the
	/// connection. In that case, and on any error, the exception is stored before the event is set,
	/// so the waiting thread sees it.
	/// </summary>
	private void ReceiveCallback(IAsyncResult ar)
	{
		try {
			var asyncState = (Pop3StateObject) ar.AsyncState;
			Socket workSocket = asyncState.WorkSocket;
			int count = workSocket.EndReceive(ar);
			if (count > 0) {
				asyncState.Data += Encoding.ASCII.GetString(asyncState.Buffer, 0, count);
				if (!asyncState.Data.EndsWithOrdinal("\r\n.\r\n")) {
					ServerSocket.BeginReceive(asyncState.Buffer, 0, asyncState.Buffer.Length, SocketFlags.None,
						ReceiveCallback, asyncState);
				} else {
					ResetEvent.Set();
				}
			} else {
				_receiveException = new Pop3ReceiveException(
					"The POP3 connection was closed before the message was received.");
				ResetEvent.Set();
			}
		} catch (ThreadAbortException) {
			throw;
		} catch (Exception ex) {
			_receiveException = new Pop3ReceiveException("There was a ReceiveCallback error: " + ex, ex);
			ResetEvent.Set();
		}
	}

	/// <summary>
	/// Appends CRLF to every command and wraps send failures in Pop3SendException.
	/// </summary>
	private void SendData(string data)
	{
		if (ServerSocket == null) {
			throw new Pop3SendException(
				"The POP3 connection to the server socket does not exist and cannot send any data through it.");
		}

		try {
			byte[] bytes = Encoding.ASCII.GetBytes(data + "\r\n");
			ServerSocket.Send(bytes);
		} catch (ThreadAbortException) {
			throw;
		} catch (Exception ex) {
			throw new Pop3SendException("There was a problem sending the data through the POP3 connection: " + ex,
				ex);
		}
	}
}
