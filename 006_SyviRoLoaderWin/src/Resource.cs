/*
 * Supplies localized user-facing messages, choosing the text from the calling thread's UI language
 * at the moment each string is read. Each property maps to one TextId key and calls GetText.
 * GetText asks GetLanguageCode for a lowercase two-letter code and sends the key to one of six
 * hard-coded switch tables: Czech, Slovak, German, Polish, Hungarian or English. Any other
 * language gets English. A key missing from a non-English table falls through to the English
 * table, whose own default returns the key's enum name. Nothing is cached, so no initialization or
 * call order is needed, and a culture change shows on the next read.
 */
using System;
using System.Globalization;

namespace SyviRo.Loader.Win
{
    /// <summary>
    /// Holds no fields, so every result depends only on the requested key and the CurrentUICulture
    /// of the thread that reads the property. Two threads with different UI cultures can therefore
    /// read the same property and get texts in different languages.
    /// </summary>
    internal static class Resource
    {
        /// <summary>
        /// Private keys for every message, so callers reach text only through the properties below.
        /// The tables match cases by member rather than by number. A new member needs its own
        /// property, a case in GetTextEn and preferably a case in each other table. Without an
        /// English case, every language shows the bare member name.
        /// </summary>
        private enum TextId
        {
            /// <summary>
            /// In all six tables, the texts for this key and for ServiceConnectFailed embed a CRLF,
            /// so a message box or label shows them on two lines. Keep the CRLF pair intact when
            /// editing, or the line break is lost.
            /// </summary>
            AppConnectFailed,
            AppStartupFailed,
            AppErrorTitle,
            ServiceConnectFailed,
            /// <summary>
            /// Maps to a single word in every table, with no number, punctuation or placeholder, so
            /// any count shown next to it has to come from the caller.
            /// </summary>
            Attempt,
            IncorrectClientInstall,
            SplashConnectService,
            SplashProgressText,
            CommunicationInvalidResponse,
            CommunicationReportsError,
            CommunicationTimeout,
            CommunicationNotAvailable,
            CommunicationGenericError,
            StartupOutOfMemory,
            StartupDiskFull,
            StartupAccessDenied,
            StartupClientFilesInvalid,
            StartupUnexpectedError,
            CommunicationConnectionInterrupted,
            CommunicationServiceDisconnected,
            /// <summary>
            /// NotSpecified, NoLabel, NoId and NotDefined map to short placeholder words in every
            /// table, all plain text with no format markers.
            /// </summary>
            NotSpecified,
            CommunicationServiceUnavailableFallback,
            NoLabel,
            NoId,
            NotDefined,
            Starting,
            /// <summary>
            /// Every table's text for this key holds one composite-format slot, {0}. A
            /// String.Format call on it therefore needs at least one argument, or it throws
            /// FormatException.
            /// </summary>
            TooManyAttemptsFormat,
            StartNonvisualResponseTimeout,
            VisualLoaderPathMissing,
            /// <summary>
            /// Every table holds four slots, {0} to {3}. The labels Path, Assembly, Types and
            /// RuntimeId stay untranslated in every language, so formatting needs at least four
            /// arguments.
            /// </summary>
            VisualLoaderClassNotFoundFormat,
            VisualLoaderEntrypointNotFound,
            VisualLoaderEntrypointRequestTypeMissing,
            /// <summary>
            /// The eight NamedPipe keys map to short fixed sentences without placeholders in every
            /// table, so they can be used directly as exception or log messages without formatting.
            /// </summary>
            NamedPipeChunkSizeInvalid,
            NamedPipePayloadLengthInvalid,
            NamedPipeChunkedPayloadHeaderInvalid,
            NamedPipeChunkLengthInvalid,
            NamedPipeChunkHeaderInvalid,
            NamedPipeChunkHeaderMismatch,
            NamedPipeChunkPayloadOutOfBounds,
            NamedPipeStreamClosedWhileReading
        }

        /// <summary>
        /// The property looks its text up afresh on every read. A stored copy of the returned
        /// string keeps the language that was active when it was read, while reading the property
        /// again picks up a later culture change. Every property below repeats this pattern for its
        /// own key.
        /// </summary>
        internal static string appConnectFailed
        {
            get { return GetText(TextId.AppConnectFailed); }
        }

        internal static string appStartupFailed
        {
            get { return GetText(TextId.AppStartupFailed); }
        }

        /// <summary>
        /// Returns the error-dialog title text, which is separate from the message bodies above and
        /// below so the two can be combined freely.
        /// </summary>
        internal static string appErrorTitle
        {
            get { return GetText(TextId.AppErrorTitle); }
        }

        internal static string serviceConnectFailed
        {
            get { return GetText(TextId.ServiceConnectFailed); }
        }

        internal static string attempt
        {
            get { return GetText(TextId.Attempt); }
        }

        internal static string incorrectClientInstall
        {
            get { return GetText(TextId.IncorrectClientInstall); }
        }

        internal static string splashConnectService
        {
            get { return GetText(TextId.SplashConnectService); }
        }

        internal static string splashProgressText
        {
            get { return GetText(TextId.SplashProgressText); }
        }

        internal static string communicationInvalidResponse
        {
            get { return GetText(TextId.CommunicationInvalidResponse); }
        }

        internal static string communicationReportsError
        {
            get { return GetText(TextId.CommunicationReportsError); }
        }

        internal static string communicationTimeout
        {
            get { return GetText(TextId.CommunicationTimeout); }
        }

        internal static string communicationNotAvailable
        {
            get { return GetText(TextId.CommunicationNotAvailable); }
        }

