/*
 * Names the files of the communication-service update package and recognises the capability token
 * in message info strings. The package list has seven files; the required list drops the
 * ServiceController assembly and the exe.config, leaving five. Only the service executable, the
 * service assembly and the CommunicationCore assembly need a version match. All name and token
 * checks ignore case.
 */
using System;
using System.Collections.Generic;

namespace SyviRo.Loader.CommunicationCore
{
	public static class CommunicationServiceUpdatePackage
	{
		public const string CapabilityToken = "CommunicationServicePackageV1";
		/// <summary>
		/// Because the request string contains the token itself, both IsPackageRequested and
		/// IsPackageResponse return true for it as well as for ResponseMessageInfo.
		/// </summary>
		public const string RequestMessageInfo = "2|" + CapabilityToken;
		public const string ResponseMessageInfo = CapabilityToken;

		public const string ServiceExecutableName = "SyviRo.Loader.CommunicationService.exe";
		public const string ServiceAssemblyName = "SyviRo.Loader.CommunicationService.dll";
		public const string CommunicationCoreAssemblyName = "SyviRo.Loader.CommunicationCore.dll";
		public const string ServiceControllerAssemblyName = "System.ServiceProcess.ServiceController.dll";
		public const string DepsJsonName = "SyviRo.Loader.CommunicationService.deps.json";
		public const string RuntimeConfigJsonName = "SyviRo.Loader.CommunicationService.runtimeconfig.json";
		public const string ExeConfigName = "SyviRo.Loader.CommunicationService.exe.config";

		/// <summary>
		/// The names here and in IsPackageFileName are kept as two separate lists, so adding a file
		/// means changing both.
		/// </summary>
		public static IEnumerable<string> GetPackageFileNames()
		{
			yield return ServiceExecutableName;
			yield return ServiceAssemblyName;
			yield return CommunicationCoreAssemblyName;
			yield return ServiceControllerAssemblyName;
			yield return DepsJsonName;
			yield return RuntimeConfigJsonName;
			yield return ExeConfigName;
		}

		/// <summary>
		/// Mirrors IsRequiredFileName, which checks the same five names and must stay in sync with
		/// this list.
		/// </summary>
		public static IEnumerable<string> GetRequiredFileNames()
		{
			yield return ServiceExecutableName;
			yield return ServiceAssemblyName;
			yield return CommunicationCoreAssemblyName;
			yield return DepsJsonName;
			yield return RuntimeConfigJsonName;
		}

		public static bool IsPackageRequested(string messageInfo)
		{
			return ContainsCapabilityToken(messageInfo);
		}

		public static bool IsPackageResponse(string messageInfo)
		{
			return ContainsCapabilityToken(messageInfo);
		}

		public static bool IsPackageFileName(string fileName)
		{
			return String.Equals(fileName, ServiceExecutableName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, ServiceAssemblyName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, CommunicationCoreAssemblyName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, ServiceControllerAssemblyName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, DepsJsonName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, RuntimeConfigJsonName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, ExeConfigName, StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsRequiredFileName(string fileName)
		{
			return String.Equals(fileName, ServiceExecutableName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, ServiceAssemblyName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, CommunicationCoreAssemblyName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, DepsJsonName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, RuntimeConfigJsonName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Only the three SyviRo binaries must match versions. Name checks ignore case, so
		/// "SYVIRO.LOADER.COMMUNICATIONCORE.DLL" matches.
		/// </summary>
		public static bool RequiresVersionMatch(string fileName)
		{
			return String.Equals(fileName, ServiceExecutableName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, ServiceAssemblyName, StringComparison.OrdinalIgnoreCase)
				|| String.Equals(fileName, CommunicationCoreAssemblyName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A substring search, so "2|communicationservicepackagev1" and any longer text containing
		/// the token also match; null, empty or whitespace input returns false.
		/// </summary>
		private static bool ContainsCapabilityToken(string messageInfo)
		{
			return !String.IsNullOrWhiteSpace(messageInfo)
				&& messageInfo.IndexOf(CapabilityToken, StringComparison.OrdinalIgnoreCase) >= 0;
		}
	}
}
