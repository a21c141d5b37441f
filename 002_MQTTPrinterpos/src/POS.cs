/*
 * Holds the data for one receipt as string totals and string-keyed dictionaries, with arrays of
 * dictionaries for repeating sections. It has no logic of its own; every member is a public
 * get/set property, so any code can read or assign it.
 */
using System.Collections.Generic;
using ESCPOS_NET;
using ESCPOS_NET.Emitters;
using ESCPOS_NET.Utilities;
using System.Data.SqlClient;
using Newtonsoft.Json;
using ESC_POS_USB_NET.Printer;

namespace MQTT.Printerpos
{
    public class POS
    {
        public string total { get; set; }
        public string grandTotal { get; set; }
        public string totalDiscount { get; set; }
        public Dictionary<string, string> labels { get; set; }
        public Dictionary<string, string> flags { get; set; }
        public Dictionary<string, string> customerInfo { get; set; }
        /// <summary>
        /// Each array element is one row of key/value strings, and rows keep their array order.
        /// </summary>
        public Dictionary<string, string>[] billSummary { get; set; }
        public Dictionary<string, string>[] paymentSummary { get; set; }
        public Dictionary<string, string> header { get; set; }
        public Dictionary<string, string>[] lineItems { get; set; }
        public Dictionary<string, string> settings { get; set; }
        public Dictionary<string, string>[] termesConditionsEn { get; set; }
        public Dictionary<string, string>[] termesConditionsAr { get; set; }
    }
}
