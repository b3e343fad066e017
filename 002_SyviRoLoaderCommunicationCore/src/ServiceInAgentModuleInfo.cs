using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// Класс описывающий сервис в агенте связи
    /// Содержит настройки и параметры подключения
    /// </summary>
    [Serializable]
    public class ServiceInAgentModuleInfo
    {
        #region Параметры и свойства


        /// <summary>
        /// Уникальное имя сервиса
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Тип модуля ["KNTP" - стандартный сервер KNTP, Другие варианты реализации в будующем] 
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Свойства сервиса в формате [имя-значение]
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Порт для подключения
        /// </summary>
        public int? Port { get; set; }

        /// <summary>
        /// Имя источника данных для подключения к базе точки доступа
        /// </summary>
        public List<string> DataSource { get; set; }

        /// <summary>
        /// Информация о сервисе
        /// </summary>
        public string Info { get; set; }
        /// <summary>
        /// Задействовать сервер автоматичеки при старте
        /// </summary>
        public bool? Listen { get; set; }


        #endregion
    }
}