        internal static string communicationGenericError
        {
            get { return GetText(TextId.CommunicationGenericError); }
        }

        internal static string startupOutOfMemory
        {
            get { return GetText(TextId.StartupOutOfMemory); }
        }

        internal static string startupDiskFull
        {
            get { return GetText(TextId.StartupDiskFull); }
        }

        internal static string startupAccessDenied
        {
            get { return GetText(TextId.StartupAccessDenied); }
        }

        internal static string startupClientFilesInvalid
        {
            get { return GetText(TextId.StartupClientFilesInvalid); }
        }

        internal static string startupUnexpectedError
        {
            get { return GetText(TextId.StartupUnexpectedError); }
        }

        internal static string communicationConnectionInterrupted
        {
            get { return GetText(TextId.CommunicationConnectionInterrupted); }
        }

        internal static string communicationServiceDisconnected
        {
            get { return GetText(TextId.CommunicationServiceDisconnected); }
        }

        internal static string notSpecified
        {
            get { return GetText(TextId.NotSpecified); }
        }

        internal static string communicationServiceUnavailableFallback
        {
            get { return GetText(TextId.CommunicationServiceUnavailableFallback); }
        }

        internal static string noLabel
        {
            get { return GetText(TextId.NoLabel); }
        }

        internal static string noId
        {
            get { return GetText(TextId.NoId); }
        }

        internal static string notDefined
        {
            get { return GetText(TextId.NotDefined); }
        }

        internal static string starting
        {
            get { return GetText(TextId.Starting); }
        }

        /// <summary>
        /// Returns a composite format string, not a finished message. Under English,
        /// String.Format(Resource.tooManyAttemptsFormat, 5) gives "Too many attempts: 5", and under
        /// Czech the same call gives the Czech sentence with 5 in place of {0}.
        /// </summary>
        internal static string tooManyAttemptsFormat
        {
            get { return GetText(TextId.TooManyAttemptsFormat); }
        }

        internal static string startNonvisualResponseTimeout
        {
            get { return GetText(TextId.StartNonvisualResponseTimeout); }
        }

        internal static string visualLoaderPathMissing
        {
            get { return GetText(TextId.VisualLoaderPathMissing); }
        }

        /// <summary>
        /// Returns a format string with four slots. Under English, formatting it with "a", "b", "c"
        /// and "d" gives "Visual loader class not found. Path=a, Assembly=b, Types=[c],
        /// RuntimeId=d". The square brackets are literal and surround the third argument.
        /// </summary>
        internal static string visualLoaderClassNotFoundFormat
        {
            get { return GetText(TextId.VisualLoaderClassNotFoundFormat); }
        }

        internal static string visualLoaderEntrypointNotFound
        {
            get { return GetText(TextId.VisualLoaderEntrypointNotFound); }
        }

        internal static string visualLoaderEntrypointRequestTypeMissing
        {
            get { return GetText(TextId.VisualLoaderEntrypointRequestTypeMissing); }
        }

        internal static string namedPipeChunkSizeInvalid
        {
            get { return GetText(TextId.NamedPipeChunkSizeInvalid); }
        }

        internal static string namedPipePayloadLengthInvalid
        {
            get { return GetText(TextId.NamedPipePayloadLengthInvalid); }
        }

        internal static string namedPipeChunkedPayloadHeaderInvalid
        {
            get { return GetText(TextId.NamedPipeChunkedPayloadHeaderInvalid); }
        }

        internal static string namedPipeChunkLengthInvalid
        {
            get { return GetText(TextId.NamedPipeChunkLengthInvalid); }
        }

        internal static string namedPipeChunkHeaderInvalid
        {
            get { return GetText(TextId.NamedPipeChunkHeaderInvalid); }
        }

        internal static string namedPipeChunkHeaderMismatch
        {
            get { return GetText(TextId.NamedPipeChunkHeaderMismatch); }
        }

        internal static string namedPipeChunkPayloadOutOfBounds
        {
            get { return GetText(TextId.NamedPipeChunkPayloadOutOfBounds); }
        }

        /// <summary>
        /// Last key property; like the rest, it returns the text for the current UI language, or
        /// English when the language has no table.
        /// </summary>
        internal static string namedPipeStreamClosedWhileReading
        {
            get { return GetText(TextId.NamedPipeStreamClosedWhileReading); }
        }

        /// <summary>
        /// Chooses the table from the current language code. A de-AT culture yields "de", so
        /// GetTextDe answers. Every table returns a string literal or delegates to another table,
        /// and the English default returns the enum name, so the result is never null.
        /// </summary>
        private static string GetText(TextId textId)
        {
            // The code is read on every call, which lets a later change to CurrentUICulture take
            // effect without any reset.
            string languageCode = GetLanguageCode();
            switch (languageCode)
            {
                // Only the bare language code is compared, so regional variants such as cs-CZ and
                // any other cs-* culture all reach the Czech table.
                case "cs":
                    return GetTextCs(textId);
                case "sk":
                    return GetTextSk(textId);
                case "de":
                    return GetTextDe(textId);
                case "pl":
                    return GetTextPl(textId);
                case "hu":
                    return GetTextHu(textId);
                // The explicit "en" case gives the same result as the default below. It only makes
                // English visible as a supported language in the list of cases.
                case "en":
                    return GetTextEn(textId);
                // A code with no table, such as "fr" from fr-FR, lands here and gets English text.
                default:
                    return GetTextEn(textId);
            }
        }

