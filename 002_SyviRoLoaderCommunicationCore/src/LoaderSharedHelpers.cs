/*
 * Looks for files that a client version needs in other installed versions or in a shared vendor
 * store, so they can be hard-linked or copied into place. It also forwards downloads and server
 * connections to the communication layer. TryFindInPrevVersion normalizes the relative path,
 * resolves the vendor name and folder, then routes to one of two searches. The ChecksumFile
 * dictionary is keyed by version: CheckFileCrc with remove:false probes other versions, and
 * remove:true is called only on the current version after the file is in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SyviRo.Loader.CommunicationCore.Tcp.Client;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationCore;

public static class LoaderSharedHelpers
{
	public class ClassStartStopwatch
	{
		[TaltatiaStaticConstantOK]
		public static readonly Stopwatch StartStopwatch = Stopwatch.StartNew();

		public static void Init()
		{
			StartStopwatch.Restart();
		}
	}

	public static LoaderCommunicationTcpClient ConnectTcpServer(LoaderCore.ServerAddress serverAddress)
	{
		// The contract is initialized before return, so callers never receive a client that
		// skipped that step.
		ITaltatiaEndpoint endpoint = TaltatiaTcpClientManager.GetEndpoint(serverAddress, 6);
		LoaderCommunicationTcpClient loaderCommunicationTcpClient = new LoaderCommunicationTcpClient(endpoint, serverAddress);
		loaderCommunicationTcpClient.InitializeContract();
		return loaderCommunicationTcpClient;
	}

	public static bool TryFindInPrevVersion(string userFolderPathClient, Dictionary<string, ChecksumFile> checksumFiles, string clientVersion, string fileRelativePath, string crc)
	{
		return TryFindInPrevVersion(userFolderPathClient, checksumFiles, clientVersion, fileRelativePath, crc, null);
	}

	/// <summary>
	/// Any exception in path handling or linking is swallowed and reported as false, so the caller
	/// sees a failed lookup instead of an error.
	/// </summary>
	public static bool TryFindInPrevVersion(string userFolderPathClient, Dictionary<string, ChecksumFile> checksumFiles, string clientVersion, string fileRelativePath, string crc, string? vendorFolder)
	{
		try
		{
			// A leading "Client" path part is stripped before any path is built, and vendorFolder
			// falls back to one derived from the file name.
			if (fileRelativePath.StartsWith("Client"))
			{
				fileRelativePath = VendorDetection.RemoveFirstPathPart(fileRelativePath);
			}
			string fileName = Path.GetFileName(fileRelativePath);
			string vendorName = VendorDetection.GetVendorName(fileName);
			if (string.IsNullOrEmpty(vendorFolder))
			{
				vendorFolder = VendorDetection.GetVendorFolder(fileName, null);
			}

			return TryFindInPrevVersionWithVendorStructure(userFolderPathClient, checksumFiles, clientVersion, fileRelativePath, crc, vendorFolder, fileName, vendorName);
		}
		catch
		{
		}
		return false;
	}

	private static bool TryFindInPrevVersionWithVendorStructure(string userFolderPathClient, Dictionary<string, ChecksumFile> checksumFiles, string clientVersion, string fileRelativePath, string crc, string vendorFolder, string fileName, string vendorName)
	{
		if (VendorRegistry.SyviRo(vendorName))
		{
			return TryFindTaltatiaFileInPrevVersions(userFolderPathClient, checksumFiles, clientVersion, fileRelativePath, crc);
		}
		return TryFindVendorFileInPrevVersions(userFolderPathClient, checksumFiles, clientVersion, fileRelativePath, crc, vendorFolder);
	}

	private static bool TryFindTaltatiaFileInPrevVersions(string userFolderPathClient, Dictionary<string, ChecksumFile> checksumFiles, string clientVersion, string fileRelativePath, string crc)
	{
		string filePathName = Path.Combine(userFolderPathClient, clientVersion, fileRelativePath);
		foreach (string key in checksumFiles.Keys)
		{
			if (!key.Equals(clientVersion, StringComparison.OrdinalIgnoreCase) && checksumFiles[key].CheckFileCrc(fileRelativePath, crc, remove: false))
			{
				string text = Path.Combine(userFolderPathClient, key, fileRelativePath);
				if (File.Exists(text))
				{
					string directoryName = Path.GetDirectoryName(filePathName);
					if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
					{
						Directory.CreateDirectory(directoryName);
					}
					if (HardLinkHelper.CreateHardLinkOrCopy(filePathName, text, out var _))
					{
						// Without a ChecksumFile for the current version, the link alone counts as
						// success.
						if (checksumFiles.TryGetValue(clientVersion, out var value))
						{
							return value.CheckFileCrc(fileRelativePath, crc, remove: true);
						}
						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Checks the shared vendor store first, and a store copy whose MD5 matches crc (compared
	/// case-insensitively) is linked straight into the version folder. A mismatched or unhashable
	/// store copy is deleted, and previous versions are then searched. A hit there is linked into
	/// the store first and then from the store into the version folder, so the store is refilled.
	/// </summary>
	private static bool TryFindVendorFileInPrevVersions(string userFolderPathClient, Dictionary<string, ChecksumFile> checksumFiles, string clientVersion, string fileRelativePath, string crc, string vendorFolder)
	{
		string updaterStoreRoot = ClientHelper.GetVendorStorageRootForClientRoot(userFolderPathClient, true);
		string networkMirror = Path.Combine(updaterStoreRoot, vendorFolder, fileRelativePath);
		string sidebySidePath = Path.Combine(userFolderPathClient, clientVersion, fileRelativePath);
		if (File.Exists(networkMirror))
		{

			if (ClientHelper.TryGetFilesMD5Hash(networkMirror, out string md) && string.Equals(md, crc, StringComparison.OrdinalIgnoreCase))
			{
				EnsureDirectoryExists(sidebySidePath);
				if (!HardLinkHelper.CreateHardLinkOrCopy(sidebySidePath, networkMirror, out var _))
				{
					return false;
				}
				return !checksumFiles.TryGetValue(clientVersion, out var cfSer) || cfSer.CheckFileCrc(fileRelativePath, crc, remove: true);
			}
			TryDeleteFile(networkMirror);
		}
		foreach (string key in checksumFiles.Keys)
		{
			if (!key.Equals(clientVersion, StringComparison.OrdinalIgnoreCase) && checksumFiles[key].CheckFileCrc(fileRelativePath, crc, remove: false))
			{
				string text = Path.Combine(userFolderPathClient, key, fileRelativePath);
				if (File.Exists(text))
				{
					EnsureDirectoryExists(networkMirror);
					// If filling the store fails, the loop tries the next version.
					if (HardLinkHelper.CreateHardLinkOrCopy(networkMirror, text, out var _))
					{
						EnsureDirectoryExists(sidebySidePath);
						// If this second link fails, false is returned; otherwise the size check below
						// decides the outcome.
						if (!HardLinkHelper.CreateHardLinkOrCopy(sidebySidePath, networkMirror, out var _))
						{
							return false;
						}
						if (checksumFiles.TryGetValue(clientVersion, out var value))
						{
							return value.CheckFileCrc(fileRelativePath, crc, remove: true);
						}
						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Takes a file path, not a directory, and creates its parent folder when it is missing.
	/// </summary>
	private static void EnsureDirectoryExists(string filePath)
	{
		string directoryName = Path.GetDirectoryName(filePath);
		if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
		{
			Directory.CreateDirectory(directoryName);
		}
	}

	private static void TryDeleteFile(string filePath)
	{
		try
		{
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Wraps the raw TCP client in TcpClientCompatibilityWrapper and forwards every argument
	/// unchanged to the same download call the interface overload uses.
	/// </summary>
	public static void DownloadFile(LoaderCommunicationTcpClient tcpLoaderClient, string filePath, string filePathName, ChecksumFile checksumFile, string fileRelativePath, ClientFileInfo cfi, long totalFileSizes, long downloadFileSizes, Action<long, long, string> redrawAction)
	{
		LoaderCore.TcpClientCompatibilityWrapper communicationService = new LoaderCore.TcpClientCompatibilityWrapper(tcpLoaderClient, null);
		communicationService.DownloadFile(filePath, filePathName, checksumFile, fileRelativePath, cfi, totalFileSizes, downloadFileSizes, redrawAction);
	}

	public static void DownloadFile(LoaderCore.ICommunicationService communicationService, string filePath, string filePathName, ChecksumFile checksumFile, string fileRelativePath, ClientFileInfo cfi, long totalFileSizes, long downloadFileSizes, Action<long, long, string> redrawAction)
	{
		communicationService.DownloadFile(filePath, filePathName, checksumFile, fileRelativePath, cfi, totalFileSizes, downloadFileSizes, redrawAction);
	}
}
