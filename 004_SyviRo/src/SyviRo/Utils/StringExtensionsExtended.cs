/*
 * Builds a "terminal/client/user" identifier for the current session. The one-argument overload
 * gathers the machine name, three environment variables and the current Windows identity, then
 * hands them with the command line to the six-argument overload, where directives in the command
 * line override the matching environment values.
 */
using System;
using System.Security.Principal;

namespace SyviRo.Utils
{
    public static class StringExtensionsExtended
    {

		public static string GetPCName(string commandLine)
		{
			return GetPCName(Environment.MachineName,  Environment.GetEnvironmentVariable("TALTATIA_TERMINAL_NAME") , Environment.GetEnvironmentVariable("TALTATIA_TERMINAL_CLIENTNAME"),  Environment.GetEnvironmentVariable("CLIENTNAME"), WindowsIdentity.GetCurrent().Name, commandLine);   
		}


		//DONT CHANGE FORMAT OF PCNAME
		public static string GetPCName(string machineName, string termNameVar, string termClientNameVar, string clientNameVar, string windowsIdentityName, string commandLine)
		{
			// Null inputs are normalised first, so every later string call is safe.
			if (commandLine == null) commandLine = "";
			if (machineName == null) machineName = "null";
			if (termNameVar == null) termNameVar = "";
			if (termClientNameVar == null) termClientNameVar = "";
			if (clientNameVar == null) clientNameVar = "";
			if (windowsIdentityName == null) windowsIdentityName = "null";

			string termName = commandLine.GetDirective("TALTATIA_TERMINAL_NAME", StringComparison.Ordinal);
			if (string.IsNullOrEmpty(termName)) termName = termNameVar;

			string termClientName = commandLine.GetDirective("TALTATIA_TERMINAL_CLIENTNAME", StringComparison.Ordinal);
			if (string.IsNullOrEmpty(termClientName)) termClientName = termClientNameVar;

			// A terminal client name of exactly "0" forces the client part to "none", overriding
			// CLIENTNAME.
			if (!string.IsNullOrEmpty(termClientName) && termClientName.Equals("0", StringComparison.Ordinal))
				clientNameVar = "none";
        
			if (string.IsNullOrEmpty(termName))
				termName = machineName;

			return $"{termName}/{(string.IsNullOrEmpty(clientNameVar) ? "console" : clientNameVar)}/{windowsIdentityName}";
		}
    }
}
