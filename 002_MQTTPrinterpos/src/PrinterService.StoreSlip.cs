/*
 * Builds an order slip from a POS object's header, labels, line items and settings, and sends it
 * to a printer in one of two command styles. The device returned by checkTypePrinter is held as
 * dynamic. The NETWORK branch writes ESC/POS byte blocks built with the EPSON emitter and
 * ByteSplicer. The USB branch calls formatting methods on the device object and ends with
 * PrintDocument. Both branches print the store header, the heading, the optional customer and date
 * fields, the item rows with add-ons and notes, a quantity total, the order note and the print
 * time. Any exception is caught, logged and returned as the result string.
 */
using ESCPOS_NET;
using ESCPOS_NET.Emitters;
using ESCPOS_NET.Utilities;
using ESC_POS_USB_NET.Printer;
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;

namespace MQTT.Printerpos
{
    public partial class PrinterService
    {
       

        /// <summary>
        /// Prints one order slip on the printer chosen by settings["printerType"] and returns
        /// "Success" or the exception message. Only NETWORK and USB produce output. For any other
        /// type, SERIAL included, nothing is printed and an error message is returned. Header,
        /// label and setting keys must all exist and be non-null, because values are compared
        /// with "" or upper-cased directly.
        /// </summary>
        public string printStorePrint(POS values)
        {
            // returnVal is set to "Success" only after a branch has finished and the printer type
            // check has passed.
            string returnVal = "";
            // device starts as an empty string. If checkTypePrinter throws, the catch block's
            // IDisposable cast then gives null and no Dispose is attempted.
            dynamic device = "";
            try
            {
                // The printer type is upper-cased before each comparison, so "network" or "Usb"
                // select the same branches as the upper-case forms.
                device = checkTypePrinter(device, values);

                if (values.settings["printerType"].ToUpper() == "NETWORK")
                {
                    String logoFile = values.settings["printLogoFile"];
                    EPSON e = new EPSON();

                    // Centre alignment and double width are sent before the hotel name. The style
                    // is reset to None right after the name, so store id, address, city and phone
                    // print centred at normal width.
                    device.Write(ByteSplicer.Combine(e.CenterAlign(), e.SetStyles(PrintStyle.DoubleWidth)));
                    device.Write(ByteSplicer.Combine(e.PrintLine(values.header["hotelName"]), e.SetStyles(PrintStyle.None)));

                    if (values.header["storeId"] != "") { device.Write(ByteSplicer.Combine(e.PrintLine(values.header["storeId"]))); }

                    device.Write(ByteSplicer.Combine(e.PrintLine(values.header["address"]), e.PrintLine(values.header["city"]), e.PrintLine(values.header["phone"])));

                    // The heading prints bold and double width while still centred. The bill
                    // number block that follows is the first one to switch to left alignment.
                    device.Write(ByteSplicer.Combine(e.PrintLine(""), e.SetStyles(PrintStyle.Bold | PrintStyle.DoubleWidth), e.PrintLine(values.labels["heading"])));
                    if (values.header["billNo"] != "")
                    { device.Write(ByteSplicer.Combine(e.PrintLine(""), e.LeftAlign(), e.SetStyles(PrintStyle.Bold | PrintStyle.DoubleWidth), e.PrintLine(values.header["billNo"]), e.SetStyles(PrintStyle.None))); }

                    if (values.header["customerName"] != "")
                    { device.Write(ByteSplicer.Combine(e.PrintLine(""), e.LeftAlign(), e.SetStyles(PrintStyle.Bold), e.PrintLine("Customer: " + values.header["customerName"]))); }
                    if (values.header["customerPhone"] != "")
                    { device.Write(ByteSplicer.Combine(e.LeftAlign(), e.SetStyles(PrintStyle.Bold), e.PrintLine("Phone: " + values.header["customerPhone"]))); }
                    if (values.header["dateOfReceipt"] != "")
                    { device.Write(ByteSplicer.Combine(e.PrintLine(""), e.LeftAlign(), e.SetStyles(PrintStyle.Bold), e.PrintLine("Date of Receipt: " + values.header["dateOfReceipt"]))); }
                    if (values.header["dateOfDelivery"] != "")
                    { device.Write(ByteSplicer.Combine(e.LeftAlign(), e.SetStyles(PrintStyle.Bold), e.PrintLine("Date of Delivery: " + values.header["dateOfDelivery"]))); }

                    // The column header joins the serial-number and item-name labels on the left
                    // with the quantity label, via EdgeAlignOrder. A 64-character dash rule in
                    // FontB follows it.
                    device.Write(ByteSplicer.Combine(e.PrintLine(""), e.SetStyles(PrintStyle.Bold), e.PrintLine(EdgeAlignOrder((values.labels["slno"] + " " + values.labels["itemName"]), " " + values.labels["qty"])), e.SetStyles(PrintStyle.FontB), e.PrintLine("----------------------------------------------------------------"), e.SetStyles(PrintStyle.None)));

                    // This sums the parsed quantities rather than counting rows. For example, rows
                    // with quantities "2" and "1.5" print "Total items : 3.5".
                    float totalQuantity = 0;

                    for (int i = 0; i < values.lineItems.Length; i++)
                    {
                        // Each row is laid out as serial number, space, name fitted to 37
                        // characters, two spaces, then quantity fitted to 5 characters. For the
                        // first item this is "1 " + itemName + "  " + qty.
                        String itemName = processStringLen(values.lineItems[i]["itemName"], 37, "end");
                        String qty = processStringLen(values.lineItems[i]["quantity"], 5, "begin");

                        // The invariant culture makes "1.5" mean one and a half on any machine. A
                        // value such as "1,5" or "" throws FormatException, and the rows already
                        // written stay printed when control jumps to the catch block.
                        totalQuantity += float.Parse(values.lineItems[i]["quantity"], CultureInfo.InvariantCulture);

                        device.Write(ByteSplicer.Combine(e.PrintLine(((i + 1).ToString() + " " + itemName + "  " + qty))));

                        // The flag must be exactly lowercase "true"; "True" skips the add-ons.
                        if (values.lineItems[i]["isaddons"].ToString() == "true")
                        {
                            // For example, "Cheese,2,1.50;Sauce,1,0.50;" splits into
                            // "Cheese,2,1.50", "Sauce,1,0.50" and a trailing empty entry. The
                            // first entry prints as "    Cheese-2 x 1.50".
                            String[] addonsList = values.lineItems[i]["addons"].Split(new Char[] { ';' });
                            foreach (var item in addonsList)
                            {
                                // An empty name ends the loop, which consumes the trailing empty
                                // entry left by a final semicolon. It also skips any entries that
                                // come after an empty one.
                                String addItemName = item.Split(new Char[] { ',' })[0]; if (addItemName == "") { break; }
                                // An entry with fewer than three comma-separated fields throws
                                // IndexOutOfRangeException, which ends the slip through the catch
                                // block.
                                String addItemQty = item.Split(new Char[] { ',' })[1];
                                String addItemValue = item.Split(new Char[] { ',' })[2];
                                device.Write(ByteSplicer.Combine(e.PrintLine("    " + addItemName + "-" + addItemQty + " x " + addItemValue)));
                            }
                        }
                        if (values.lineItems[i]["itemNote"] != "")
                        {
                            device.Write(ByteSplicer.Combine(e.PrintLine("  " + values.lineItems[i]["itemNote"])));

                        }
                        device.Write(ByteSplicer.Combine(e.PrintLine("")));
                    }

                    device.Write(ByteSplicer.Combine(e.SetStyles(PrintStyle.FontB), e.PrintLine("****************************************************************"), e.LeftAlign()));
                    device.Write(ByteSplicer.Combine(e.SetStyles(PrintStyle.Bold), e.PrintLine("Total items : " + totalQuantity.ToString()), e.SetStyles(PrintStyle.None), e.PrintLine(" ")));

                    if (values.header["orderNote"] != "")
                    { device.Write(ByteSplicer.Combine(e.SetStyles(PrintStyle.DoubleHeight), e.PrintLine(values.header["orderNote"]), e.SetStyles(PrintStyle.None), e.PrintLine(""))); }

                    // The "f" format uses the current culture's long date followed by its short
                    // time.
                    DateTime curDate = DateTime.Now;
                    device.Write(ByteSplicer.Combine(e.CenterAlign(), e.PrintLine("Printed on : " + curDate.ToString("f")), e.PrintLine(" ")));

                    // Three blank lines feed the paper past the cutter before the full cut.
                    device.Write(ByteSplicer.Combine(e.PrintLine(" "), e.PrintLine(" "), e.PrintLine(" "), e.FullCut()));
                    // Task.Delay takes milliseconds, so a setting of "2000" blocks this thread for
                    // two seconds before the device is disposed. A non-numeric value throws from
                    // Convert.ToInt32 and goes to the catch block, which disposes the device.
                    System.Threading.Tasks.Task.Delay(Convert.ToInt32(values.settings["printTaskSec"])).Wait();
                    device.Dispose();
                }

                // Unlike the NETWORK branch, this branch appends store id, address, city and phone
                // without checking them for empty values.
                if (values.settings["printerType"].ToUpper() == "USB")
                {
                    device.AlignCenter();
                    device.DoubleWidth3();
                    device.Append(values.header["hotelName"]);
                    device.NormalWidth();
                    device.Append(values.header["storeId"]);
                    device.Append(values.header["address"]);
                    device.Append(values.header["city"]);
                    device.Append(values.header["phone"]);
                    device.NewLines(2);

                    device.DoubleWidth2();
                    device.BoldMode(values.labels["heading"]);
                    device.NewLines(2);
                    device.NormalWidth();

                    device.NewLines(2);

                    device.AlignLeft();
                    if (values.header["billNo"] != "")
                    {
                        // translateHeader must equal "yes" exactly. When it does, each of the five
                        // optional fields first prints a fixed Arabic caption. The caption is
                        // rendered by ConvertArabicTextToImage with the same font, size, colours
                        // and dimensions each time, and the bitmap is disposed right after
                        // device.Image.
                        if (values.header["translateHeader"] == "yes")
                        {
                            string caption = "رقم الطلب ";
                            Bitmap captionImage = ConvertArabicTextToImage(caption, "Arial", 22, Color.White, Color.Black, 4500, 172);
                            device.Image(captionImage);
                            captionImage.Dispose();
                        }
                        device.DoubleWidth2();
                        device.BoldMode(values.header["billNo"]);
                        device.NormalWidth();

                        device.NewLines(2);
                    }
                    if (values.header["customerName"] != "")
                    {
                        if (values.header["translateHeader"] == "yes")
                        {
                            string caption = "العميل ";
                            Bitmap captionImage = ConvertArabicTextToImage(caption, "Arial", 22, Color.White, Color.Black, 4500, 172);
                            device.Image(captionImage);
                            captionImage.Dispose();
                        }
                        device.BoldMode("Customer: " + values.header["customerName"]);

                    }
                    if (values.header["customerPhone"] != "")
                    {
                        if (values.header["translateHeader"] == "yes")
                        {
                            string caption = "الجوال ";
                            Bitmap captionImage = ConvertArabicTextToImage(caption, "Arial", 22, Color.White, Color.Black, 4500, 172);
                            device.Image(captionImage);
                            captionImage.Dispose();
                        }
                        device.BoldMode("Phone: " + values.header["customerPhone"]);
                        device.NewLines(2);
                    }
                    if (values.header["dateOfReceipt"] != "")
                    {
                        if (values.header["translateHeader"] == "yes")
                        {
                            string caption = "تاريخ استلام";
                            Bitmap captionImage = ConvertArabicTextToImage(caption, "Arial", 22, Color.White, Color.Black, 4500, 172);
                            device.Image(captionImage);
                            captionImage.Dispose();
                        }
                        device.BoldMode("Date of Receipt: " + values.header["dateOfReceipt"]);
                    }
                    if (values.header["dateOfDelivery"] != "")
                    {
                        if (values.header["translateHeader"] == "yes")
                        {
                            string caption = "تاريخ التسليم";
                            Bitmap captionImage = ConvertArabicTextToImage(caption, "Arial", 22, Color.White, Color.Black, 4500, 172);
                            device.Image(captionImage);
                            captionImage.Dispose();
                        }
                        device.BoldMode("Date of Delivery: " + values.header["dateOfDelivery"]);
                        device.NewLines(2);
                    }

                    // This branch uses a fixed English column header instead of the labels
                    // dictionary.
                    device.Append("SL  Item                                   QTY");
                    device.Separator();
                    // Condensed mode covers only the item rows and is switched off right after the
                    // loop.
                    device.CondensedMode(ESC_POS_USB_NET.Enums.PrinterModeState.On);
                    float totalQuantity = 0;
                    for (int i = 0; i < values.lineItems.Length; i++)
                    {
                        String itemName = processStringLen(values.lineItems[i]["itemName"], 37, "end");
                        String qty = processStringLen(values.lineItems[i]["quantity"], 5, "begin");
                        totalQuantity += float.Parse(values.lineItems[i]["quantity"], CultureInfo.InvariantCulture);
                        device.Font((i + 1).ToString() + " " + itemName + "  " + qty, ESC_POS_USB_NET.Enums.Fonts.FontA);
                        if (values.lineItems[i]["isaddons"].ToString() == "true")
                        {
                            String[] addonsList = values.lineItems[i]["addons"].Split(new Char[] { ';' });
                            foreach (var item in addonsList)
                            {
                                // Add-ons are parsed by the same rules as in the NETWORK branch,
                                // but only the name is printed here, in FontB.
                                String addItemName = item.Split(new Char[] { ',' })[0]; if (addItemName == "") { break; }
                                String addItemQty = item.Split(new Char[] { ',' })[1];
                                String addItemValue = item.Split(new Char[] { ',' })[2];
                                device.Font("    " + addItemName, ESC_POS_USB_NET.Enums.Fonts.FontB);
                            }

                        }

                        if (values.lineItems[i]["itemNote"] != "")
                        {
                            device.Append("  " + values.lineItems[i]["itemNote"]);
                        }
                        device.NewLines(2);
                    }

                    device.CondensedMode(ESC_POS_USB_NET.Enums.PrinterModeState.Off);
                    device.Append(" ");
                    device.Separator('*');
                    device.DoubleWidth2();
                    // The total prints in double width with an equals sign, where the NETWORK
                    // branch uses a colon.
                    device.Font("Total items = " + totalQuantity.ToString(), ESC_POS_USB_NET.Enums.Fonts.FontB);

                    device.NormalWidth();
                    if (values.header["orderNote"] != "")
                    {
                        device.NewLines(2);
                        device.DoubleWidth2();
                        device.Font(values.header["orderNote"], ESC_POS_USB_NET.Enums.Fonts.FontA);
                        device.NormalWidth();
                    }
                    device.NewLines(2);
                    device.AlignCenter();
                    DateTime curDate = DateTime.Now;
                    device.Append("Printed on : " + curDate.ToString("f"));
                    device.AlignCenter();
                    device.FullPaperCut();
                    device.PrintDocument();

                }
                // This check runs after either branch. For any other type, for example "SERIAL",
                // it throws, so the caller receives this message instead of "Success".
                if (!new[] { "NETWORK", "USB" }.Contains(values.settings["printerType"].ToUpper()))
                {
                    throw new NotSupportedException("Cannot print a store slip on printer type " + values.settings["printerType"]);
                }
                returnVal = "Success";
                return returnVal;
            }
            catch (Exception ex)
            {
                // Only the message is logged. The device is disposed here when it is IDisposable,
                // including after a partial NETWORK print.
                Logger.LogInformation(ex.Message);
                (device as IDisposable)?.Dispose();

                return ex.Message;
            }
        }
    }
}
