namespace NorbeRex.FiscalDriveModels
{
    /// <summary>
    /// Результат отправки чека
    /// </summary>
    public class SendReceiptResultModel
    {
        /// <summary>
        /// Версия Аплета
        /// </summary>
        public string AppletVersion { get; set; }
        /// <summary>
        /// Количество операций, стоящих в очереди на отправку
        /// </summary>
        public int QueuedToSendCount { get; set; }
    }
}