        /// <summary>
        /// Returns a lowercase two-letter code derived from CurrentUICulture, and never null or
        /// blank, because blank input becomes "en". It has no side effects and reads the culture of
        /// the calling thread.
        /// </summary>
        private static string GetLanguageCode()
        {
            // Uses the UI culture, not CurrentCulture, so the message language follows the user's
            // interface language rather than the number and date formatting settings. The
            // invariant culture reports "iv", which no table matches, so it ends up in English.
            string languageCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Keeps an empty or whitespace name out of the switch in GetText. Returning "en" here
            // gives the same English text that the default branch would give.
            if (String.IsNullOrWhiteSpace(languageCode))
            {
                return "en";
            }

            // Lowercases with the invariant culture so the result does not depend on the culture
            // being inspected. The case labels in GetText are lowercase, so an uppercase code such
            // as "DE" would otherwise miss and fall back to English.
            languageCode = languageCode.ToLowerInvariant();
            // Maps "cz" to "cs" so that code also reaches the Czech table. Every other value,
            // including codes that no table handles, passes through unchanged and is settled by
            // the default branch in GetText.
            return languageCode == "cz" ? "cs" : languageCode;
        }

        /// <summary>
        /// Czech table. It has a case for each of the forty keys, so its default is reached only by
        /// a key added later without a Czech text, or by a value cast into the enum without a
        /// matching member.
        /// </summary>
        private static string GetTextCs(TextId textId)
        {
            switch (textId)
            {
                case TextId.AppConnectFailed: return "Nepodařilo se navázat spojení s aplikačním serverem.\r\nProsím, vyčkejte nebo kontaktujte administrátora.";
                case TextId.AppStartupFailed: return "Nepodařilo se spustit klienta TALTATIA.";
                case TextId.AppErrorTitle: return "Chyba aplikace Taltatia.";
                case TextId.ServiceConnectFailed: return "Nepodařilo se navázat spojení se službou TALTATIA Update Client.\r\nZkontrolujte, zda je služba spuštěna, nebo kontaktujte administrátora.";
                case TextId.Attempt: return "Pokus";
                case TextId.IncorrectClientInstall: return "Instalace klienta je nesprávná";
                case TextId.SplashConnectService: return "Pokouším se připojit ke službě";
                case TextId.SplashProgressText: return "Nahrávám aplikaci";
                case TextId.CommunicationInvalidResponse: return "Služba TALTATIA Update Client vrátila neplatnou odpověď.";
                case TextId.CommunicationReportsError: return "Služba TALTATIA Update Client hlásí chybu.";
                case TextId.CommunicationTimeout: return "Služba TALTATIA Update Client neodpověděla včas. Zkuste to prosím znovu.";
                case TextId.CommunicationNotAvailable: return "Služba TALTATIA Update Client není dostupná. Zkontrolujte, zda je spuštěna, a zkuste to prosím znovu.";
                case TextId.CommunicationGenericError: return "Při komunikaci se službou TALTATIA Update Client nastala chyba. Zkuste to prosím znovu.";
                case TextId.StartupOutOfMemory: return "Na stanici není dostatek paměti pro spuštění klienta TALTATIA.";
                case TextId.StartupDiskFull: return "Na stanici není dostatek volného místa pro spuštění klienta TALTATIA.";
                case TextId.StartupAccessDenied: return "Klient TALTATIA nemá dostatečná oprávnění pro přístup k potřebným souborům.";
                case TextId.StartupClientFilesInvalid: return "Některé potřebné soubory klienta TALTATIA chybí nebo jsou neplatné.";
                case TextId.StartupUnexpectedError: return "Při spuštění klienta TALTATIA nastala neočekávaná chyba.";
                case TextId.CommunicationConnectionInterrupted: return "Spojení se službou TALTATIA Update Client bylo přerušeno. Zkuste to prosím znovu.";
                case TextId.CommunicationServiceDisconnected: return "Služba TALTATIA Update Client neočekávaně ukončila spojení (pravděpodobně se restartuje). Zkuste to prosím znovu.";
                case TextId.NotSpecified: return "Nezadáno";
                case TextId.CommunicationServiceUnavailableFallback: return "Služba TALTATIA Update Client není dostupná. Je služba spuštěna?";
                case TextId.NoLabel: return "Bez popisku";
                case TextId.NoId: return "Bez ID";
                case TextId.NotDefined: return "Není definováno";
                case TextId.Starting: return "Spouštění...";
                // Keep the {0} slot when editing, because String.Format fills it from its first
                // argument. Adding a slot numbered higher than the arguments supplied makes the
                // call throw FormatException, while dropping {0} silently leaves the argument out.
                case TextId.TooManyAttemptsFormat: return "Příliš mnoho pokusů: {0}";
                case TextId.StartNonvisualResponseTimeout: return "Vypršel časový limit odpovědi StartNonvisual.";
                case TextId.VisualLoaderPathMissing: return "Chybí cesta k Visual loaderu.";
                // The four slots and their untranslated labels must stay in step with the other
                // five tables, because the same arguments are applied whichever language is
                // active.
                case TextId.VisualLoaderClassNotFoundFormat: return "Třída Visual loaderu nebyla nalezena. Path={0}, Assembly={1}, Types=[{2}], RuntimeId={3}";
                case TextId.VisualLoaderEntrypointNotFound: return "Entrypoint Visual loaderu nebyl nalezen. Očekává se RunFromCommunicationServiceSession(request).";
                case TextId.VisualLoaderEntrypointRequestTypeMissing: return "Chybí typ požadavku entrypointu Visual loaderu.";
                case TextId.NamedPipeChunkSizeInvalid: return "Neplatná velikost chunku pojmenované roury.";
                case TextId.NamedPipePayloadLengthInvalid: return "Neplatná délka payloadu pojmenované roury.";
                case TextId.NamedPipeChunkedPayloadHeaderInvalid: return "Neplatná hlavička chunkovaného payloadu.";
                case TextId.NamedPipeChunkLengthInvalid: return "Neplatná délka chunku pojmenované roury.";
                case TextId.NamedPipeChunkHeaderInvalid: return "Neplatná hlavička chunku pojmenované roury.";
                case TextId.NamedPipeChunkHeaderMismatch: return "Hlavička chunku pojmenované roury neodpovídá očekávání.";
                case TextId.NamedPipeChunkPayloadOutOfBounds: return "Payload chunku pojmenované roury je mimo povolený rozsah.";
                case TextId.NamedPipeStreamClosedWhileReading: return "Proud pojmenované roury se během čtení uzavřel.";
                // Falls back per key to English rather than to the key name, so a missing Czech
                // text shows an English sentence. Only a key missing from the English table as
                // well shows its enum name.
                default: return GetTextEn(textId);
            }
        }

