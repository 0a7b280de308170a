using Newtonsoft.Json;
using System;

namespace NorbeRex.FiscalDriveModels
{
    /// <summary>
    /// Параметры закрытия Z отчета
    /// </summary>
    public class CloseZReportParamModel
    {
        /// <summary>
        /// Factory ID
        /// </summary>
        public string FactoryID { get; set; }

        /// <summary>
        /// Дата и время закрытия отчета (локальное) yyyy-MM-dd HH:mm:ss
        /// </summary>
        [JsonProperty("Time", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(DateFormatConverter), "yyyy-MM-dd HH:mm:ss")]
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// Результат закрытия Z отчета
    /// </summary>
    public class CloseZReportResultModel
    {
        /// <summary>
        /// Версия проекта
        /// </summary>
        public string AppletVersion { get; set; }

        /// <summary>
        /// Количество неотправленных Z отчетов
        /// </summary>
        public uint UnsentZReportsCount { get; set; }

        /// <summary>
        /// Количество ошибок при отправке
        /// </summary>
        public uint ErrorsCount { get; set; }

        /// <summary>
        /// Z-отчетов ожидают очереди отправки
        /// </summary>
        public uint AwaitingToSendZReportsCount { get; set; }

        /// <summary>
        /// Серийный номер фискального устройства
        /// </summary>
        public string fiscalSn { get; set; }
    }

    /// <summary>
    /// Конвертер для форматирования дат
    /// </summary>
    public class DateFormatConverter : JsonConverter
    {
        private readonly string _dateFormat;

        public DateFormatConverter(string dateFormat)
        {
            _dateFormat = dateFormat;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is DateTime dateTime)
            {
                writer.WriteValue(dateTime.ToString(_dateFormat));
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return existingValue;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime);
        }
    }
}
