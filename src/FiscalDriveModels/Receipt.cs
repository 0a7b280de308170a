/*
 * Models a sale receipt with its lines and payments. Items starts as an empty list, so lines can
 * be added right away, and ConfirmTasnifStatus starts false.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace NorbeRex.FiscalDriveModels
{
    public class Receipt
    {
        /// <summary>
        /// DateTime is a value type, so the null-ignore setting never drops Time; an unset Time is
        /// still sent, holding DateTime.MinValue.
        /// </summary>
        [JsonProperty(PropertyName = "Time", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(DateFormatConverter), "yyyy-MM-dd HH:mm:ss")]
        public DateTime Time { get; set; }

        public List<Item> Items { get; set; } = new List<Item>();

        public long ReceivedCash { get; set; }

        public long ReceivedCard { get; set; }

        public ExtraInfo ExtraInfo { get; set; }

        public int Type { get; set; }

        public Location Location { get; set; }

        public SenderInfo SenderInfo { get; set; }

        public string OrderId { get; set; }

        public bool ConfirmTasnifStatus { get; set; } = false;
    }
}