        /// <summary>
        /// Slovak table, with the same structure and forty cases as GetTextCs. It is reached only
        /// when the code is exactly "sk"; no alias mapping like the one for "cz" exists for it.
        /// </summary>
        private static string GetTextSk(TextId textId)
        {
            switch (textId)
            {
                case TextId.AppConnectFailed: return "Nepodarilo sa nadviazať spojenie s aplikačným serverom.\r\nProsím, počkajte alebo kontaktujte administrátora.";
                case TextId.AppStartupFailed: return "Nepodarilo sa spustiť klienta TALTATIA.";
                case TextId.AppErrorTitle: return "Chyba aplikácie Taltatia.";
                case TextId.ServiceConnectFailed: return "Nepodarilo sa nadviazať spojenie so službou TALTATIA Update Client.\r\nSkontrolujte, či je služba spustená, alebo kontaktujte administrátora.";
                case TextId.Attempt: return "Pokus";
                case TextId.IncorrectClientInstall: return "Inštalácia klienta je nesprávna";
                case TextId.SplashConnectService: return "Pokúšam sa pripojiť k službe";
                case TextId.SplashProgressText: return "Načítavam aplikáciu";
                case TextId.CommunicationInvalidResponse: return "Služba TALTATIA Update Client vrátila neplatnú odpoveď.";
                case TextId.CommunicationReportsError: return "Služba TALTATIA Update Client hlási chybu.";
                case TextId.CommunicationTimeout: return "Služba TALTATIA Update Client neodpovedala včas. Skúste to prosím znova.";
                case TextId.CommunicationNotAvailable: return "Služba TALTATIA Update Client nie je dostupná. Skontrolujte, či je spustená, a skúste to prosím znova.";
                case TextId.CommunicationGenericError: return "Pri komunikácii so službou TALTATIA Update Client nastala chyba. Skúste to prosím znova.";
                case TextId.StartupOutOfMemory: return "Na stanici nie je dostatok pamäte na spustenie klienta TALTATIA.";
                case TextId.StartupDiskFull: return "Na stanici nie je dostatok voľného miesta na spustenie klienta TALTATIA.";
                case TextId.StartupAccessDenied: return "Klient TALTATIA nemá dostatočné oprávnenia na prístup k potrebným súborom.";
                case TextId.StartupClientFilesInvalid: return "Niektoré potrebné súbory klienta TALTATIA chýbajú alebo sú neplatné.";
                case TextId.StartupUnexpectedError: return "Pri spustení klienta TALTATIA nastala neočakávaná chyba.";
                case TextId.CommunicationConnectionInterrupted: return "Spojenie so službou TALTATIA Update Client bolo prerušené. Skúste to prosím znova.";
                case TextId.CommunicationServiceDisconnected: return "Služba TALTATIA Update Client neočakávane ukončila spojenie (pravdepodobne sa reštartuje). Skúste to prosím znova.";
                case TextId.NotSpecified: return "Nezadané";
                case TextId.CommunicationServiceUnavailableFallback: return "Služba TALTATIA Update Client nie je dostupná. Je služba spustená?";
                case TextId.NoLabel: return "Bez popisu";
                case TextId.NoId: return "Bez ID";
                case TextId.NotDefined: return "Nie je definované";
                case TextId.Starting: return "Spúšťanie...";
                // Same single {0} slot as every other table, so one formatting call works
                // whichever language is active.
                case TextId.TooManyAttemptsFormat: return "Príliš veľa pokusov: {0}";
                case TextId.StartNonvisualResponseTimeout: return "Vypršal časový limit odpovede StartNonvisual.";
                case TextId.VisualLoaderPathMissing: return "Chýba cesta k Visual loaderu.";
                case TextId.VisualLoaderClassNotFoundFormat: return "Trieda Visual loadera nebola nájdená. Path={0}, Assembly={1}, Types=[{2}], RuntimeId={3}";
                case TextId.VisualLoaderEntrypointNotFound: return "Entrypoint Visual loadera nebol nájdený. Očakáva sa RunFromCommunicationServiceSession(request).";
                case TextId.VisualLoaderEntrypointRequestTypeMissing: return "Chýba typ požiadavky entrypointu Visual loadera.";
                case TextId.NamedPipeChunkSizeInvalid: return "Neplatná veľkosť chunku pomenovanej rúry.";
                case TextId.NamedPipePayloadLengthInvalid: return "Neplatná dĺžka payloadu pomenovanej rúry.";
                case TextId.NamedPipeChunkedPayloadHeaderInvalid: return "Neplatná hlavička chunkovaného payloadu.";
                case TextId.NamedPipeChunkLengthInvalid: return "Neplatná dĺžka chunku pomenovanej rúry.";
                case TextId.NamedPipeChunkHeaderInvalid: return "Neplatná hlavička chunku pomenovanej rúry.";
                case TextId.NamedPipeChunkHeaderMismatch: return "Hlavička chunku pomenovanej rúry nezodpovedá očakávaniu.";
                case TextId.NamedPipeChunkPayloadOutOfBounds: return "Payload chunku pomenovanej rúry je mimo povoleného rozsahu.";
                case TextId.NamedPipeStreamClosedWhileReading: return "Prúd pomenovanej rúry sa počas čítania uzavrel.";
                // Same per-key English fallback as in the Czech table, for keys that have no
                // Slovak text.
                default: return GetTextEn(textId);
            }
        }

