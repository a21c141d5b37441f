/*
 * Turns a JSON print request into ESC/POS receipt output. The request is deserialized into a POS
 * object, whose header and settings maps supply the text and options. checkTypePrinter picks the
 * printer object that receives the bytes. printTestPrint writes a fixed test receipt and reports
 * the outcome as a string, while print routes a request to the label, invoice or store printing
 * path by its printFor setting.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using ESCPOS_NET;
using ESCPOS_NET.Emitters;
using ESCPOS_NET.Utilities;
using Newtonsoft.Json;


namespace MQTT.Printerpos
{
    public partial class PrinterService
    {
        /// <summary>
        /// Returns "Success", or the exception message when the print fails. The message also goes
        /// to the log.
        /// </summary>
        public string printTestPrint(dynamic request)
        {
            // Starting as a string means that if checkTypePrinter never returns, the catch's
            // IDisposable cast yields null and no dispose is attempted.
            dynamic printer = "";
            try
            {
                // The request must already be a JSON string, because DeserializeObject takes a
                // string.
                POS POSdata = JsonConvert.DeserializeObject<POS>(request);
                // The returned object is used through dynamic binding, so its Write and Dispose
                // calls are resolved only at runtime.
                printer = checkTypePrinter(printer, POSdata);


                // The path is handed to getLogoImage, whose image is printed centred at the top of
                // the receipt.
                string printerLogoPath = POSdata.settings["printLogoFile"];
                EPSON e = new EPSON();
                // The whole header block is combined into one byte array, so it is sent in a
                // single Write call.
                printer.Write(ByteSplicer.Combine(

                  e.CenterAlign(),
                  e.PrintImage(getLogoImage(printerLogoPath), true, true, 150, 1),
                  e.SetStyles(PrintStyle.DoubleWidth),
                  e.PrintLine(POSdata.header["hotelName"]),
                  e.SetStyles(PrintStyle.None),
                  e.PrintLine(POSdata.header["storeId"]),
                  e.PrintLine(POSdata.header["city"]),
                  e.PrintLine(POSdata.header["phone"]),
                  e.SetStyles(PrintStyle.None),
                  e.PrintLine(POSdata.header["licenceNo"]),
                  e.PrintLine(POSdata.header["taxNo"]),
                  e.SetStyles(PrintStyle.FontB),

                  e.PrintLine("********************************************************")

                  ));

                // Styles persist until the next SetStyles, so DoubleHeight also covers the blank
                // line after the wishing note. The four empty lines feed the paper past the ITF
                // barcode before FullCut.
                printer.Write(ByteSplicer.Combine(
                    e.CenterAlign(),
                    e.PrintQRCode(POSdata.header["website"], TwoDimensionCodeType.QRCODE_MODEL2, Size2DCode.NORMAL, CorrectionLevel2DCode.PERCENT_7),
                    e.SetStyles(PrintStyle.Underline),

                    e.PrintLine(POSdata.header["website"]),
                    e.SetStyles(PrintStyle.DoubleHeight),
                    e.PrintLine(POSdata.settings["wishingNote"]),
                    e.PrintLine(""),
                    e.SetBarcodeHeightInDots(300),
                    e.SetBarWidth(BarWidth.Default),
                    e.SetBarLabelPosition(BarLabelPrintPosition.Below),
                    e.PrintBarcode(BarcodeType.ITF, POSdata.header["barcode"], BarcodeCode.CODE_B),
                    e.PrintLine(""),
                    e.PrintLine(""),
                    e.PrintLine(""),
                    e.PrintLine(""),
                    e.FullCut()
                ));
                // Waits printTaskSec milliseconds, not seconds, before disposing, so the queued
                // bytes can reach the printer first. A missing or non-numeric value throws here,
                // and the catch disposes the printer.
                Task.Delay(Convert.ToInt32(POSdata.settings["printTaskSec"])).Wait();
                printer.Dispose();
            }
            catch (Exception e)
            {
                // Errors are returned rather than rethrown, so callers must compare the result
                // with "Success".
                Logger.LogInformation(e.Message);
                (printer as IDisposable)?.Dispose();
                return e.Message;
            }
            return "Success";
        }

        /// <summary>
        /// Unlike printTestPrint, this has no catch, so any failure propagates to the caller.
        /// </summary>
        public void print(dynamic request) {
            POS POSdata = JsonConvert.DeserializeObject<POS>(request);
            // The comparison is exact, and any printFor value other than the two matched ones goes
            // to printStorePrint.
            if (POSdata.settings["printFor"] == "label_print") {
                PrintLabel(POSdata);
            }
            else if (POSdata.settings["printFor"] == "invoice_print")
            {
                printInvoice(POSdata);
            }
            else {
                printStorePrint(POSdata);
            } 
        }
    }
}
