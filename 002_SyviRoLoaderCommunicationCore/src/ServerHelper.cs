using System;
using System.IO;
using System.Net.Http;
using SyviRo.Loader.CommunicationCore.Utils;
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Every path getter here creates its folder when missing, so a call can fail on access rights;
    /// data folders sit under CommonApplicationData keyed by the domain friendly name, program
    /// folders under ProgramFiles keyed by the version folder name.
    /// </summary>
    public static class ServerHelper
    {      


        /// <summary>
        /// Получить имя папки с данными сервера (В данный момент данные используться сервере не используются ) 
        /// </summary>
        /// <returns></returns>
        public static string GetServerVersionFolderName()
        {
            // The domain data entry "DomainVersion" takes priority over the friendly name, so
            // program folders can be shared across domains of one version while data folders stay
            // per domain.
            if (TaltatiaAppDomain.CurrentDomain.GetData("DomainVersion") != null)
                return TaltatiaAppDomain.CurrentDomain.GetData("DomainVersion").ToString();
            else
                return TaltatiaAppDomain.CurrentDomain.FriendlyName;
        }




        #region Путь для данных VisLoader

        /// <summary>
        /// Получить путь к общей папке с данными VisLoader     
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathVisLoaderData()
        {
            // Data folders always use the friendly name, not GetServerVersionFolderName, so two
            // domains with one "DomainVersion" still get separate data.
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software", "Taltatia Server", TaltatiaAppDomain.CurrentDomain.FriendlyName, "VisLoader");
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }


        /// <summary>
        /// Получить путь к общей программной папке VisLoader 
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathVisLoaderProgramm()
        {
            string versionFolder = GetServerVersionFolderName();
            // Program folder depends on "DomainVersion" when it is set; changing that value moves
            // every program path at once.
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TALTATIA Software", "Taltatia Server", versionFolder, "VisLoader");
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }
        #endregion

        #region Путь для данных Client

        /// <summary>
        /// Получить путь к общей папке с данными Client     
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathClientData()
        {
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software", "Taltatia Server", TaltatiaAppDomain.CurrentDomain.FriendlyName, "Client");
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }

        /// <summary>
        /// Получить путь к общей программной папке Client 
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathClientProgram()
        {
            string versionFolder = GetServerVersionFolderName();
            // Same layout as the other program folders: ProgramFiles, vendor, product, version
            // folder, then "Client".
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TALTATIA Software", "Taltatia Server", versionFolder, "Client");
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }
        #endregion

        #region Путь для данных Communication modules
        /// <summary>
        /// Получить путь к общей папке с данными Communication     
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathCommunicationData()
        {
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software", "Taltatia Server", TaltatiaAppDomain.CurrentDomain.FriendlyName, "Communication");
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }


        /// <summary>
        /// Получить путь к общей программной папке Communication 
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathCommunicationProgramm()
        {
            string versionFolder = GetServerVersionFolderName();
            // Same layout as the other program folders, ending in "Communication".
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TALTATIA Software", "Taltatia Server", versionFolder, "Communication");
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }

        #endregion

        #region Путь для данных Loader modules
        /// <summary>
        /// Получить путь к общей папке с данными Loader     
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathLoaderData()
        {
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software", "Taltatia Server", TaltatiaAppDomain.CurrentDomain.FriendlyName, "Loader");
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }


        /// <summary>
        /// Получить путь к общей программной папке Loader 
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathLoaderProgram()
        {
            string versionFolder = GetServerVersionFolderName();
            // Same layout as the other program folders, ending in "Loader".
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TALTATIA Software", "Taltatia Server", versionFolder, "Loader");
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }

        #endregion






        /* Пути для Служба в агенте связи */

        #region Путь для данных CommunicationService
        /// <summary>
        /// Получить путь к общей папке с данными CommunicationService     
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathCommunicationServiceData()
        {
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software", "Taltatia Server", TaltatiaAppDomain.CurrentDomain.FriendlyName, "CommunicationService");
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }


        /// <summary>
        /// Получить путь к общей программной папке CommunicationService 
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathCommunicationServiceProgram()
        {

            string versionFolder = GetServerVersionFolderName();
            // Same layout as the other program folders, ending in "CommunicationService".
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TALTATIA Software", "Taltatia Server", versionFolder, "CommunicationService");
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }

        #endregion


        /// <summary>
        /// Получить путь папки с программой сервера связи 
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathProgramm()
            {
            string versionFolder = GetServerVersionFolderName();
            // This is the parent of the component program folders above, with no subfolder
            // appended.
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TALTATIA Software", "Taltatia Server", versionFolder);
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }

        /// <summary>
        /// Получить путь к общей программной папке сервера 
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathBaseProgram()
        {
            // An override path from the domain data "TALTATIA_DLL_BASE_PATH" is tried first; a blank
            // or missing value falls through to the default.
            string configuredBasePath = TaltatiaAppDomain.CurrentDomain.GetData("TALTATIA_DLL_BASE_PATH")?.ToString();

            if (!string.IsNullOrWhiteSpace(configuredBasePath))
            {
                // Strips spaces, surrounding quotes and trailing slashes, so a value like "
                // "C:\Libs\" " becomes C:\Libs.
                string normalizedBasePath = configuredBasePath.Trim().Trim('"').TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // The override is used only if it already exists; unlike the default path it is
                // never created here.
                if (Directory.Exists(normalizedBasePath))
                    return normalizedBasePath;
            }

            string versionFolder = GetServerVersionFolderName();
            // Here "Base" comes before the version folder, the reverse of the other program paths,
            // giving ...\Taltatia Server\Base\<version>.
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TALTATIA Software", "Taltatia Server", "Base", versionFolder);
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }

        /// <summary>
        /// Получить путь папки с данными для домена 
        /// </summary>
        /// <returns></returns>
        public static string GetServerFolderPathData()
        {
            // Parent of all per-component data folders for this domain.
            string serverFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALTATIA Software", "Taltatia Server", TaltatiaAppDomain.CurrentDomain.FriendlyName);
            // Если нет данной папки то создаим ее
            if (!Directory.Exists(serverFolderPath))
                Directory.CreateDirectory(serverFolderPath);
            return serverFolderPath;
        }
    }
}
