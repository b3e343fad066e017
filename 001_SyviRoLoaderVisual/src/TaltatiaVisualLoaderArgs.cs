/*
 * Starts a versioned WPF client from a local folder. Run receives the connection data directly,
 * and RunFromCommunicationServiceSession receives it as JSON over a session. PostRun shows a
 * splash screen and moves the work onto a background STA thread. That thread syncs files through
 * the communication service, then preloads the client's assemblies in the order given by
 * AssemblyLoadOrder.xml or by a walk of the metadata dependencies, checking public key tokens and
 * signatures on the way. Finally it creates the starter type by name and calls Start on the UI
 * dispatcher. An AssemblyResolve handler maps later requests into the resolved version folder,
 * relying on resolvedClientVersionDir being set before startClient runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Json;
using System.Xml;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using System.Runtime.Loader;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Runtime.InteropServices;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.Visual
{
    public class TaltatiaVisualLoaderArgs : IVisualLoaderArgs, IVisualLoaderSessionEntryPoint
    {
        /// <summary>
        /// Holds a stopwatch that starts when this nested type is first touched. Init restarts it,
        /// and the outer static constructor calls Init, so the elapsed time counts from the first
        /// use of the outer class.
        /// </summary>
        public class ClassStartStopwatch
        {
            [TaltatiaStaticConstantOK]
            public static readonly Stopwatch StartStopwatch = Stopwatch.StartNew();
            public static void Init()
            {
                StartStopwatch.Restart();
            }
        }

        object md5Lock = new object();
        /// <summary>
        /// Set by ClientStarting and cleared by ClientStarted. MainWindow_Closed shuts the
        /// application down only while this flag is true, so closing the window during startup ends
        /// the process instead of leaving a half-started client.
        /// </summary>
        private bool isClientStarting = false;
        /// <summary>
        /// Created in PostRun on the UI thread. Every progress update from the background thread
        /// reaches it through Application.Current.Dispatcher.Invoke, never by direct access.
        /// </summary>
        private SplashControl scc;
        private ICommunicationService communicationService;
        private string clientVersion;
        /// <summary>
        /// Assigned in PostRunThread after the runtime-specific subfolder is chosen, before
        /// startClient hooks the resolver. CurrentDomain_AssemblyResolve recomputes it from
        /// clientVersion only while it is still blank.
        /// </summary>
        private string resolvedClientVersionDir;
        /// <summary>
        /// Simple names that CurrentDomain_AssemblyResolve has handled while the splash exists,
        /// whether or not they resolved.
        /// </summary>
        List<string> AssembliesLoaded = new List<string>();
        /// <summary>
        /// Simple names whose resolution threw once. Later requests for the same name return null
        /// at once, without touching the disk.
        /// </summary>
        List<string> AssembliesNotFound = new List<string>();
        /// <summary>
        /// Incremented once per successfully loaded list entry and used as the numerator of the
        /// splash percentage. Entries that are skipped or fail do not count.
        /// </summary>
        private int assemblyCount;
        private ServerAddress serverAddress;
        private LoaderCommData dataFromClient;
        private LoaderCommData dataFromServer;
        /// <summary>
        /// Decoded start arguments produced by PrepareStartArgs. a_Startup_New reads them for
        /// PostRun, and they are later handed to the client starter.
        /// </summary>
        private String[] args;

        static TaltatiaVisualLoaderArgs()
        {
            ClassStartStopwatch.Init();
        }

        /// <summary>
        /// Returns a message id that is the same in every process that registers the same string,
        /// so the window that receives the message in PostRun can recognise it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Loads each listed assembly from dir in list order and returns the one whose Location
        /// equals executingAssPath. An entry is skipped when its file is missing, its token check
        /// fails or its image is incompatible. For example, with 4 entries of which 3 load, the
        /// splash shows 25, 50 and 75 percent. The method throws when the entry assembly never
        /// matched, and any ApplicationException raised by the token check propagates out and
        /// aborts the whole preload.
        /// </summary>
        private System.Reflection.Assembly loadDependentAssemblyList(List<string> assNames, string dir, string executingAssPath)
        {
            Assembly res = null;
            foreach (string assCheck in assNames)
            {
                AssemblyName assCheckName = new AssemblyName(assCheck);
                string assFilePathName = Path.Combine(dir, new AssemblyName(assCheck).Name + ".dll");
                if (File.Exists(assFilePathName))
                {
                    // The expected token comes from the list entry's display name. A false result
                    // skips the entry silently, while an invalid signature throws out of the loop.
                    if(compareAssembliesTolkenKey(assFilePathName, assCheckName))
                    {
                        try
                        {
                            Assembly assembly = GetOrLoadClientAssembly(assFilePathName);
                            // This is an ordinal string comparison with the path that Location
                            // reports, so the entry assembly is recognised only when both strings
                            // have the same form.
                            if (assembly.Location == executingAssPath)
                            {
                                res = assembly;
                            }
                        }
                        catch (BadImageFormatException bex)
                        {
                            WindowsLog.WriteClientWindowsApplicationLog(
                                string.Format(
                                    "Skipping incompatible assembly '{0}': {1}",
                                    assCheckName.Name,
                                    bex.Message),
                                System.Diagnostics.EventLogEntryType.Warning,
                                1112);
                            // Incompatible images skip both the counter and the progress update
                            // below.
                            continue;
                        }

                        assemblyCount++;
                        // Invoke is synchronous, so this thread waits until the splash has drawn.
                        // With 10 entries, the third loaded entry reports 3 * 100.0 / 10 = 30.
                        Application.Current.Dispatcher.Invoke((Action)(() => scc.Progress2(assemblyCount * 100.0 / assNames.Count, new AssemblyName(assCheck).Name + ".dll")), DispatcherPriority.Render);
                    }
                }
            }
            // Reached when the entry assembly was missing from the list, its file did not exist,
            // its token check failed or it loaded from a different location.
            if (res == null)
            {
                throw new ApplicationException(
                    string.Format(
                        "loadDependentAssemblyList failed: AssemblyLoadOrderXmlEntries={0} dir={1} executingAssPath={2}",
                        assNames.Count,
                        Path.GetDirectoryName(executingAssPath),
                        executingAssPath));
            }
            return res;
        }

        /// <summary>
        /// Returns false only when the path is blank or the file does not exist, and the caller
        /// then uses the metadata fallback. An existing file with no /Root/Assembly nodes, or with
        /// a node lacking a non-blank Name attribute, throws instead. The expected shape is
        /// &lt;Root&gt;&lt;Assembly Name="display name"/&gt;...&lt;/Root&gt;, with entries kept in
        /// document order.
        /// </summary>
        private static bool TryReadAssemblyLoadOrderXml(string assemblyLoadOrderXmlPath, out List<string> assemblyNames)
        {
            assemblyNames = new List<string>();
            if (string.IsNullOrWhiteSpace(assemblyLoadOrderXmlPath) || !File.Exists(assemblyLoadOrderXmlPath))
            {
                return false;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(assemblyLoadOrderXmlPath);
            // The path is absolute, so the document element must be named Root. Assembly elements
            // nested deeper are ignored.
            XmlNodeList assemblyNodes = doc.SelectNodes("/Root/Assembly");
            if (assemblyNodes == null || assemblyNodes.Count == 0)
            {
                throw new ApplicationException("AssemblyLoadOrder.xml is invalid.");
            }

            foreach (XmlNode node in assemblyNodes)
            {
                string candidate = node?.Attributes?["Name"]?.Value?.Trim();
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    throw new ApplicationException("AssemblyLoadOrder.xml is invalid.");
                }

                assemblyNames.Add(candidate);
            }

            // At this point every node has added one name and there is at least one node, so this
            // returns true.
            return assemblyNames.Count > 0;
        }

        /// <summary>
        /// Builds a preload order by walking references depth-first from the entry assembly,
        /// putting each assembly after its dependencies. For example, if A references B and
        /// System.Runtime, and B references C, and only A, B and C exist in the folder, the result
        /// is C, B, A. System.Runtime is dropped because its file is absent. Blank inputs return an
        /// empty list, and the caller treats an empty list as fatal.
        /// </summary>
        internal static List<string> BuildMetadataFallbackAssemblyLoadOrder(string clientVersionDir, string entryAssemblyFilePathName)
        {
            List<string> orderedAssemblies = new List<string>();
            if (string.IsNullOrWhiteSpace(clientVersionDir) || string.IsNullOrWhiteSpace(entryAssemblyFilePathName))
            {
                return orderedAssemblies;
            }

            // The comparison ignores case because Windows paths do. The set also stops reference
            // cycles, since each file is visited at most once.
            HashSet<string> visitedAssemblyPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AppendMetadataFallbackAssembly(clientVersionDir, entryAssemblyFilePathName, visitedAssemblyPaths, orderedAssemblies);
            return orderedAssemblies;
        }

        /// <summary>
        /// Recursive step: it adds the children first, then this file's full display name, which
        /// gives post-order.
        /// </summary>
        private static void AppendMetadataFallbackAssembly(
            string clientVersionDir,
            string assemblyFilePathName,
            HashSet<string> visitedAssemblyPaths,
            List<string> assemblyNames)
        {
            if (string.IsNullOrWhiteSpace(clientVersionDir) || string.IsNullOrWhiteSpace(assemblyFilePathName))
            {
                return;
            }

            string fullPath = Path.GetFullPath(assemblyFilePathName);
            // Add returns false for a path already visited, which removes duplicates and ends
            // cycles. Files that are absent from the folder, such as runtime references, are
            // dropped here.
            if (!File.Exists(fullPath) || !visitedAssemblyPaths.Add(fullPath))
            {
                return;
            }

            foreach (string referencedSimpleName in ReadReferencedAssemblySimpleNames(fullPath))
            {
                string referencedPath = Path.Combine(clientVersionDir, referencedSimpleName + ".dll");
                // References are looked up only in clientVersionDir, never in a runtime-specific
                // or culture subfolder.
                AppendMetadataFallbackAssembly(clientVersionDir, referencedPath, visitedAssemblyPaths, assemblyNames);
            }

            // The full display name includes the public key token. loadDependentAssemblyList later
            // uses it as the expected token, so in the fallback path the token check compares a
            // file with itself.
            AssemblyName assemblyName = AssemblyName.GetAssemblyName(fullPath);
            assemblyNames.Add(assemblyName.FullName);
        }

        /// <summary>
        /// An iterator, so the file opens when enumeration starts and closes when it ends. During
        /// the recursive walk each ancestor's stream stays open while its children are visited.
        /// </summary>
        private static IEnumerable<string> ReadReferencedAssemblySimpleNames(string assemblyFilePathName)
        {
            using (FileStream stream = File.OpenRead(assemblyFilePathName))
            using (PEReader peReader = new PEReader(stream))
            {
                // Native PE files and non-PE content that PEReader accepts have no metadata and
                // yield no names.
                if (!peReader.HasMetadata)
                {
                    yield break;
                }

                System.Reflection.Metadata.MetadataReader metadataReader = peReader.GetMetadataReader();
                foreach (System.Reflection.Metadata.AssemblyReferenceHandle assemblyReferenceHandle in metadataReader.AssemblyReferences)
                {
                    System.Reflection.Metadata.AssemblyReference assemblyReference = metadataReader.GetAssemblyReference(assemblyReferenceHandle);
                    string simpleName = metadataReader.GetString(assemblyReference.Name);
                    if (!string.IsNullOrWhiteSpace(simpleName))
                    {
                        yield return simpleName;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the file is missing. When assCheckName is given, it first requires
        /// the expected and actual public key tokens to match as lowercase hex. For .NETCoreApp
        /// targets it then only requires a non-empty token. For other targets it runs
        /// StrongNameVerification.Verify: it returns true for the two listed tokens, returns false
        /// if anything throws, throws if verification fails, and otherwise returns true. The
        /// resolver passes null for assCheckName, which skips the token comparison.
        /// </summary>
        private static bool compareAssembliesTolkenKey(string assemblyFilePathName, AssemblyName assCheckName)
        {
            AssemblyName exeAssName = null;
            /*
             * Check: assCheck fullname with local versioned dll
             */
            if (!string.IsNullOrEmpty(assemblyFilePathName) && File.Exists(assemblyFilePathName))
            {
                try
                {
                    // This reads the name from the file without loading it. A corrupt or
                    // unreadable file ends the check with ApplicationException, not false.
                    exeAssName = AssemblyName.GetAssemblyName(assemblyFilePathName);
                }
                catch (Exception xce)
                {
                    throw new ApplicationException(string.Format("Assembly [{0}] is not valid." +
                        "Loading error [{1}] May be assembly has been changed after signing.",
                                         Path.GetFileName(assemblyFilePathName), xce.Message));
                }
            }
            if (assCheckName != null && !string.IsNullOrEmpty(assemblyFilePathName) && File.Exists(assemblyFilePathName))
            {
                // Each byte becomes two lowercase hex digits, so {0x0a, 0xff} becomes "0aff". An
                // empty token becomes "", which matches only another empty token.
                string keyExpected = string.Concat(assCheckName.GetPublicKeyToken().Select(i => i.ToString("x2")));
                string keyActual = "";
                keyActual = string.Concat(exeAssName.GetPublicKeyToken().Select(i => i.ToString("x2")));
                if (!string.Equals(keyExpected, keyActual, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            /*
             * Check: local versioned dll strong signature 
             */
            if (exeAssName != null)
            {
                // For .NETCoreApp targets no signature is verified here. Any non-empty token on
                // the file passes.
                if (TargetsDotNetCoreApp(assemblyFilePathName))
                {
                    return HasStrongNameToken(exeAssName);
                }

                bool isLocalAppStrongSigned;
                try
                {
                    // The two token checks below run only if Verify returns without throwing. When
                    // either token matches, the method returns true whatever Verify reported.
                    isLocalAppStrongSigned = StrongNameVerification.Verify(assemblyFilePathName);

                    if (CheckToken(exeAssName, MicrosoftClrPublicKeyToken) ||
                        CheckToken(exeAssName, MicrosoftFxPublicKeyToken))
                    {
                        return true;
                    }
                }
                catch
                {
                    // An exception from Verify or CheckToken yields false, so the caller skips
                    // this entry rather than aborting.
                    return false;
                }

                // A file that reaches this point and fails verification aborts the whole load with
                // an exception, not a skip.
                if (!isLocalAppStrongSigned)
                {
                    throw new ApplicationException(string.Format("Assembly [{0}] is not valid " +
                        "and StrongNameSignatureVerification return false. May be assembly has been changed after signing.",
                                          Path.GetFileName(assemblyFilePathName)));
                }

                return isLocalAppStrongSigned;
            }
            /*
             * All check fail
             */
            return false;
        }

        /// <summary>
        /// True when the name carries at least one token byte. Null and empty tokens both count as
        /// unsigned.
        /// </summary>
        private static bool HasStrongNameToken(AssemblyName assemblyName)
        {
            byte[] token = assemblyName?.GetPublicKeyToken();
            return token != null && token.Length > 0;
        }

        /// <summary>
        /// ".NETCoreApp,Version=v8.0" passes and ".NETFramework,Version=v4.8" does not. A missing
        /// attribute gives null, which also counts as not .NETCoreApp.
        /// </summary>
        private static bool TargetsDotNetCoreApp(string assemblyFilePathName)
        {
            string moniker = TryReadTargetFrameworkMoniker(assemblyFilePathName);
            return !string.IsNullOrWhiteSpace(moniker)
                && moniker.StartsWith(".NETCoreApp,", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads TargetFrameworkAttribute's constructor string from the assembly-level attributes
        /// through System.Reflection.Metadata, without loading the assembly. A missing file, a
        /// missing attribute or any read error gives null.
        /// </summary>
        private static string TryReadTargetFrameworkMoniker(string assemblyFilePathName)
        {
            if (string.IsNullOrWhiteSpace(assemblyFilePathName) || !File.Exists(assemblyFilePathName))
            {
                return null;
            }

            try
            {
                using (FileStream stream = File.OpenRead(assemblyFilePathName))
                using (PEReader peReader = new PEReader(stream))
                {
                    if (!peReader.HasMetadata)
                    {
                        return null;
                    }

                    System.Reflection.Metadata.MetadataReader metadataReader = peReader.GetMetadataReader();
                    System.Reflection.Metadata.AssemblyDefinition assemblyDefinition = metadataReader.GetAssemblyDefinition();
                    foreach (System.Reflection.Metadata.CustomAttributeHandle customAttributeHandle in assemblyDefinition.GetCustomAttributes())
                    {
                        System.Reflection.Metadata.CustomAttribute customAttribute = metadataReader.GetCustomAttribute(customAttributeHandle);
                        string attributeTypeName;
                        // Attributes whose constructor handle is neither a method definition nor a
                        // member reference, or whose parent is not a plain type, are skipped.
                        if (!TryGetAttributeTypeFullName(metadataReader, customAttribute.Constructor, out attributeTypeName))
                        {
                            continue;
                        }

                        if (!string.Equals(attributeTypeName, "System.Runtime.Versioning.TargetFrameworkAttribute", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        System.Reflection.Metadata.BlobReader blobReader = metadataReader.GetBlobReader(customAttribute.Value);
                        // A custom attribute blob begins with the 16-bit prolog 0x0001, followed
                        // by the fixed constructor arguments. Here the first argument is the
                        // framework name string.
                        ushort prolog = blobReader.ReadUInt16();
                        if (prolog != 0x0001)
                        {
                            return null;
                        }

                        // Returns at the first TargetFrameworkAttribute found, so only one is ever
                        // read.
                        return blobReader.ReadSerializedString();
                    }
                }
            }
            catch
            {
            }

            // Also reached when the assembly has no TargetFrameworkAttribute.
            return null;
        }

        /// <summary>
        /// Looks the starter up by its full name, case-sensitively and without throwing. When it is
        /// missing, this throws a diagnostic exception built from the file's metadata and from the
        /// preload list.
        /// </summary>
        private static Type ResolveClientStarterType(
            Assembly applicationAssembly,
            string clientVersionDir,
            List<string> preloadAssemblyNames)
        {
            Type clientStarterType = applicationAssembly.GetType("SyviRo.Client.Window.ClientStarter", false, false);
            if (clientStarterType != null)
            {
                return clientStarterType;
            }

            throw CreateClientStarterTypeUnavailableException(
                applicationAssembly,
                clientVersionDir,
                preloadAssemblyNames,
                "SyviRo.Client.Window.ClientStarter");
        }

        /// <summary>
        /// Builds one message naming the type and assembly path. It says whether the type exists in
        /// metadata, which tells a missing type apart from one that failed to load, then adds the
        /// target framework when it can be read. It lists up to 12 missing preload files; with 15
        /// missing, 12 are listed followed by " ...".
        /// </summary>
        private static ApplicationException CreateClientStarterTypeUnavailableException(
            Assembly applicationAssembly,
            string clientVersionDir,
            IEnumerable<string> preloadAssemblyNames,
            string expectedTypeName)
        {
            // A null assembly gives an empty path, and the metadata helpers return false or null
            // for it.
            string loaderAssemblyPath = applicationAssembly?.Location ?? string.Empty;
            bool typeExistsInMetadata = AssemblyDefinesType(loaderAssemblyPath, expectedTypeName);
            string targetFramework = TryReadTargetFrameworkMoniker(loaderAssemblyPath);
            List<string> missingPreloadFiles = GetMissingPreloadFiles(preloadAssemblyNames, clientVersionDir);

            StringBuilder builder = new StringBuilder();
            builder.AppendFormat(
                "Type '{0}' could not be resolved from assembly '{1}'.",
                expectedTypeName,
                loaderAssemblyPath);

            if (typeExistsInMetadata)
            {
                builder.Append(
                    " The type exists in assembly metadata, but runtime could not materialize it. This usually means a missing or incompatible dependency.");
            }
            else
            {
                builder.Append(" The type was not found in assembly metadata.");
            }

            if (!string.IsNullOrWhiteSpace(targetFramework))
            {
                builder.AppendFormat(" TargetFramework={0}.", targetFramework);
            }

            if (missingPreloadFiles.Count > 0)
            {
                builder.AppendFormat(
                    " Missing preload files in '{0}': {1}.",
                    clientVersionDir,
                    string.Join(", ", missingPreloadFiles.Take(12)));
                if (missingPreloadFiles.Count > 12)
                {
                    builder.Append(" ...");
                }
            }

            return new ApplicationException(builder.ToString());
        }

        /// <summary>
        /// Scans every type definition for an ordinal match on "Namespace.Name". Any read error
        /// gives false.
        /// </summary>
        private static bool AssemblyDefinesType(string assemblyFilePathName, string expectedTypeName)
        {
            if (string.IsNullOrWhiteSpace(assemblyFilePathName)
                || string.IsNullOrWhiteSpace(expectedTypeName)
                || !File.Exists(assemblyFilePathName))
            {
                return false;
            }

            try
            {
                using (FileStream stream = File.OpenRead(assemblyFilePathName))
                using (PEReader peReader = new PEReader(stream))
                {
                    if (!peReader.HasMetadata)
                    {
                        return false;
                    }

                    System.Reflection.Metadata.MetadataReader metadataReader = peReader.GetMetadataReader();
                    foreach (System.Reflection.Metadata.TypeDefinitionHandle typeHandle in metadataReader.TypeDefinitions)
                    {
                        System.Reflection.Metadata.TypeDefinition typeDefinition =
                            metadataReader.GetTypeDefinition(typeHandle);
                        // Nested types have an empty namespace, so they produce ".Name".
                        string candidate = string.Format(
                            "{0}.{1}",
                            metadataReader.GetString(typeDefinition.Namespace),
                            metadataReader.GetString(typeDefinition.Name));
                        if (string.Equals(candidate, expectedTypeName, StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns the file names, not the display names, of list entries with no matching .dll in
        /// clientVersionDir. Duplicates are removed ignoring case and the result is sorted, so "B,
        /// a, b" missing gives "a.dll, B.dll".
        /// </summary>
        private static List<string> GetMissingPreloadFiles(IEnumerable<string> preloadAssemblyNames, string clientVersionDir)
        {
            List<string> missingFiles = new List<string>();
            if (preloadAssemblyNames == null || string.IsNullOrWhiteSpace(clientVersionDir))
            {
                return missingFiles;
            }

            foreach (string assemblyName in preloadAssemblyNames)
            {
                if (string.IsNullOrWhiteSpace(assemblyName))
                {
                    continue;
                }

                string expectedFileName = new AssemblyName(assemblyName).Name + ".dll";
                string expectedPath = Path.Combine(clientVersionDir, expectedFileName);
                if (!File.Exists(expectedPath))
                {
                    missingFiles.Add(expectedFileName);
                }
            }

            return missingFiles
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// An attribute constructor is a MethodDefinition when the attribute type is defined in the
        /// same assembly, and a MemberReference when it comes from another assembly. Either way the
        /// declaring type is named, and any other kind gives false.
        /// </summary>
        private static bool TryGetAttributeTypeFullName(
            System.Reflection.Metadata.MetadataReader metadataReader,
            System.Reflection.Metadata.EntityHandle constructorHandle,
            out string attributeTypeName)
        {
            attributeTypeName = null;
            System.Reflection.Metadata.EntityHandle parentHandle;
            switch (constructorHandle.Kind)
            {
                case System.Reflection.Metadata.HandleKind.MethodDefinition:
                    System.Reflection.Metadata.MethodDefinitionHandle methodDefinitionHandle =
                        (System.Reflection.Metadata.MethodDefinitionHandle)constructorHandle;
                    parentHandle = metadataReader.GetMethodDefinition(methodDefinitionHandle).GetDeclaringType();
                    break;
                case System.Reflection.Metadata.HandleKind.MemberReference:
                    System.Reflection.Metadata.MemberReferenceHandle memberReferenceHandle =
                        (System.Reflection.Metadata.MemberReferenceHandle)constructorHandle;
                    // A member reference's Parent may also be a TypeSpecification or another
                    // non-type handle, and TryGetTypeFullName rejects those.
                    parentHandle = metadataReader.GetMemberReference(memberReferenceHandle).Parent;
                    break;
                default:
                    return false;
            }

            return TryGetTypeFullName(metadataReader, parentHandle, out attributeTypeName);
        }

        /// <summary>
        /// Produces "Namespace.Name" for type references and definitions only. Other handle kinds
        /// give false with a null name.
        /// </summary>
        private static bool TryGetTypeFullName(
            System.Reflection.Metadata.MetadataReader metadataReader,
            System.Reflection.Metadata.EntityHandle typeHandle,
            out string typeFullName)
        {
            typeFullName = null;
            switch (typeHandle.Kind)
            {
                case System.Reflection.Metadata.HandleKind.TypeReference:
                    System.Reflection.Metadata.TypeReferenceHandle typeReferenceHandle =
                        (System.Reflection.Metadata.TypeReferenceHandle)typeHandle;
                    System.Reflection.Metadata.TypeReference typeReference = metadataReader.GetTypeReference(typeReferenceHandle);
                    typeFullName = string.Format(
                        "{0}.{1}",
                        metadataReader.GetString(typeReference.Namespace),
                        metadataReader.GetString(typeReference.Name));
                    return true;
                case System.Reflection.Metadata.HandleKind.TypeDefinition:
                    System.Reflection.Metadata.TypeDefinitionHandle typeDefinitionHandle =
                        (System.Reflection.Metadata.TypeDefinitionHandle)typeHandle;
                    System.Reflection.Metadata.TypeDefinition typeDefinition =
                        metadataReader.GetTypeDefinition(typeDefinitionHandle);
                    typeFullName = string.Format(
                        "{0}.{1}",
                        metadataReader.GetString(typeDefinition.Namespace),
                        metadataReader.GetString(typeDefinition.Name));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resolves in three steps. First it reuses an assembly already loaded from exactly this
        /// full path. Next it reuses any assembly in the default load context with the same simple
        /// name, wherever that one was loaded from. Only then does it load the file into the
        /// default context. A result from the second step can have a Location different from the
        /// requested path.
        /// </summary>
        private static Assembly GetOrLoadClientAssembly(string assemblyFilePathName)
        {
            if (string.IsNullOrWhiteSpace(assemblyFilePathName))
            {
                throw new ArgumentException("Assembly path is required.", nameof(assemblyFilePathName));
            }

            string fullPath = Path.GetFullPath(assemblyFilePathName);
            // The simple name comes from the file name, not from the assembly's own name.
            string simpleName = Path.GetFileNameWithoutExtension(fullPath);

            Assembly loadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly =>
                {
                    if (!string.Equals(assembly.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    string location;
                    try
                    {
                        // If reading Location throws, that candidate is simply skipped.
                        location = assembly.Location;
                    }
                    catch
                    {
                        return false;
                    }

                    return !string.IsNullOrWhiteSpace(location)
                        && string.Equals(Path.GetFullPath(location), fullPath, StringComparison.OrdinalIgnoreCase);
                });
            if (loadedAssembly != null)
            {
                return loadedAssembly;
            }

            loadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly =>
                    string.Equals(assembly.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase) &&
                    ReferenceEquals(AssemblyLoadContext.GetLoadContext(assembly), AssemblyLoadContext.Default));
            if (loadedAssembly != null)
            {
                return loadedAssembly;
            }

            // LoadFromAssemblyPath needs an absolute path, which is why fullPath is used.
            return AssemblyLoadContext.Default.LoadFromAssemblyPath(fullPath);
        }

        /// <summary>
        /// Compares an assembly name's public key token byte by byte with expectedToken. A null
        /// argument throws. Lengths that differ give false, so an empty actual token never equals
        /// an 8-byte expected one.
        /// </summary>
        public static bool CheckToken(System.Reflection.AssemblyName assembly, byte[] expectedToken)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }
            if (expectedToken == null)
            {
                throw new ArgumentNullException(nameof(expectedToken));
            }

            try
            {
                byte[] actualToken = assembly.GetPublicKeyToken();

                // Check length of token
                if (actualToken.Length != expectedToken.Length)
                {
                    return false;
                }

                // Check if the token is equal to the expected token

                for (int i = 0; i < actualToken.Length; i++)
                {
                    if (actualToken[i] != expectedToken[i]) // If the bytes are not equal, the token is not the expected one
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }
        /// <summary>
        /// Token pro assembly microsoftu
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly byte[] MicrosoftClrPublicKeyToken = { 0xb7, 0x7a, 0x5c, 0x56, 0x19, 0x34, 0xe0, 0x89 };

        /// <summary>
        /// Token pro assembly microsoftu
        /// </summary>
        [TaltatiaStaticConstantOK]
        private static readonly byte[] MicrosoftFxPublicKeyToken = { 0xb0, 0x3f, 0x5f, 0x7f, 0x11, 0xd5, 0x0a, 0x3a };

        /// <summary>
        /// Takes an object and casts it to string, so a non-string argument throws
        /// InvalidCastException.
        /// </summary>
        internal void compileWithNgenObj(Object assemblyPath)
        {
            ClientHelper.CompileWithNgen((string)assemblyPath);
        }

        /// <summary>
        /// Only restores the arrow cursor that PostRun replaced with the wait cursor. The splash
        /// itself is not touched.
        /// </summary>
        void CloseSplash(object sender)
        {
            Mouse.OverrideCursor = Cursors.Arrow;
        }
        /// <summary>
        /// Hooked in startClient. It maps a requested simple name to a file in the resolved version
        /// folder, picking a culture subfolder for the listed resource assemblies. It runs the
        /// signature check with no expected token and loads through GetOrLoadClientAssembly. If
        /// that fails, it returns an already loaded assembly whose display string equals the
        /// request exactly, or null.
        /// </summary>
        System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string clientBinaryRootFolder = ClientHelper.GetClientBinaryRootFolderPath(false);
            string resolvedClientVersionDir = this.resolvedClientVersionDir;
            if (string.IsNullOrWhiteSpace(resolvedClientVersionDir))
            {
                // Used only when PostRunThread has not yet stored the folder; it recomputes the
                // same runtime-specific choice.
                resolvedClientVersionDir = ResolveClientRuntimeDirectory(Path.Combine(clientBinaryRootFolder, clientVersion));
            }
            string name = args.Name.Split(',')[0];
            if (AssembliesNotFound.Contains(name))
            {
                return null;
            }
            Assembly res = null;
            try
            {
                string path;
                // mscorlib requests get no path, so they can only be answered by the
                // loaded-assembly lookup at the end.
                if (name.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase))
                {
                    path = null;
                }
                else if ((name.IndexOf("SyviRo.Presentation.Resources.resources", StringComparison.OrdinalIgnoreCase) > -1) ||
                    (name.IndexOf("SyviRo.Presentation.Wpf.Controls.resources", StringComparison.OrdinalIgnoreCase) > -1) ||
                   name.StartsWith("DevExpress.XtraEditors.") && name.EndsWith(".resources"))
                {
                    // The culture is the UI culture of whichever thread raised the resolve event.
                    // For "en" the file is in the folder root. For "cs", "Foo.resources" is looked
                    // up in <dir>\cs\Foo.resources.dll.
                    string lang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                    if (lang == "en")
                    {
                        path = Path.Combine(resolvedClientVersionDir, name + ".dll");
                    }
                    else
                    {
                        path = Path.Combine(resolvedClientVersionDir, lang, name + ".dll");
                    }
                }
                else if (name.StartsWith("DevExpress.") && name.EndsWith(".resources"))
                {
                    string lang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                    if (lang == "en")
                    {
                        path = Path.Combine(resolvedClientVersionDir, name + ".dll");
                    }
                    else
                    {
                        path = Path.Combine(resolvedClientVersionDir, "Devx", lang, name + ".dll");
                    }
                }
                else
                {
                    path = Path.Combine(resolvedClientVersionDir, name + ".dll");
                }
                // Passing null skips the token comparison, so only the signature rules apply.
                // Missing files and a false result leave res null without marking the name as not
                // found.
                if (path != null && File.Exists(path) && compareAssembliesTolkenKey(path, null))
                {
                    res = GetOrLoadClientAssembly(path);
                }
            }
            catch (Exception)
            {
                // Only an exception marks the name. Missing files are retried on every later
                // request.
                if (!AssembliesNotFound.Contains(name))
                {
                    AssembliesNotFound.Add(name);
                }
            }
            // Records every name that reaches here while the splash exists, including names that
            // did not resolve.
            if (scc != null && !AssembliesLoaded.Contains(name))
            {
                AssembliesLoaded.Add(name);
            }
            if (res == null)
            {
                // This is an exact, case-sensitive comparison with the full requested display
                // name, so a different version or token does not match.
                res = TaltatiaAppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.ToString().Equals(args.Name));
            }
            return res;
        }

        /// <summary>
        /// Prefers &lt;root&gt;\&lt;runtime label&gt; when that folder exists, and otherwise
        /// returns the root unchanged. A blank root is returned as it is.
        /// </summary>
        private static string ResolveClientRuntimeDirectory(string clientVersionRootDir)
        {
            if (string.IsNullOrWhiteSpace(clientVersionRootDir))
            {
                return clientVersionRootDir;
            }

            string runtimeLabel = RuntimeVersionHelper.GetRuntimeLabel();
            if (!string.IsNullOrWhiteSpace(runtimeLabel))
            {
                string runtimeSpecificDir = System.IO.Path.Combine(clientVersionRootDir, runtimeLabel);
                if (System.IO.Directory.Exists(runtimeSpecificDir))
                {
                    TaltatiaTcpShared.Info("Using runtime-specific client directory: {0}", runtimeSpecificDir);
                    return runtimeSpecificDir;
                }
            }

            return clientVersionRootDir;
        }

        /// <summary>
        /// When a TypeLoadException in the chain names a System.Runtime.Remoting type, this returns
        /// a localized message built from the server host (or a fixed label when the host is null),
        /// the runtime's major version and the type name. Otherwise it returns the exception's
        /// message followed by its full text.
        /// </summary>
        private static string FormatClientStarterLoadError(Exception ex, ServerAddress serverAddress)
        {
            TypeLoadException typeLoadException = FindTypeLoadException(ex);
            if (typeLoadException != null && typeLoadException.TypeName != null && typeLoadException.TypeName.StartsWith("System.Runtime.Remoting", StringComparison.OrdinalIgnoreCase))
            {
                string serverName = serverAddress?.Host ?? "neznámý server";
                return string.Format("Server '{0}' poskytuje knihovny pouze pro .NET Framework, které nejsou kompatibilní s tímto loaderem (.NET {1}).\r\n\r\nTyp '{2}' není v .NET {1} dostupný.\r\n\r\nPoužijte loader pro .NET Framework 4.8 nebo zajistěte, aby server poskytoval knihovny kompatibilní s .NET {1}.", serverName, Environment.Version.Major, typeLoadException.TypeName);
            }

            return ex.Message + "\r\n\r\n" + ex.ToString();
        }

        /// <summary>
        /// Walks the InnerException chain and returns the first TypeLoadException, or null. Both
        /// branches step to the inner exception.
        /// </summary>
        private static TypeLoadException FindTypeLoadException(Exception ex)
        {
            Exception current = ex;
            while (current != null)
            {
                TypeLoadException typeLoadException = current as TypeLoadException;
                if (typeLoadException != null)
                {
                    return typeLoadException;
                }

                TargetInvocationException targetInvocationException = current as TargetInvocationException;
                if (targetInvocationException != null)
                {
                    current = targetInvocationException.InnerException;
                }
                else
                {
                    current = current.InnerException;
                }
            }

            return null;
        }

        /// <summary>
        /// Subscribes to the main window's Closed event through a synchronous dispatcher call,
        /// doing nothing if no main window exists yet. Any failure is ignored, which leaves the
        /// flag set without a subscription.
        /// </summary>
        void ClientStarting()
        {
            isClientStarting = true;

            try
            {
                Application.Current?.Dispatcher?.Invoke((Action)(() =>
                {
                    if (Application.Current?.MainWindow != null)
                    {
                        Application.Current.MainWindow.Closed += MainWindow_Closed;
                    }
                }), DispatcherPriority.Loaded);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the flag and removes the Closed handler, so a window closed later no longer shuts
        /// the application down from here.
        /// </summary>
        void ClientStarted()
        {
            isClientStarting = false;

            try
            {
                Application.Current?.Dispatcher?.Invoke((Action)(() =>
                {
                    if (Application.Current?.MainWindow != null)
                    {
                        Application.Current.MainWindow.Closed -= MainWindow_Closed;
                    }
                }), DispatcherPriority.Normal);
            }
            catch
            {
            }
        }

        private void a_Startup_New(object sender, StartupEventArgs e)
        {
            PostRun(args);
        }

        /// <summary>
        /// Stores the connection data in the fields that PostRunThread reads later, then decodes
        /// the arguments. When an external handler consumed them, it returns before any Application
        /// is created. Otherwise it either creates an Application and runs its message loop, which
        /// blocks until shutdown, or calls PostRun directly on an existing one.
        /// </summary>
        public void Run(ICommunicationService communicationService, ServerAddress serverAddress, LoaderCommData dataFromClient, LoaderCommData dataFromServer, bool isWeb, String[] args)
        {
            this.communicationService = communicationService;
            this.serverAddress = serverAddress;
            this.dataFromClient = dataFromClient;
            this.dataFromServer = dataFromServer;

            bool handledExternally;
            this.args = PrepareStartArgs(args, out handledExternally);
            if (handledExternally)
            {
                return;
            }

            if (Application.Current == null)
            {
                Application app = new Application();
                app.Startup += a_Startup_New;
                // Startup fires inside Run, so PostRun executes on this thread once the dispatcher
                // loop starts.
                app.Run();
            }
            else
            {
                a_Startup_New(null, null);
            }
        }

        /// <summary>
        /// Validates a session request and deserializes its JSON parts. ServerAddressJson is
        /// required, while the two client-info parts may be blank and then become null. It wraps
        /// the session in a named-pipe communication proxy and calls Run without the web flag.
        /// </summary>
        public void RunFromCommunicationServiceSession(VisualLoaderSessionStartRequest request)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (string.IsNullOrWhiteSpace(request.SessionId))
            {
                throw new ApplicationException("SessionId is missing in visual bootstrap request.");
            }

            ServerAddress requestServerAddress = DeserializeBootstrapJson<ServerAddress>(request.ServerAddressJson, "ServerAddressJson");
            if (requestServerAddress == null)
            {
                throw new ApplicationException("ServerAddressJson is missing in visual bootstrap request.");
            }

            LoaderCommData requestClientInfoRequest = DeserializeBootstrapJson<LoaderCommData>(request.ClientInfoRequestJson, "ClientInfoRequestJson");
            LoaderCommData requestClientInfoResponse = DeserializeBootstrapJson<LoaderCommData>(request.ClientInfoResponseJson, "ClientInfoResponseJson");
            // A null argument array becomes empty, so the code below never receives null.
            string[] args = request.Args ?? Array.Empty<string>();
            ICommunicationService publisherCommunicationService =
                    new NamedPipeCommunicationServiceProxy(
                        request.SessionId,
                        requestServerAddress,
                        args,
                        requestClientInfoResponse?.ClientVersion,
                        response =>
                        {
                            // Keep the fallback client data intact, but replace it with the
                            // payload whenever the publisher returns one.
                            serverAddress = response.ServerAddress ?? serverAddress;
                            dataFromClient = response.ClientInfoRequest ?? dataFromClient;
                            dataFromServer = response.ClientInfoResponse ?? dataFromServer;
                        });

            Run(
                publisherCommunicationService,
                requestServerAddress,
                requestClientInfoRequest,
                requestClientInfoResponse,
                false,
                args);
        }

        /// <summary>
        /// Blank JSON gives null. Malformed JSON throws ApplicationException naming the field, with
        /// the parser's exception as the inner exception.
        /// </summary>
        private static T DeserializeBootstrapJson<T>(string json, string fieldName) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<T>(json, BootstrapSerializerOptions);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Invalid bootstrap JSON field '" + fieldName + "'.", ex);
            }
        }

        /// <summary>
        /// Decodes each argument and also joins the decoded arguments into one command line, each
        /// preceded by a space, so ["a", "b"] gives " a b". When TaltatiaLink.TryProcess accepts
        /// that line, it shuts down any running Application, sets handledExternally and returns an
        /// empty array.
        /// </summary>
        private static string[] PrepareStartArgs(string[] args, out bool handledExternally)
        {
            handledExternally = false;
            List<string> decodedArgs = new List<string>();
            StringBuilder commandLineBuilder = new StringBuilder();
            string[] sourceArgs = args ?? Array.Empty<string>();
            for (int i = 0; i < sourceArgs.Length; i++)
            {
                string decoded = ClientHelper.TryAllLineKrcDecript(sourceArgs[i]);
                decodedArgs.Add(decoded);
                commandLineBuilder.Append(' ');
                commandLineBuilder.Append(decoded);
            }

            string commandLine = commandLineBuilder.ToString();
            using (TaltatiaLink taltatiaLink = new TaltatiaLink())
            {
                if (taltatiaLink.TryProcess(commandLine))
                {
                    // Application.Current is null when Run is called with no application, so then
                    // there is nothing to shut down.
                    Application.Current?.Shutdown();
                    handledExternally = true;
                    sourceArgs = Array.Empty<string>();
                    return sourceArgs;
                }
            }

            return decodedArgs.ToArray();
        }

        private void PostRun(String[] args)
        {
            // Uses the decoded arguments with the server's connection tag appended as a final
            // element.
            string[] startArgs = BuildStartArgsWithConnectionTag(args);
            Mouse.OverrideCursor = Cursors.Wait;
            scc = new SplashControl();
            // Both flags are read from the extended array, so the appended tag is visible to them.
            bool isTerminal = ClientHelperVisual.IsTerminal(startArgs);
            bool isMinToTray = ClientHelperVisual.IsMinToTray(startArgs);
            IMainContent mainContent = ClientHelperVisual.GetMainContent(false, scc, isTerminal, isMinToTray);
            // Subscribes to Closed only if a main window exists once GetMainContent has returned.
            ClientStarting();
            mainContent.StartArgs = startArgs;


            // A non-zero handle from the arguments gets the registered ready message, with this
            // application's main window handle as wParam.
            var ipc = ClientHelperVisual.GetRemoteHandler(startArgs);
            if (ipc != IntPtr.Zero)
            {
                var x = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow);
                var windowHandle = x.Handle;
                uint message = RegisterWindowMessage("TALTATIA_VISUALLOADER_READY");
                SendMessage(ipc, message, windowHandle, IntPtr.Zero);
            }

            scc.InitializeStyle(startArgs);

            SplashControl.ClearDispatcher();
            // SetApartmentState must be called before Start, so the order here matters. Because
            // the thread is a background thread, it does not keep the process alive after the UI
            // shuts down.
            TaltatiaThread thread = new TaltatiaThread(new ThreadStart(PostRunThread), "PostRunThread", false) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Always returns one more element than the input, so ["-x"] with tag "T1" gives ["-x",
        /// "T1"]. A null dataFromServer or tag appends "".
        /// </summary>
        private string[] BuildStartArgsWithConnectionTag(string[] args)
        {
            string[] sourceArgs = args ?? Array.Empty<string>();
            int sourceLength = sourceArgs.Length;
            string[] startArgs = new string[sourceLength + 1];
            Array.Copy(sourceArgs, startArgs, sourceLength);
            startArgs[sourceLength] = dataFromServer?.AppServerConnectionTag ?? string.Empty;
            return startArgs;
        }

        /// <summary>
        /// A null PropertyNamingPolicy keeps member names exactly as declared, and IncludeFields
        /// lets public fields bind as well as properties.
        /// </summary>
        [SyviRo.Loader.CommunicationCore.Utils.TaltatiaStaticConstantOK]
        private static readonly JsonSerializerOptions BootstrapSerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            IncludeFields = true
        };

        /// <summary>
        /// Background part of startup. It picks the version folder, runs the file sync while
        /// reporting progress, checks that the folder exists, starts the client and disconnects.
        /// Exceptions are logged and lead to an error box and application shutdown, scheduled on
        /// the dispatcher.
        /// </summary>
        private void PostRunThread()
        {
            TaltatiaTcpShared.Info("TaltatiaVisualLoaderArgs.PostRunThread start");

            var error = false;
            Exception ex = null;
            try
            {
                if (communicationService == null)
                {
                    error = true;
                    ex = new Exception("CommunicationService is required for TCP communication.");
                    return;
                }

                // A null dataFromServer throws here and takes the error path below.
                clientVersion = dataFromServer.ClientVersion;
                string clientFolder = Path.Combine(ClientHelper.GetClientBinaryRootFolderPath(false), clientVersion);
                clientFolder = ResolveClientRuntimeDirectory(clientFolder);
                // Must be stored before startClient hooks the resolver, which reads it.
                resolvedClientVersionDir = clientFolder;

                FileSyncStartResult syncStart = communicationService.StartFileSync();
                // The total download size sets the splash scale that the later Progress calls
                // fill.
                Application.Current.Dispatcher.Invoke((Action)(() => scc.SetSize(syncStart.TotalDownloadSize, clientVersion, serverAddress)), DispatcherPriority.Render);
                string syncId = syncStart.SyncId;
                FileSyncProgress progress;
                do
                {
                    progress = communicationService.GetFileSyncProgress(syncId);
                    if (!string.IsNullOrWhiteSpace(progress.SyncId))
                    {
                        // The service may hand back a new sync id, and later polls use the latest
                        // one.
                        syncId = progress.SyncId;
                    }
                    if (!string.IsNullOrEmpty(progress.ErrorMessage))
                    {
                        // A reported error ends the sync with an exception, which goes to the
                        // error path.
                        throw new ApplicationException(progress.ErrorMessage);
                    }
                    if (!string.IsNullOrEmpty(progress.FileName))
                    {
                        Application.Current.Dispatcher.Invoke((Action)(() => scc.Progress(progress.TotalDownloaded, progress.FileName)), DispatcherPriority.Render);
                    }
                } while (!progress.IsCompleted);

                // The sync is trusted to have produced the folder; if it is still missing, startup
                // fails here.
                if (!Directory.Exists(clientFolder))
                {
                    throw new DirectoryNotFoundException("Client version folder was not prepared by CommunicationService: " + clientFolder);
                }

                // Fills the bar to the full total with an empty file label once the sync is done.
                Application.Current.Dispatcher.Invoke((Action)(() => scc.Progress(syncStart.TotalDownloadSize, "")), DispatcherPriority.Render);

                TaltatiaTcpShared.Info("TaltatiaVisualLoaderArgs.PostRunThread startClient");
                // Preloading runs on this thread. Only clientStarter.Start is marshalled to the UI
                // thread.
                startClient(clientFolder, serverAddress, dataFromClient, dataFromServer, false, args);

                TaltatiaTcpShared.Info("TaltatiaVisualLoaderArgs.PostRunThread Disconnecting visual");
                communicationService?.DisconnectContract();
                TaltatiaTcpShared.Info("TaltatiaVisualLoaderArgs.PostRunThread end");
            }
            catch (Exception exce)
            {
                error = true;
                ex = exce;
                WindowsLog.WriteClientWindowsApplicationLog("PostRunThread EXCEPTION: " + exce.ToString(), WindowsLog.LogType.Error, 2010);
                try
                {
                    communicationService?.DisconnectContract();
                }
                catch
                {
                }
            }
            // Runs after both success and failure. It restores the cursor first, then, only on
            // error, logs a fatal entry, shows the message and shuts down.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(((Action)(() => CloseSplash(null))), DispatcherPriority.Background);
                Application.Current.Dispatcher.Invoke(((Action)(() =>
                {
                    if (error)
                    {
                        WindowsLog.WriteClientWindowsApplicationLog(ex.Message+ "\r\n\r\n" + ex.ToString(), WindowsLog.LogType.Fatal, 2010);
                        MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Application.Current.Shutdown();
                    }
                })), DispatcherPriority.Background);
            }
            // Runs after the error dialog and shutdown have been queued, so MainWindow_Closed no
            // longer reacts to the flag.
            ClientStarted();
        }

        /// <summary>
        /// Hooks the resolver, preloads the client's assemblies and creates the starter. It sets
        /// the starter's properties, chooses its loader remote address and invokes Start on the UI
        /// dispatcher. Every failure is logged and rethrown as ApplicationException.
        /// </summary>
        private void startClient(string clientVersionDir, ServerAddress serverAddress, LoaderCommData dataFromClient, LoaderCommData dataFromServer, bool isWeb, String[] args)
        {
            if (TaltatiaAppDomain.CurrentDomain == null)
            {
                throw new ApplicationException("TaltatiaVisualLoaderArgs.startClient: TaltatiaAppDomain.CurrentDomain is null.");
            }
            // The handler is attached before preloading, so references that are not in the list
            // resolve from the version folder while the list loads.
            TaltatiaAppDomain.CurrentDomain.AssemblyResolve += this.CurrentDomain_AssemblyResolve;

            string assemblyFilePathName = Path.Combine(clientVersionDir, @"SyviRo.Client.Window.dll");
            Assembly applicationAssembly;
            var orderedAssemblies = new List<string>();
            var assemblyOrderPath = Path.Combine(clientVersionDir, "AssemblyLoadOrder.xml");
            // AssemblyLoadOrder.xml wins when present. If it is absent, the metadata walk from
            // SyviRo.Client.Window.dll supplies the order.
            if (TryReadAssemblyLoadOrderXml(assemblyOrderPath, out orderedAssemblies))
            {
                applicationAssembly = this.loadDependentAssemblyList(orderedAssemblies, clientVersionDir, assemblyFilePathName);
            }
            else
            {
                orderedAssemblies = BuildMetadataFallbackAssemblyLoadOrder(clientVersionDir, assemblyFilePathName);
                if (orderedAssemblies.Count == 0)
                {
                    throw new ApplicationException(
                        string.Format(
                            "Required preload file 'AssemblyLoadOrder.xml' was not found in '{0}', and metadata fallback did not resolve any local assemblies.",
                            clientVersionDir));
                }

                TaltatiaTcpShared.Info(
                    "AssemblyLoadOrder.xml was not found in '{0}'. Falling back to metadata-based preload order with {1} entries.",
                    clientVersionDir,
                    orderedAssemblies.Count);
                applicationAssembly = this.loadDependentAssemblyList(orderedAssemblies, clientVersionDir, assemblyFilePathName);
            }
            IClientStarterArgs clientStarter = null;
            try
            {
                // Kept as a guard, although loadDependentAssemblyList throws rather than returning
                // null.
                if (applicationAssembly == null)
                {
                    throw new ApplicationException("TaltatiaVisualLoaderArgs.startClient: applicationAssembly is null.");
                }
                Type clientStarterType = ResolveClientStarterType(applicationAssembly, clientVersionDir, orderedAssemblies);
                object ass = Activator.CreateInstance(clientStarterType);
                // The created object must implement IClientStarterArgs. Anything else fails with
                // its type name and ToString in the message.
                if (ass is IClientStarterArgs)
                {
                    clientStarter = (IClientStarterArgs)ass;
                }
                if (clientStarter == null)
                {
                    throw new ApplicationException(string.Format("Starter object [{0}] not created\r\n{1}", clientStarterType.FullName, ass));
                }
            }
            catch (Exception ex)
            {
                // Every creation failure, including a missing type, is logged with the formatted
                // message and rethrown with the original as the inner exception.
                var message = FormatClientStarterLoadError(ex, serverAddress);
                WindowsLog.WriteClientWindowsApplicationLog(message + "\r\n\r\n" + ex.ToString(), WindowsLog.LogType.Error, 2009);
                throw new ApplicationException(message, ex);
            }
            // These properties must be set before Start is invoked below.
            clientStarter.ClientStartDir = clientVersionDir;
            clientStarter.ServerAddress = serverAddress;
            clientStarter.DataFromClient = dataFromClient;
            clientStarter.DataFromServer = dataFromServer;
            clientStarter.Args = args;
            clientStarter.LoaderRemoteAddress = null;
            clientStarter.LoadingProgressChanged += clientStarter_LoadingProgressChanged;

            // Priority order for LoaderRemoteAddress: the service's own address, then
            // serverAddress, then the first AppServerConnectionConfig entry. For example, with no
            // service address and a null serverAddress, config[0] with Host "h" and Port 1 becomes
            // the address.
            if (communicationService != null)
            {
                clientStarter.LoaderRemoteAddress = communicationService.GetServerAddress();
                TaltatiaTcpShared.Info("TaltatiaVisualLoaderArgs.startClient Using communicationService for LoaderRemoteAddress");
            }

            if (clientStarter.LoaderRemoteAddress == null)
            {
                if (serverAddress != null)
                {
                    clientStarter.LoaderRemoteAddress = serverAddress;
                }
                else if (dataFromServer?.AppServerConnectionConfig != null &&
                    dataFromServer.AppServerConnectionConfig.Count > 0 &&
                    dataFromServer.AppServerConnectionConfig[0] != null)
                {
                    CommunicationConfiguration firstConfig = dataFromServer.AppServerConnectionConfig[0];
                    clientStarter.LoaderRemoteAddress = new ServerAddress
                    {
                        Host = firstConfig.Host,
                        Port = firstConfig.Port,
                        Uri = firstConfig.Uri
                    };
                }
            }
            try
            {
                if (Application.Current == null)
                {
                    throw new ApplicationException("TaltatiaVisualLoaderArgs.startClient: Application.Current is null.");
                }
                Dispatcher dispatcher = Application.Current.Dispatcher;
                
                if (dispatcher == null)
                {
                    throw new ApplicationException("TaltatiaVisualLoaderArgs.startClient: Application.Current.Dispatcher is null.");
                }

                // Invoke blocks this background thread until Start returns on the UI thread, and
                // any exception from Start comes back through Invoke.
                dispatcher.Invoke(() => clientStarter.Start(), DispatcherPriority.Loaded);
            }
            catch (Exception exce)
            {
                WindowsLog.WriteClientWindowsApplicationLog(exce.Message + "\r\n\r\n" + exce.ToString(), WindowsLog.LogType.Error, 2010);
                throw new ApplicationException(exce.Message, exce);
            }
        }

        /// <summary>
        /// Reacts only while the client is still starting. It clears the flag and handler through
        /// ClientStarted, then shuts the application down, ignoring failures.
        /// </summary>
        void MainWindow_Closed(object sender, EventArgs e)
        {
            if (isClientStarting)
            {
                try
                {
                    ClientStarted();
                    var app = Application.Current;
                    app?.Shutdown();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Forwards the starter's percent and its text (UserState as string, or "") to the splash's
        /// third progress display. If there is no application or dispatcher to forward to, it
        /// unsubscribes from the sender instead.
        /// </summary>
        void clientStarter_LoadingProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int percent = e.ProgressPercentage;
            string text = e.UserState?.ToString() ?? "";
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.Invoke(
                    () => scc.Progress3(percent, text),
                    DispatcherPriority.Render);
                return;
            }

            if (sender is IClientStarterArgs starter)
            {
                starter.LoadingProgressChanged -= clientStarter_LoadingProgressChanged;
            }
        }
    }
}
