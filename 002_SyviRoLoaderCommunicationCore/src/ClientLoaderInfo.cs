/*
 * Collects a snapshot of the running client's environment into public fields and moves that
 * snapshot to and from a TaltatiaByteArray. The snapshot covers OS and runtime versions, culture
 * settings, machine and network names, the Windows identity, process bitness and the command line.
 * A client fills it with SetClientValues, and the receiving side can stamp its own time with
 * SetServerValues. ToTaltatiaByteArray and FromTaltatiaByteArray write and read every field in one
 * fixed order with matching primitive kinds, so together they define a single wire layout; three
 * name fields are packed into one string on the wire. Both serializers return null on success and
 * a wrapped error text on the first field that fails, and ToString flattens all fields into one
 * line for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using SyviRo.Loader.CommunicationCore.Cryptography;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using System.Net;
using System.Net.Sockets;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// This class implements client loader info to transmit between carebase application client and carebase autoupdate.
    /// </summary>
    [Serializable] 
    public class ClientLoaderInfo : ITaltatiaByteArraySerializable
    {
        // used to get the visual loader version from the running appl
        public List<string> VersionVisLoader = new List<string>();

        /// <summary>
        /// ClientDateTime and ClientLongTimeString come from a single DateTime.Now reading in
        /// setClientValuesEnvironment, so they describe the same instant in two formats.
        /// ClientLongTimeString is also the password input for UserIntegratedId, so the two must
        /// always travel together.
        /// </summary>
        public string ClientDateTime = "";
        public string ClientLongTimeString = "";
        /// <summary>
        /// Filled only by SetServerValues and otherwise left empty; it is written and read as a
        /// plain string in the same slot group as the client time stamps.
        /// </summary>
        public string ServerDateTime = "";

        /// <summary>
        /// Set by setClientValuesIdentity from WindowsIdentity.GetCurrent. When reading the
        /// identity or building UserIntegratedId throws, all three become "NONAME" and
        /// WindowsIdentityIsAuthenticated becomes false.
        /// </summary>
        public string WindowsIdentityName = "";
        public string WindowsIdentityOwner = "";
        public string WindowsIdentityUser = "";

        /// <summary>
        /// Read from Environment outside the try block in SetClientValues, so these keep their real
        /// values even when the identity fields fall back to "NONAME".
        /// </summary>
        public string UserDomainName = "";
        public string UserName = "";

        /// <summary>
        /// Holds the Base64 text of the current user's SID bytes, encrypted with
        /// ClientLongTimeString as password. In the fallback path it is built from a zero-length
        /// array instead, so no user bytes are sent.
        /// </summary>
        public string UserIntegratedId = "";

        /// <summary>
        /// OsVersionPlatform comes from Environment.OSVersion, while OsVersionString is built from
        /// the numbers that OsVersionHelper returns. SetClientValues always sets
        /// OsVersionServicePack to an empty string, but the field still keeps its slot on the wire.
        /// </summary>
        public string OsVersionPlatform = "";
        public string OsVersionServicePack = "";
        public string OsVersionString = "";

        public string FrameWorkVersion = "";

        /// <summary>
        /// ClientName holds the CLIENTNAME environment variable, or "console" when that variable is
        /// unset or empty, so after SetClientValues it is never null or empty.
        /// </summary>
        public string MachineName = "";
        public string ClientName = "";

        /// <summary>
        /// These three travel as one string field joined with '|' (see ToTaltatiaByteArray). Each
        /// stays empty when its lookup fails or its environment variable is missing.
        /// </summary>
        public string DnsHostName = "";
        public string TaltatiaTerminalName = "";
        public string TaltatiaTerminalClientName = "";
        /// <summary>
        /// Holds the text form of the IPv4 and IPv6 addresses resolved for DnsHostName. It keeps
        /// its previous contents, an empty list on a fresh instance, when name resolution throws.
        /// </summary>
        public List<string> ClientIps = new List<string>();

        /// <summary>
        /// Snapshot of the calling thread's CurrentCulture at the moment SetClientValues runs.
        /// FirstDayOfWeek is stored as the DayOfWeek enum name, for example "Monday", rather than
        /// as a number.
        /// </summary>
        public string CurrentCultureName = "";
        public string CurrentCultureTwoLetterISOLanguageName = "";
        public string CurrentCultureThreeLetterWindowsLanguageName = "";
        public string CurrentCultureNumberDecimalSeparator = "";
        public string CurrentCultureNumberGroupSeparator = "";
        public string CurrentCultureFirstDayOfWeek = "";
        public string CurrentCultureFullDateTimePattern = "";
        public string CurrentCultureLongDatePattern = "";
        public string CurrentCultureLongTimePattern = "";
        public string CurrentCultureShortDatePattern = "";
        public string CurrentCultureShortTimePattern = "";

        /// <summary>
        /// Snapshot of the calling thread's CurrentUICulture, which is read separately and can
        /// differ from CurrentCulture.
        /// </summary>
        public string CurrentUICultureName = "";
        public string CurrentUICultureTwoLetterISOLanguageName = "";
        public string CurrentUICultureThreeLetterWindowsLanguageName = "";

        public string CommandLine = "";

        /// <summary>
        /// WindowsIdentityIsAuthenticated is forced to false in the identity fallback path.
        /// UserInteractive comes straight from Environment.UserInteractive.
        /// </summary>
        public bool WindowsIdentityIsAuthenticated = false;
        public bool UserInteractive = false;

        /// <summary>
        /// Filled through out parameters by OsVersionHelper.GetWindowsVersion and sent as var ints.
        /// On the wire, Revision sits after OsVersionServicePack rather than next to Minor.
        /// </summary>
        public int OsVersionMajor = 0;
        public int OsVersionMinor = 0;
        public int OsVersionRevision = 0;

        /// <summary>
        /// IntSize is the byte size of IntPtr in the running process: 4 in a 32-bit process and 8
        /// in a 64-bit one, so it always agrees with Is64BitProcess.
        /// </summary>
        public int IntSize = 0;
        public bool Is64BitOperatingSystem = false;
        public bool Is64BitProcess = false;
        public int ProcessorCount = 0;

        /// <summary>
        /// ANSI and OEM code page numbers from the current culture's TextInfo, sent as var ints.
        /// </summary>
        public int CurrentCultureANSICodePage = 0;
        public int CurrentCultureOEMCodePage = 0;


        /// <summary>
        /// do not inline
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        public void SetClientValues()
        {
            // These three steps do not depend on each other. Exceptions raised inside them are not
            // caught here and propagate to the caller; the only exception is DNS failures, which
            // setClientValuesMachine absorbs itself.
            setClientValuesVersion();
            setClientValuesCulture();
            setClientValuesMachine();

            // Must run before setClientValuesIntegrated because it sets ClientLongTimeString, the
            // password used there. If it ran after the try block, the encryption would use
            // whatever ClientLongTimeString held before, an empty string on a fresh instance.
            setClientValuesEnvironment();

            try
            {
                // do not change the order
                byte[] binaryForm = setClientValuesIdentity();
                // Needs both the SID bytes just returned and ClientLongTimeString. Any exception
                // from either call jumps to the fallback below, which overwrites the identity
                // fields that were already partly set.
                setClientValuesIntegrated(binaryForm);
            }
            catch
            {
                // catch, take default strings
                WindowsIdentityName = "NONAME";
                WindowsIdentityOwner = "NONAME";
                WindowsIdentityUser = "NONAME";
                WindowsIdentityIsAuthenticated = false;
                // Uses the same ToBase64 conversion as the success path but starts from a
                // zero-length array, so the field keeps its encoding form while carrying no user
                // bytes.
                UserIntegratedId = (new byte[0]).ToBase64();
            }
        }

        /// <summary>
        /// do not inline
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        private void setClientValuesVersion()
        {
            // Stored as the PlatformID enum name, for example "Win32NT", not as its number.
            OsVersionPlatform = Environment.OSVersion.Platform.ToString();

            // The out arguments write straight into the fields, so whatever the helper reports is
            // exactly what gets serialized.
            OsVersionHelper.GetWindowsVersion(out OsVersionMajor, out OsVersionMinor, out OsVersionRevision);

            OsVersionServicePack = "";
            // Builds the version text from the helper's numbers instead of Environment.OSVersion.
            // For example, with 6, 1 and 7601 the result is "Microsoft Windows NT 6.1.7601".
            OsVersionString = string.Format("Microsoft Windows NT {0}.{1}.{2}", OsVersionMajor, OsVersionMinor, OsVersionRevision);

            FrameWorkVersion = FrameworkVersionHelper.GetFrameworkVersion();
        }

        /// <summary>
        /// do not inline
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        private void setClientValuesCulture()
        {
            // Reads the culture of the thread that calls SetClientValues. If that thread's culture
            // was changed, its settings are captured instead of the process default.
            var currentCulture = Thread.CurrentThread.CurrentCulture;

            CurrentCultureName = currentCulture.Name;
            CurrentCultureTwoLetterISOLanguageName = currentCulture.TwoLetterISOLanguageName;
            CurrentCultureThreeLetterWindowsLanguageName = currentCulture.ThreeLetterWindowsLanguageName;
            CurrentCultureNumberDecimalSeparator = currentCulture.NumberFormat.NumberDecimalSeparator;
            CurrentCultureNumberGroupSeparator = currentCulture.NumberFormat.NumberGroupSeparator;
            CurrentCultureFirstDayOfWeek = currentCulture.DateTimeFormat.FirstDayOfWeek.ToString();
            CurrentCultureFullDateTimePattern = currentCulture.DateTimeFormat.FullDateTimePattern;
            CurrentCultureLongDatePattern = currentCulture.DateTimeFormat.LongDatePattern;
            CurrentCultureLongTimePattern = currentCulture.DateTimeFormat.LongTimePattern;
            CurrentCultureShortDatePattern = currentCulture.DateTimeFormat.ShortDatePattern;
            CurrentCultureShortTimePattern = currentCulture.DateTimeFormat.ShortTimePattern;
            // Code pages are ints and go on the wire as var ints, next to the other culture
            // values.
            CurrentCultureANSICodePage = currentCulture.TextInfo.ANSICodePage;
            CurrentCultureOEMCodePage = currentCulture.TextInfo.OEMCodePage;

            var currentUICulture = Thread.CurrentThread.CurrentUICulture;

            CurrentUICultureName = currentUICulture.Name;
            CurrentUICultureTwoLetterISOLanguageName = currentUICulture.TwoLetterISOLanguageName;
            CurrentUICultureThreeLetterWindowsLanguageName = currentUICulture.ThreeLetterWindowsLanguageName;
        }

        /// <summary>
        /// do not inline
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        private void setClientValuesMachine()
        {
            MachineName = Environment.MachineName;
            // GetEnvironmentVariable returns null when CLIENTNAME is not defined, and the check
            // below treats that the same as an empty value.
            ClientName = Environment.GetEnvironmentVariable("CLIENTNAME");

            if (String.IsNullOrEmpty(ClientName))
            {
                ClientName = "console";
            }

            // Any failure during name lookup is swallowed. Fields assigned before the throwing
            // call keep their new values, and the rest keep what they had, which on a fresh
            // instance is an empty string or an empty list.
            try
            {
                // The "?? \"\"" fallbacks keep these fields non-null, so the '|' join in
                // ToTaltatiaByteArray and the GetHostEntry call below never receive null from
                // them.
                DnsHostName = Dns.GetHostName() ?? "";
                TaltatiaTerminalName = Environment.GetEnvironmentVariable("TALTATIA_TERMINAL_NAME") ?? "";
                TaltatiaTerminalClientName = Environment.GetEnvironmentVariable("TALTATIA_TERMINAL_CLIENTNAME") ?? "";

                var ipEntry = Dns.GetHostEntry(DnsHostName);
                // Keeps only IPv4 and IPv6 entries, dropping other address families, and replaces
                // the list as a whole instead of appending. For example, one IPv4 and one IPv6
                // entry become a two-element list of their text forms.
                this.ClientIps = ipEntry.AddressList
                    .Where(addr =>
                        addr.AddressFamily == AddressFamily.InterNetwork ||
                        addr.AddressFamily == AddressFamily.InterNetworkV6)
                    .Select(addr => addr.ToString())
                    .ToList();
            }
            catch
            {
            }

            // Placed outside the try block, so bitness and processor count are filled even when
            // DNS lookup fails.
            IntSize = Marshal.SizeOf(typeof(IntPtr));
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
            Is64BitProcess = Environment.Is64BitProcess;
            ProcessorCount = Environment.ProcessorCount;
        }

        /// <summary>
        /// do not inline
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        private void setClientValuesEnvironment()
        {
            UserDomainName = Environment.UserDomainName;
            UserName = Environment.UserName;

            UserInteractive = Environment.UserInteractive;
            CommandLine = Environment.CommandLine;

			// A single DateTime.Now reading feeds both strings so they always name the same
			// instant.
			DateTime now = DateTime.Now;
            // Uses a fixed pattern with a 24-hour clock and millisecond precision. SetServerValues
            // uses the same pattern for ServerDateTime, so client and server stamps have the same
            // layout.
            ClientDateTime = now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // Formatted with the current culture's long time pattern, so its text varies between
            // cultures. CurrentCultureLongTimePattern is sent along and names the pattern that
            // produced it.
            ClientLongTimeString = now.ToLongTimeString();
        }

        /// <summary>
        /// do not inline
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        private byte[] setClientValuesIdentity()
        {
            // Any exception raised while reading the identity or its properties reaches the catch
            // in SetClientValues.
            var identity = WindowsIdentity.GetCurrent();

            WindowsIdentityName = identity.Name;
            WindowsIdentityOwner = identity.Owner.ToString();
            WindowsIdentityUser = identity.User.ToString();
            WindowsIdentityIsAuthenticated = identity.IsAuthenticated;

            // Sizes the buffer from BinaryLength so GetBinaryForm can write the whole SID starting
            // at offset 0.
            var binaryForm = new byte[identity.User.BinaryLength];
            identity.User.GetBinaryForm(binaryForm, 0);

            // The raw SID bytes are returned rather than stored in a field, so only their
            // encrypted form ends up in this object.
            return binaryForm;
        }

        /// <summary>
        /// do not inline
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        private void setClientValuesIntegrated(byte[] binaryForm)
        {
            // get encrypted user using the client time string as password
            var encryptor = new Symmetric(Symmetric.Provider.DES, true);

            // Data wraps the SID bytes, and passData wraps the UTF-8 bytes of
            // ClientLongTimeString. The password therefore depends on both the moment
            // SetClientValues ran and the current culture's long time pattern.
            var userData = new Data(binaryForm);
            var passData = new Data(Encoding.UTF8.GetBytes(ClientLongTimeString));

            // The encrypted result is turned into Base64 text so it can travel through WriteString
            // like the other string fields.
            var encrypted = encryptor.Encrypt(userData, passData);
            UserIntegratedId = encrypted.ToBase64();
        }

        /// <summary>
        /// do not inline
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        public void SetServerValues()
        {
            // Uses the same format as ClientDateTime. Only ServerDateTime changes, so all client
            // fields keep their received values.
            DateTime now = DateTime.Now;
            ServerDateTime = now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
 
        /// <summary>
        /// Reads fields in exactly the order ToTaltatiaByteArray writes them, each with the
        /// matching primitive reader. Any reordering, insertion or type change must be made in both
        /// methods at once, or every later field is read from the wrong bytes.
        /// </summary>
        public virtual string FromTaltatiaByteArray(TaltatiaByteArray byteData)
        {
            // Each reader returns null on success or an error text. The first non-null text is
            // wrapped by FailExt with the field name and returned, leaving fields already read
            // assigned and later fields unchanged.
            string err;

            if ((err = byteData.ReadListString(out VersionVisLoader)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - VersionVisLoader");

            if ((err = byteData.ReadString(out ClientDateTime)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - ClientDateTime");
            if ((err = byteData.ReadString(out ClientLongTimeString)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - ClientLongTimeString");
            if ((err = byteData.ReadString(out ServerDateTime)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - ServerDateTime");

            if ((err = byteData.ReadString(out WindowsIdentityName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - WindowsIdentityName");
            if ((err = byteData.ReadString(out WindowsIdentityOwner)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - WindowsIdentityOwner");
            if ((err = byteData.ReadString(out WindowsIdentityUser)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - WindowsIdentityUser");
            if ((err = byteData.ReadBool(out WindowsIdentityIsAuthenticated)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - WindowsIdentityIsAuthenticated");
            if ((err = byteData.ReadString(out UserDomainName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - UserDomainName");
            if ((err = byteData.ReadString(out UserName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - UserName");
            if ((err = byteData.ReadBool(out UserInteractive)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - UserInteractive");
            if ((err = byteData.ReadString(out UserIntegratedId)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - UserIntegratedId");

            if ((err = byteData.ReadString(out OsVersionPlatform)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - OsVersionPlatform");
            if ((err = byteData.ReadVarInt(out OsVersionMajor)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - OsVersionMajor");
            if ((err = byteData.ReadVarInt(out OsVersionMinor)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - OsVersionMinor");
            // OsVersionServicePack sits between Minor and Revision; this position follows the
            // writer, not the order of the field declarations.
            if ((err = byteData.ReadString(out OsVersionServicePack)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - OsVersionServicePack");
            if ((err = byteData.ReadVarInt(out OsVersionRevision)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - OsVersionRevision");
            if ((err = byteData.ReadString(out OsVersionString)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - OsVersionString");

            if ((err = byteData.ReadString(out FrameWorkVersion)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - FrameWorkVersion");

            if ((err = byteData.ReadString(out MachineName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - MachineName");
            if ((err = byteData.ReadString(out ClientName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - ClientName");
            // read the extended client data that is transmitted within one string
            string strClientExtend;
            // This one string carries DnsHostName and both terminal names, so its error label
            // names only DnsHostName for the whole combined field.
            if ((err = byteData.ReadString(out strClientExtend)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - DnsHostName");
            // The three fields are cleared first, so values from an earlier read of the same
            // instance never survive an empty or shorter combined string.
            DnsHostName = "";
            TaltatiaTerminalName = "";
            TaltatiaTerminalClientName = "";
            if (!string.IsNullOrEmpty(strClientExtend))
            {
                // Split always yields at least one element. "PC1" fills only DnsHostName;
                // "PC1||T2" gives an empty TaltatiaTerminalName and "T2" as the terminal client
                // name; parts after the third are ignored.
                var nameData = strClientExtend.Split(new[] { '|' });
                if (nameData.Length >= 1) DnsHostName = nameData[0];
                if (nameData.Length >= 2) TaltatiaTerminalName = nameData[1];
                if (nameData.Length >= 3) TaltatiaTerminalClientName = nameData[2];
            }
            // The address list follows the combined name string directly and pairs with
            // WriteListString in the writer.
            if ((err = byteData.ReadListString(out ClientIps)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - ClientIps");

            if ((err = byteData.ReadVarInt(out IntSize)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - IntSize");
            if ((err = byteData.ReadBool(out Is64BitOperatingSystem)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - Is64BitOperatingSystem");
            if ((err = byteData.ReadBool(out Is64BitProcess)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - Is64BitProcess");
            if ((err = byteData.ReadVarInt(out ProcessorCount)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - ProcessorCount");

            if ((err = byteData.ReadString(out CurrentCultureName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureName");
            if ((err = byteData.ReadString(out CurrentCultureTwoLetterISOLanguageName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureTwoLetterISOLanguageName");
            if ((err = byteData.ReadString(out CurrentCultureThreeLetterWindowsLanguageName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureThreeLetterWindowsLanguageName");
            if ((err = byteData.ReadString(out CurrentCultureNumberDecimalSeparator)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureNumberDecimalSeparator");
            if ((err = byteData.ReadString(out CurrentCultureNumberGroupSeparator)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureNumberGroupSeparator");
            if ((err = byteData.ReadString(out CurrentCultureFirstDayOfWeek)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureFirstDayOfWeek");
            if ((err = byteData.ReadString(out CurrentCultureFullDateTimePattern)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureFullDateTimePattern");
            if ((err = byteData.ReadString(out CurrentCultureLongDatePattern)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureLongDatePattern");
            if ((err = byteData.ReadString(out CurrentCultureLongTimePattern)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureLongTimePattern");
            if ((err = byteData.ReadString(out CurrentCultureShortDatePattern)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureShortDatePattern");
            if ((err = byteData.ReadString(out CurrentCultureShortTimePattern)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureShortTimePattern");
            if ((err = byteData.ReadVarInt(out CurrentCultureANSICodePage)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureANSICodePage");
            if ((err = byteData.ReadVarInt(out CurrentCultureOEMCodePage)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentCultureOEMCodePage");

            if ((err = byteData.ReadString(out CurrentUICultureName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentUICultureName");
            if ((err = byteData.ReadString(out CurrentUICultureTwoLetterISOLanguageName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentUICultureTwoLetterISOLanguageName");
            if ((err = byteData.ReadString(out CurrentUICultureThreeLetterWindowsLanguageName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CurrentUICultureThreeLetterWindowsLanguageName");

            if ((err = byteData.ReadString(out CommandLine)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo FromTaltatiaByteArray failed - CommandLine");

            // Null tells the caller that every field was read.
            return null;
        }

        /// <summary>
        /// Writes every field in the wire order FromTaltatiaByteArray expects. It stops at the
        /// first writer that returns an error text and returns it wrapped by FailExt, so byteData
        /// may then hold a partial record.
        /// </summary>
        public virtual string ToTaltatiaByteArray(TaltatiaByteArray byteData)
        {
            string err;

            // VersionVisLoader comes first on the wire even though SetClientValues never fills it;
            // it holds whatever the caller put into the list.
            if ((err = byteData.WriteListString(VersionVisLoader)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - VersionVisLoader");
            if ((err = byteData.WriteString(ClientDateTime)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - ClientDateTime");
            if ((err = byteData.WriteString(ClientLongTimeString)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - ClientLongTimeString");
            if ((err = byteData.WriteString(ServerDateTime)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - ServerDateTime");

            if ((err = byteData.WriteString(WindowsIdentityName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - WindowsIdentityName");
            if ((err = byteData.WriteString(WindowsIdentityOwner)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - WindowsIdentityOwner");
            if ((err = byteData.WriteString(WindowsIdentityUser)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - WindowsIdentityUser");
            if ((err = byteData.WriteBool(WindowsIdentityIsAuthenticated)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - WindowsIdentityIsAuthenticated");
            if ((err = byteData.WriteString(UserDomainName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - UserDomainName");
            if ((err = byteData.WriteString(UserName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - UserName");
            if ((err = byteData.WriteBool(UserInteractive)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - UserInteractive");
            if ((err = byteData.WriteString(UserIntegratedId)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - UserIntegratedId");

            if ((err = byteData.WriteString(OsVersionPlatform)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - OsVersionPlatform");
            if ((err = byteData.WriteVarInt(OsVersionMajor)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - OsVersionMajor");
            if ((err = byteData.WriteVarInt(OsVersionMinor)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - OsVersionMinor");
            if ((err = byteData.WriteString(OsVersionServicePack)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - OsVersionServicePack");
            if ((err = byteData.WriteVarInt(OsVersionRevision)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - OsVersionRevision");
            if ((err = byteData.WriteString(OsVersionString)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - OsVersionString");

            if ((err = byteData.WriteString(FrameWorkVersion)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - FrameWorkVersion");

            if ((err = byteData.WriteString(MachineName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - MachineName");
            if ((err = byteData.WriteString(ClientName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - ClientName");
            // add additional to name for DnsHostName
            var strClientExtend = DnsHostName;
            // The '|' parts are appended only when at least one terminal name is non-empty, so
            // with both empty only the host name is sent. For example, "PC1", "" and "C7" give
            // "PC1||C7", which the reader splits back into the same three values.
            if (!string.IsNullOrEmpty(TaltatiaTerminalName) || !string.IsNullOrEmpty(TaltatiaTerminalClientName))
            {
                strClientExtend += "|" + TaltatiaTerminalName + "|" + TaltatiaTerminalClientName;
            }
            // Uses the error label DnsHostName for the combined string, matching the label in the
            // reader.
            if ((err = byteData.WriteString(strClientExtend)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - DnsHostName");
            if ((err = byteData.WriteListString(ClientIps)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - ClientIps");

            // IntSize, the two bitness flags and ProcessorCount follow the address list, in the
            // same order the reader expects.
            if ((err = byteData.WriteVarInt(IntSize)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - IntSize");
            if ((err = byteData.WriteBool(Is64BitOperatingSystem)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - Is64BitOperatingSystem");
            if ((err = byteData.WriteBool(Is64BitProcess)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - Is64BitProcess");
            if ((err = byteData.WriteVarInt(ProcessorCount)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - ProcessorCount");

            // Culture values are written in the same order the reader uses. The two code pages
            // close this group as var ints, before the UI culture strings.
            if ((err = byteData.WriteString(CurrentCultureName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureName");
            if ((err = byteData.WriteString(CurrentCultureTwoLetterISOLanguageName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureTwoLetterISOLanguageName");
            if ((err = byteData.WriteString(CurrentCultureThreeLetterWindowsLanguageName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureThreeLetterWindowsLanguageName");
            if ((err = byteData.WriteString(CurrentCultureNumberDecimalSeparator)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureNumberDecimalSeparator");
            if ((err = byteData.WriteString(CurrentCultureNumberGroupSeparator)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureNumberGroupSeparator");
            if ((err = byteData.WriteString(CurrentCultureFirstDayOfWeek)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureFirstDayOfWeek");
            if ((err = byteData.WriteString(CurrentCultureFullDateTimePattern)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureFullDateTimePattern");
            if ((err = byteData.WriteString(CurrentCultureLongDatePattern)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureLongDatePattern");
            if ((err = byteData.WriteString(CurrentCultureLongTimePattern)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureLongTimePattern");
            if ((err = byteData.WriteString(CurrentCultureShortDatePattern)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureShortDatePattern");
            if ((err = byteData.WriteString(CurrentCultureShortTimePattern)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureShortTimePattern");
            if ((err = byteData.WriteVarInt(CurrentCultureANSICodePage)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureANSICodePage");
            if ((err = byteData.WriteVarInt(CurrentCultureOEMCodePage)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentCultureOEMCodePage");

            if ((err = byteData.WriteString(CurrentUICultureName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentUICultureName");
            if ((err = byteData.WriteString(CurrentUICultureTwoLetterISOLanguageName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentUICultureTwoLetterISOLanguageName");
            if ((err = byteData.WriteString(CurrentUICultureThreeLetterWindowsLanguageName)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CurrentUICultureThreeLetterWindowsLanguageName");

            // CommandLine is the last field on the wire; anything added after it must be read
            // after CommandLine in FromTaltatiaByteArray too.
            if ((err = byteData.WriteString(CommandLine)) != null)
                return TaltatiaTcpShared.FailExt(err, "ClientLoaderInfo ToTaltatiaByteArray failed - CommandLine");

            return null;
        }

        /// <summary>
        /// For debugging purposes only
        /// </summary>
        public override string ToString()
        {
            // Produces one line with each value in square brackets. List fields add one entry per
            // element, so an empty VersionVisLoader or ClientIps list adds nothing.
            var sb = new StringBuilder();
            sb.Append("ClientLoaderInfo");
            foreach (var version in VersionVisLoader)
                sb.AppendFormat(" VersionVisLoader = [{0}]", version);
            sb.AppendFormat(" ClientDateTime = [{0}]", ClientDateTime);
            sb.AppendFormat(" ClientLongTimeString = [{0}]", ClientLongTimeString);
            sb.AppendFormat(" ServerDateTime = [{0}]", ServerDateTime);
            sb.AppendFormat(" WindowsIdentityName = [{0}]", WindowsIdentityName);
            sb.AppendFormat(" WindowsIdentityOwner = [{0}]", WindowsIdentityOwner);
            sb.AppendFormat(" WindowsIdentityUser = [{0}]", WindowsIdentityUser);
            sb.AppendFormat(" WindowsIdentityIsAuthenticated = [{0}]", WindowsIdentityIsAuthenticated);
            sb.AppendFormat(" UserDomainName = [{0}]", UserDomainName);
            sb.AppendFormat(" UserName = [{0}]", UserName);
            sb.AppendFormat(" UserInteractive = [{0}]", UserInteractive);
            sb.AppendFormat(" UserIntegratedId = [{0}]", UserIntegratedId);
            sb.AppendFormat(" OsVersionPlatform = [{0}]", OsVersionPlatform);
            sb.AppendFormat(" OsVersionMajor = [{0}]", OsVersionMajor);
            sb.AppendFormat(" OsVersionMinor = [{0}]", OsVersionMinor);
            sb.AppendFormat(" OsVersionServicePack = [{0}]", OsVersionServicePack);
            sb.AppendFormat(" OsVersionRevision = [{0}]", OsVersionRevision);
            sb.AppendFormat(" OsVersionString = [{0}]", OsVersionString);
            sb.AppendFormat(" FrameWorkVersion = [{0}]", FrameWorkVersion);
            sb.AppendFormat(" MachineName = [{0}]", MachineName);
            sb.AppendFormat(" ClientName = [{0}]", ClientName);
            sb.AppendFormat(" DnsHostName = [{0}]", DnsHostName);
            sb.AppendFormat(" TaltatiaTerminalName = [{0}]", TaltatiaTerminalName);
            sb.AppendFormat(" TaltatiaTerminalClientName = [{0}]", TaltatiaTerminalClientName);
            // Each address is labelled "ClientIp", so several addresses show up as repeated
            // entries rather than one joined value.
            foreach (var ip in ClientIps)
                sb.AppendFormat(" ClientIp = [{0}]", ip);
            sb.AppendFormat(" IntSize = [{0}]", IntSize);
            sb.AppendFormat(" Is64BitOperatingSystem = [{0}]", Is64BitOperatingSystem);
            sb.AppendFormat(" Is64BitProcess = [{0}]", Is64BitProcess);
            sb.AppendFormat(" ProcessorCount = [{0}]", ProcessorCount);
            sb.AppendFormat(" CurrentCultureName = [{0}]", CurrentCultureName);
            sb.AppendFormat(" CurrentCultureTwoLetterISOLanguageName = [{0}]", CurrentCultureTwoLetterISOLanguageName);
            sb.AppendFormat(" CurrentCultureThreeLetterWindowsLanguageName = [{0}]", CurrentCultureThreeLetterWindowsLanguageName);
            sb.AppendFormat(" CurrentCultureNumberDecimalSeparator = [{0}]", CurrentCultureNumberDecimalSeparator);
            sb.AppendFormat(" CurrentCultureNumberGroupSeparator = [{0}]", CurrentCultureNumberGroupSeparator);
            sb.AppendFormat(" CurrentCultureFirstDayOfWeek = [{0}]", CurrentCultureFirstDayOfWeek);
            sb.AppendFormat(" CurrentCultureFullDateTimePattern = [{0}]", CurrentCultureFullDateTimePattern);
            sb.AppendFormat(" CurrentCultureLongDatePattern = [{0}]", CurrentCultureLongDatePattern);
            sb.AppendFormat(" CurrentCultureLongTimePattern = [{0}]", CurrentCultureLongTimePattern);
            sb.AppendFormat(" CurrentCultureShortDatePattern = [{0}]", CurrentCultureShortDatePattern);
            sb.AppendFormat(" CurrentCultureShortTimePattern = [{0}]", CurrentCultureShortTimePattern);
            sb.AppendFormat(" CurrentCultureANSICodePage = [{0}]", CurrentCultureANSICodePage);
            sb.AppendFormat(" CurrentCultureOEMCodePage = [{0}]", CurrentCultureOEMCodePage);
            sb.AppendFormat(" CurrentUICultureName = [{0}]", CurrentUICultureName);
            sb.AppendFormat(" CurrentUICultureTwoLetterISOLanguageName = [{0}]", CurrentUICultureTwoLetterISOLanguageName);
            sb.AppendFormat(" CurrentUICultureThreeLetterWindowsLanguageName = [{0}]", CurrentUICultureThreeLetterWindowsLanguageName);
            sb.AppendFormat(" CommandLine = [{0}]", CommandLine);

            return sb.ToString();
        }
    }
}