        /// <summary>
        /// English table, the final fallback for every other table and for every language code that
        /// GetText does not handle. Its default does not delegate further, which ends the chain of
        /// fallbacks.
        /// </summary>
        private static string GetTextEn(TextId textId)
        {
            switch (textId)
            {
                case TextId.AppConnectFailed: return "Failed to establish a connection to the application server.\r\nPlease wait or contact administrator.";
                case TextId.AppStartupFailed: return "Failed to start the TALTATIA client.";
                case TextId.AppErrorTitle: return "Taltatia client exception";
                case TextId.ServiceConnectFailed: return "Failed to establish a connection to the TALTATIA Update Client service.\r\nCheck that the service is running or contact administrator.";
                case TextId.Attempt: return "Attempt";
                case TextId.IncorrectClientInstall: return "Client installation is incorrect";
                case TextId.SplashConnectService: return "Connecting to service";
                case TextId.SplashProgressText: return "Loading application";
                case TextId.CommunicationInvalidResponse: return "The TALTATIA Update Client service returned an invalid response.";
                case TextId.CommunicationReportsError: return "The TALTATIA Update Client service reports an error.";
                case TextId.CommunicationTimeout: return "The TALTATIA Update Client service did not respond in time. Please try again.";
                case TextId.CommunicationNotAvailable: return "The TALTATIA Update Client service is not available. Check that the service is running and try again.";
                case TextId.CommunicationGenericError: return "An error occurred while communicating with the TALTATIA Update Client service. Please try again.";
                case TextId.StartupOutOfMemory: return "There is not enough memory on this workstation to start the TALTATIA client.";
                case TextId.StartupDiskFull: return "There is not enough free disk space on this workstation to start the TALTATIA client.";
                case TextId.StartupAccessDenied: return "The TALTATIA client does not have sufficient permissions to access required files.";
                case TextId.StartupClientFilesInvalid: return "Some required TALTATIA client files are missing or invalid.";
                case TextId.StartupUnexpectedError: return "An unexpected error occurred while starting the TALTATIA client.";
                case TextId.CommunicationConnectionInterrupted: return "Connection to the TALTATIA Update Client service was interrupted. Please try again.";
                case TextId.CommunicationServiceDisconnected: return "The TALTATIA Update Client service unexpectedly closed the connection (it is likely restarting). Please try again.";
                case TextId.NotSpecified: return "Not specified";
                case TextId.CommunicationServiceUnavailableFallback: return "The TALTATIA Update Client service is not available. Is the service running?";
                case TextId.NoLabel: return "No label";
                case TextId.NoId: return "No ID";
                case TextId.NotDefined: return "Not defined";
                case TextId.Starting: return "Starting...";
                // This English format also serves every language without its own table, so its
                // slot layout sets the number of arguments that formatting calls must supply.
                case TextId.TooManyAttemptsFormat: return "Too many attempts: {0}";
                case TextId.StartNonvisualResponseTimeout: return "StartNonvisual response timeout.";
                case TextId.VisualLoaderPathMissing: return "Visual loader path is missing.";
                case TextId.VisualLoaderClassNotFoundFormat: return "Visual loader class not found. Path={0}, Assembly={1}, Types=[{2}], RuntimeId={3}";
                case TextId.VisualLoaderEntrypointNotFound: return "Visual loader entrypoint not found. Expected RunFromCommunicationServiceSession(request).";
                case TextId.VisualLoaderEntrypointRequestTypeMissing: return "Visual loader entrypoint request type is missing.";
                case TextId.NamedPipeChunkSizeInvalid: return "Named pipe chunk size is invalid.";
                case TextId.NamedPipePayloadLengthInvalid: return "Named pipe payload length is invalid.";
                case TextId.NamedPipeChunkedPayloadHeaderInvalid: return "Chunked payload header is invalid.";
                case TextId.NamedPipeChunkLengthInvalid: return "Named pipe chunk length is invalid.";
                case TextId.NamedPipeChunkHeaderInvalid: return "Named pipe chunk header is invalid.";
                case TextId.NamedPipeChunkHeaderMismatch: return "Named pipe chunk header does not match.";
                case TextId.NamedPipeChunkPayloadOutOfBounds: return "Named pipe chunk payload is out of bounds.";
                case TextId.NamedPipeStreamClosedWhileReading: return "Named pipe stream closed while reading.";
                // Last resort: ToString on an enum value gives its member name, so an untranslated
                // NoId would show as "NoId". A value with no member, such as (TextId)99, gives
                // "99".
                default: return textId.ToString();
            }
        }

        /// <summary>
        /// German table, with forty cases. It is reached for any culture whose language code is
        /// "de", whatever the region, for example de-DE, de-AT or de-CH.
        /// </summary>
        private static string GetTextDe(TextId textId)
        {
            switch (textId)
            {
                case TextId.AppConnectFailed: return "Die Verbindung zum Anwendungsserver konnte nicht hergestellt werden.\r\nBitte warten Sie oder kontaktieren Sie den Administrator.";
                case TextId.AppStartupFailed: return "Der TALTATIA-Client konnte nicht gestartet werden.";
                case TextId.AppErrorTitle: return "Taltatia-Clientfehler.";
                case TextId.ServiceConnectFailed: return "Die Verbindung zum Dienst TALTATIA Update Client konnte nicht hergestellt werden.\r\nPrüfen Sie, ob der Dienst läuft, oder kontaktieren Sie den Administrator.";
                case TextId.Attempt: return "Versuch";
                case TextId.IncorrectClientInstall: return "Die Client-Installation ist fehlerhaft";
                case TextId.SplashConnectService: return "Verbindung zum Dienst wird hergestellt";
                case TextId.SplashProgressText: return "Anwendung wird geladen";
                case TextId.CommunicationInvalidResponse: return "Der Dienst TALTATIA Update Client hat eine ungültige Antwort zurückgegeben.";
                case TextId.CommunicationReportsError: return "Der Dienst TALTATIA Update Client meldet einen Fehler.";
                case TextId.CommunicationTimeout: return "Der Dienst TALTATIA Update Client hat nicht rechtzeitig geantwortet. Bitte versuchen Sie es erneut.";
                case TextId.CommunicationNotAvailable: return "Der Dienst TALTATIA Update Client ist nicht verfügbar. Prüfen Sie, ob der Dienst läuft, und versuchen Sie es erneut.";
                case TextId.CommunicationGenericError: return "Bei der Kommunikation mit dem Dienst TALTATIA Update Client ist ein Fehler aufgetreten. Bitte versuchen Sie es erneut.";
                case TextId.StartupOutOfMemory: return "Auf dieser Arbeitsstation ist nicht genügend Arbeitsspeicher vorhanden, um den TALTATIA-Client zu starten.";
                case TextId.StartupDiskFull: return "Auf dieser Arbeitsstation ist nicht genügend freier Speicherplatz vorhanden, um den TALTATIA-Client zu starten.";
                case TextId.StartupAccessDenied: return "Der TALTATIA-Client hat keine ausreichenden Berechtigungen, um auf erforderliche Dateien zuzugreifen.";
                case TextId.StartupClientFilesInvalid: return "Einige erforderliche Dateien des TALTATIA-Clients fehlen oder sind ungültig.";
                case TextId.StartupUnexpectedError: return "Beim Starten des TALTATIA-Clients ist ein unerwarteter Fehler aufgetreten.";
                case TextId.CommunicationConnectionInterrupted: return "Die Verbindung zum Dienst TALTATIA Update Client wurde unterbrochen. Bitte versuchen Sie es erneut.";
                case TextId.CommunicationServiceDisconnected: return "Der Dienst TALTATIA Update Client hat die Verbindung unerwartet geschlossen (wird wahrscheinlich neu gestartet). Bitte versuchen Sie es erneut.";
                case TextId.NotSpecified: return "Nicht angegeben";
                case TextId.CommunicationServiceUnavailableFallback: return "Der Dienst TALTATIA Update Client ist nicht verfügbar. Läuft der Dienst?";
                case TextId.NoLabel: return "Ohne Bezeichnung";
                case TextId.NoId: return "Keine ID";
                case TextId.NotDefined: return "Nicht definiert";
                case TextId.Starting: return "Starten...";
                // Same single {0} slot as the other tables, placed at the end after the colon as
                // in English.
                case TextId.TooManyAttemptsFormat: return "Zu viele Versuche: {0}";
                case TextId.StartNonvisualResponseTimeout: return "Zeitüberschreitung bei StartNonvisual-Antwort.";
                case TextId.VisualLoaderPathMissing: return "Der Pfad zum Visual Loader fehlt.";
                case TextId.VisualLoaderClassNotFoundFormat: return "Visual-Loader-Klasse nicht gefunden. Path={0}, Assembly={1}, Types=[{2}], RuntimeId={3}";
                case TextId.VisualLoaderEntrypointNotFound: return "Visual-Loader-Entrypoint nicht gefunden. Erwartet wird RunFromCommunicationServiceSession(request).";
                case TextId.VisualLoaderEntrypointRequestTypeMissing: return "Der Anforderungstyp des Visual-Loader-Entrypoints fehlt.";
                case TextId.NamedPipeChunkSizeInvalid: return "Ungültige Chunk-Größe der Named Pipe.";
                case TextId.NamedPipePayloadLengthInvalid: return "Ungültige Nutzdatenlänge der Named Pipe.";
                case TextId.NamedPipeChunkedPayloadHeaderInvalid: return "Ungültiger Header für chunked Payload.";
                case TextId.NamedPipeChunkLengthInvalid: return "Ungültige Chunk-Länge der Named Pipe.";
                case TextId.NamedPipeChunkHeaderInvalid: return "Ungültiger Chunk-Header der Named Pipe.";
                case TextId.NamedPipeChunkHeaderMismatch: return "Der Chunk-Header der Named Pipe stimmt nicht überein.";
                case TextId.NamedPipeChunkPayloadOutOfBounds: return "Die Chunk-Nutzdaten der Named Pipe liegen außerhalb des zulässigen Bereichs.";
                case TextId.NamedPipeStreamClosedWhileReading: return "Der Named-Pipe-Stream wurde während des Lesens geschlossen.";
                // Falls back per key to English for keys that have no German text.
                default: return GetTextEn(textId);
            }
        }

        /// <summary>
        /// Polish table, with forty cases. It is reached when the language code is "pl", and
        /// otherwise works like the Czech table.
        /// </summary>
        private static string GetTextPl(TextId textId)
        {
            switch (textId)
            {
                case TextId.AppConnectFailed: return "Nie udało się nawiązać połączenia z serwerem aplikacji.\r\nProszę poczekać lub skontaktować się z administratorem.";
                case TextId.AppStartupFailed: return "Nie udało się uruchomić klienta TALTATIA.";
                case TextId.AppErrorTitle: return "Błąd klienta Taltatia.";
                case TextId.ServiceConnectFailed: return "Nie udało się nawiązać połączenia z usługą TALTATIA Update Client.\r\nSprawdź, czy usługa działa, lub skontaktuj się z administratorem.";
                case TextId.Attempt: return "Próba";
                case TextId.IncorrectClientInstall: return "Instalacja klienta jest nieprawidłowa";
                case TextId.SplashConnectService: return "Łączenie z usługą";
                case TextId.SplashProgressText: return "Ładowanie aplikacji";
                case TextId.CommunicationInvalidResponse: return "Usługa TALTATIA Update Client zwróciła nieprawidłową odpowiedź.";
                case TextId.CommunicationReportsError: return "Usługa TALTATIA Update Client zgłasza błąd.";
                case TextId.CommunicationTimeout: return "Usługa TALTATIA Update Client nie odpowiedziała na czas. Spróbuj ponownie.";
                case TextId.CommunicationNotAvailable: return "Usługa TALTATIA Update Client jest niedostępna. Sprawdź, czy działa, i spróbuj ponownie.";
                case TextId.CommunicationGenericError: return "Wystąpił błąd podczas komunikacji z usługą TALTATIA Update Client. Spróbuj ponownie.";
                case TextId.StartupOutOfMemory: return "Na stacji roboczej brakuje pamięci do uruchomienia klienta TALTATIA.";
                case TextId.StartupDiskFull: return "Na stacji roboczej brakuje wolnego miejsca na dysku do uruchomienia klienta TALTATIA.";
                case TextId.StartupAccessDenied: return "Klient TALTATIA nie ma wystarczających uprawnień dostępu do wymaganych plików.";
                case TextId.StartupClientFilesInvalid: return "Niektóre wymagane pliki klienta TALTATIA są brakujące lub nieprawidłowe.";
                case TextId.StartupUnexpectedError: return "Podczas uruchamiania klienta TALTATIA wystąpił nieoczekiwany błąd.";
                case TextId.CommunicationConnectionInterrupted: return "Połączenie z usługą TALTATIA Update Client zostało przerwane. Spróbuj ponownie.";
                case TextId.CommunicationServiceDisconnected: return "Usługa TALTATIA Update Client nieoczekiwanie zamknęła połączenie (prawdopodobnie jest restartowana). Spróbuj ponownie.";
                case TextId.NotSpecified: return "Nie podano";
                case TextId.CommunicationServiceUnavailableFallback: return "Usługa TALTATIA Update Client jest niedostępna. Czy usługa działa?";
                case TextId.NoLabel: return "Brak etykiety";
                case TextId.NoId: return "Brak ID";
                case TextId.NotDefined: return "Nie zdefiniowano";
                case TextId.Starting: return "Uruchamianie...";
                // Keep the {0} slot when editing, because the same formatting call is used for
                // every language.
                case TextId.TooManyAttemptsFormat: return "Zbyt wiele prób: {0}";
                case TextId.StartNonvisualResponseTimeout: return "Przekroczono limit czasu odpowiedzi StartNonvisual.";
                case TextId.VisualLoaderPathMissing: return "Brakuje ścieżki do Visual loadera.";
                case TextId.VisualLoaderClassNotFoundFormat: return "Nie znaleziono klasy Visual loadera. Path={0}, Assembly={1}, Types=[{2}], RuntimeId={3}";
                case TextId.VisualLoaderEntrypointNotFound: return "Nie znaleziono punktu wejścia Visual loadera. Oczekiwano RunFromCommunicationServiceSession(request).";
                case TextId.VisualLoaderEntrypointRequestTypeMissing: return "Brakuje typu żądania punktu wejścia Visual loadera.";
                case TextId.NamedPipeChunkSizeInvalid: return "Nieprawidłowy rozmiar fragmentu named pipe.";
                case TextId.NamedPipePayloadLengthInvalid: return "Nieprawidłowa długość ładunku named pipe.";
                case TextId.NamedPipeChunkedPayloadHeaderInvalid: return "Nieprawidłowy nagłówek chunkowanego ładunku.";
                case TextId.NamedPipeChunkLengthInvalid: return "Nieprawidłowa długość fragmentu named pipe.";
                case TextId.NamedPipeChunkHeaderInvalid: return "Nieprawidłowy nagłówek fragmentu named pipe.";
                case TextId.NamedPipeChunkHeaderMismatch: return "Nagłówek fragmentu named pipe nie jest zgodny.";
                case TextId.NamedPipeChunkPayloadOutOfBounds: return "Dane fragmentu named pipe wykraczają poza dozwolony zakres.";
                case TextId.NamedPipeStreamClosedWhileReading: return "Strumień named pipe został zamknięty podczas odczytu.";
                // Falls back per key to English for keys that have no Polish text.
                default: return GetTextEn(textId);
            }
        }

        /// <summary>
        /// Hungarian table, with forty cases. It is reached when the language code is "hu". Like
        /// the other non-English tables, it defers to English only for keys it lacks.
        /// </summary>
        private static string GetTextHu(TextId textId)
        {
            switch (textId)
            {
                case TextId.AppConnectFailed: return "Nem sikerült kapcsolatot létesíteni az alkalmazásszerverrel.\r\nKérjük, várjon, vagy lépjen kapcsolatba a rendszergazdával.";
                case TextId.AppStartupFailed: return "A TALTATIA kliens indítása nem sikerült.";
                case TextId.AppErrorTitle: return "Taltatia klienshiba.";
                case TextId.ServiceConnectFailed: return "Nem sikerült kapcsolódni a TALTATIA Update Client szolgáltatáshoz.\r\nEllenőrizze, hogy fut-e a szolgáltatás, vagy lépjen kapcsolatba a rendszergazdával.";
                case TextId.Attempt: return "Próbálkozás";
                case TextId.IncorrectClientInstall: return "A kliens telepítése hibás";
                case TextId.SplashConnectService: return "Kapcsolódás a szolgáltatáshoz";
                case TextId.SplashProgressText: return "Alkalmazás betöltése";
                case TextId.CommunicationInvalidResponse: return "A TALTATIA Update Client szolgáltatás érvénytelen választ adott.";
                case TextId.CommunicationReportsError: return "A TALTATIA Update Client szolgáltatás hibát jelez.";
                case TextId.CommunicationTimeout: return "A TALTATIA Update Client szolgáltatás nem válaszolt időben. Kérjük, próbálja újra.";
                case TextId.CommunicationNotAvailable: return "A TALTATIA Update Client szolgáltatás nem érhető el. Ellenőrizze, hogy fut-e, és próbálja újra.";
                case TextId.CommunicationGenericError: return "Hiba történt a TALTATIA Update Client szolgáltatással való kommunikáció során. Kérjük, próbálja újra.";
                case TextId.StartupOutOfMemory: return "Nincs elegendő memória ezen az állomáson a TALTATIA kliens elindításához.";
                case TextId.StartupDiskFull: return "Nincs elegendő szabad lemezterület ezen az állomáson a TALTATIA kliens elindításához.";
                case TextId.StartupAccessDenied: return "A TALTATIA kliens nem rendelkezik elegendő jogosultsággal a szükséges fájlok eléréséhez.";
                case TextId.StartupClientFilesInvalid: return "A TALTATIA kliens néhány szükséges fájlja hiányzik vagy érvénytelen.";
                case TextId.StartupUnexpectedError: return "Váratlan hiba történt a TALTATIA kliens indítása során.";
                case TextId.CommunicationConnectionInterrupted: return "A TALTATIA Update Client szolgáltatással a kapcsolat megszakadt. Kérjük, próbálja újra.";
                case TextId.CommunicationServiceDisconnected: return "A TALTATIA Update Client szolgáltatás váratlanul lezárta a kapcsolatot (valószínűleg újraindul). Kérjük, próbálja újra.";
                case TextId.NotSpecified: return "Nincs megadva";
                case TextId.CommunicationServiceUnavailableFallback: return "A TALTATIA Update Client szolgáltatás nem érhető el. Fut a szolgáltatás?";
                case TextId.NoLabel: return "Nincs címke";
                case TextId.NoId: return "Nincs ID";
                case TextId.NotDefined: return "Nincs meghatározva";
                case TextId.Starting: return "Indítás...";
                case TextId.TooManyAttemptsFormat: return "Túl sok próbálkozás: {0}";
                case TextId.StartNonvisualResponseTimeout: return "A StartNonvisual válasz időtúllépést okozott.";
                case TextId.VisualLoaderPathMissing: return "Hiányzik a Visual loader elérési útja.";
                // The four slots and their untranslated labels match the other tables, so the same
                // four arguments format correctly here.
                case TextId.VisualLoaderClassNotFoundFormat: return "A Visual loader osztály nem található. Path={0}, Assembly={1}, Types=[{2}], RuntimeId={3}";
                case TextId.VisualLoaderEntrypointNotFound: return "A Visual loader belépési pontja nem található. Várt metódus: RunFromCommunicationServiceSession(request).";
                case TextId.VisualLoaderEntrypointRequestTypeMissing: return "Hiányzik a Visual loader belépési pont kérésének típusa.";
                case TextId.NamedPipeChunkSizeInvalid: return "Érvénytelen named pipe chunk méret.";
                case TextId.NamedPipePayloadLengthInvalid: return "Érvénytelen named pipe terheléshossz.";
                case TextId.NamedPipeChunkedPayloadHeaderInvalid: return "Érvénytelen chunkolt terhelésfejléc.";
                case TextId.NamedPipeChunkLengthInvalid: return "Érvénytelen named pipe chunk hossz.";
                case TextId.NamedPipeChunkHeaderInvalid: return "Érvénytelen named pipe chunk fejléc.";
                case TextId.NamedPipeChunkHeaderMismatch: return "A named pipe chunk fejléc nem egyezik.";
                case TextId.NamedPipeChunkPayloadOutOfBounds: return "A named pipe chunk terhelése kívül esik a megengedett tartományon.";
                case TextId.NamedPipeStreamClosedWhileReading: return "A named pipe adatfolyam olvasás közben bezárult.";
                // Falls back per key to English for keys that have no Hungarian text. If English
                // also lacks the key, the enum name is returned.
                default: return GetTextEn(textId);
            }
        }
    }
}
