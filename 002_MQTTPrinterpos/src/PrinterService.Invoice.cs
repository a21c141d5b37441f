/*
 * Prints one bill from a POS object, choosing one of three output paths by
 * settings["printerType"]. SERIAL and NETWORK build ESC/POS byte arrays with the ESCPOS_NET EPSON
 * emitter. They push those arrays through printer.Write one block at a time, then wait and dispose
 * the printer. USB drives the printer object through Append, Image and style calls and ends with
 * PrintDocument. All three paths read the same header, labels, flags, settings, lineItems,
 * paymentSummary and billSummary data, and NETWORK and USB also print Arabic text and
 * terms-and-conditions blocks as bitmaps. checkTypePrinter supplies the printer object;
 * EdgeAlign*, processStringLen, ConvertArabicTextToImage, ImageToPngBytes, getLogoImage and
 * Base64StringToBitmap supply text layout and images.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using ESCPOS_NET;
using ESCPOS_NET.Emitters;
using ESCPOS_NET.Utilities;
using ESC_POS_USB_NET.Printer;
using ESC_POS_USB_NET.Enums;
using System.Linq;

namespace MQTT.Printerpos
{
    public partial class PrinterService
    {

        /// <summary>
        /// Prints one bill for the printer named in settings["printerType"] (SERIAL, NETWORK or
        /// USB, any case). Returns "Success" once the chosen branch has sent its output, or the
        /// exception message if any step throws. Any other printer type sends nothing and returns
        /// an error message.
        /// </summary>
        public string printInvoice(POS values)
        {
            // Stays empty on the early return for a blank item-name label. In that case callers
            // get "" rather than "Success" or an error message.
            string result = "";
            // Declared dynamic so member calls bind at run time. The SERIAL and NETWORK branches
            // call Write with byte arrays, while the USB branch calls Append, Image, BoldMode and
            // similar on the same variable. If the returned object lacks a member, the call fails
            // only when reached, and the error lands in the catch.
            dynamic printer = "";
            try
            {
                // Checks the column label for item names, not any line item. A blank label stops
                // before a printer is created, so nothing is sent and nothing needs disposing.
                if (String.IsNullOrEmpty(values.labels["itemName"]))
                {
                    Logger.LogInformation("Invalid Item Name");
                    return result;
                }
    
                // The printer object must exist before any branch writes to it. If it cannot be
                // created, the exception goes to the catch, which returns its message.
                printer = checkTypePrinter(printer,values);
                // The three type checks are separate ifs, not else-ifs, but the upper-cased values
                // differ, so at most one branch runs. Matching ignores case: "serial", "Serial"
                // and "SERIAL" all select this branch.
                if (values.settings["printerType"].ToUpper() == "SERIAL")
                {
                    
                    // Here printLogoFile is handed to getLogoImage as a path. The USB branch reads
                    // the same setting as base64 image data instead.
                    string imagePath = values.settings["printLogoFile"];
                                        
                    // The emitter only produces byte arrays; nothing reaches the printer until
                    // each combined array is passed to Write. Alignment and styles set in one
                    // Write stay in force for later writes until changed.
                    var e = new EPSON();
    
                    // The flag must equal the exact string "true", so "True" or "1" prints no
                    // logo. Both paths leave centered, double-width text for the hotel name and
                    // reset to no style right after it.
                    if(values.flags["logo"] == "true")
                    {
                        printer.Write(ByteSplicer.Combine(e.CenterAlign(),
                                e.PrintImage(getLogoImage(imagePath), true, true, 150, 1),
                                e.SetStyles(PrintStyle.DoubleWidth)
                            ));
                        printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["hotelName"]), e.SetStyles(PrintStyle.None)));
                    }
                    else{
                        printer.Write(ByteSplicer.Combine(e.CenterAlign(),e.SetStyles(PrintStyle.DoubleWidth)));
                        printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["hotelName"]), e.SetStyles(PrintStyle.None)));
                    }
                    // Optional header lines such as the store id print only when non-empty.
                    // Address, city and phone below are always printed, so empty values give blank
                    // lines.
                    if (values.header["storeId"] != ""){ printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["storeId"]))); }
                    printer.Write(ByteSplicer.Combine(
                            e.PrintLine(values.header["address"]),
                            e.PrintLine(values.header["city"]),
                            e.PrintLine(values.header["phone"]),
                            e.SetStyles(PrintStyle.None),e.PrintLine(""),e.PrintLine(values.labels["heading"])
                    ));
                    // Left alignment set here carries through the licence, tax and reference lines
                    // and into the item table.
                    printer.Write(ByteSplicer.Combine(
                            e.PrintLine(""),
                            e.LeftAlign()
                    ));
    
                    if (values.header["licenceNo"] != ""){ printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["licenceNo"]))); }
                    if (values.header["taxNo"] != ""){ printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["taxNo"]))); }
    
                    // Rules are printed in FontB and column labels in bold. The label order
                    // (amount, quantity, rate) matches the order in which each item row below
                    // joins itemAmount, quantity and rate. The bill number and the date, with a
                    // leading space, go to EdgeAlignOrder, which builds the single printed line.
                    printer.Write(ByteSplicer.Combine(
                    e.SetStyles(PrintStyle.FontB),
                    e.PrintLine("--------------------------------------------------------"),
                    e.SetStyles(PrintStyle.None),
                    e.LeftAlign(),
                    e.PrintLine(values.labels["refNumber"]),
                    e.PrintLine(EdgeAlignOrder((values.header["billNo"]), " " + values.header["dateOfBill"])),
                    e.SetStyles(PrintStyle.FontB),
                    e.PrintLine("--------------------------------------------------------"),
                    e.SetStyles(PrintStyle.Bold),
                    e.PrintLine(EdgeAlignOrder((values.labels["slno"] + " " + values.labels["itemName"]), values.labels["amount"] + " " + values.labels["qty"] + " " + values.labels["rate"])),
                    e.SetStyles(PrintStyle.FontB),
                    e.PrintLine("--------------------------------------------------------")
                    ));
    
    
                   
                    // Rows are numbered from 1. For each item, the number and name form the left
                    // part and the three values, joined by three spaces, the right part;
                    // EdgeAlignItems turns the two parts into one line.
                    for (var i = 0; i < values.lineItems.Length; i++)
                    {
                        
                        printer.Write(ByteSplicer.Combine(e.PrintLine(EdgeAlignItems((i + 1).ToString() + " " + values.lineItems[i]["itemName"], values.lineItems[i]["itemAmount"] + "   " + values.lineItems[i]["quantity"] + "   " + values.lineItems[i]["rate"]))));
    
                        // The addons string holds entries separated by ';', each split on ',' into
                        // name, price and rate. For "Cheese,2.00,1;Olives,1.50,2;" this prints "
                        // Cheese-2.00 x 1" and "    Olives-1.50 x 2", and the empty entry after
                        // the trailing ';' ends the loop. An empty name stops all remaining
                        // entries, not just the current one. An entry with fewer than three fields
                        // throws, and the catch returns its message after part of the bill has
                        // already been sent.
                        if (values.lineItems[i]["isaddons"].ToString() == "true")
                        {
                            var addons = values.lineItems[i]["addons"].Split(new[] { ';' });
                            
                            foreach(string addon in addons){
                                string addonsubname = addon.Split(new[] { ','})[0];
                                if(addonsubname == ""){break;}
                                string addonprice = addon.Split(new[] { ','})[1];
                                string addonrate = addon.Split(new[] { ','})[2];
                                printer.Write(ByteSplicer.Combine(e.PrintLine("    " + addonsubname + "-" + addonprice + " x " + addonrate)));
                            }
                            
                        }
                        // The note is printed as its own line under the item and its addons, with
                        // no indent in this branch.
                        if (values.lineItems[i]["itemNote"] != "")
                        {
                            printer.Write(ByteSplicer.Combine(e.PrintLine(values.lineItems[i]["itemNote"])));
                        }
                        
                    }
    
                    // The right alignment set here applies to the payment summary lines that
                    // follow.
                    printer.Write(ByteSplicer.Combine(e.PrintLine("--------------------------------------------------------"),e.RightAlign()));
    
                    for (var i = 0; i < values.paymentSummary.Length; i++)
                    {
                        // Each pair prints as key, colon, nine spaces and value. For example, key
                        // "Total" and value "12.50" give "Total:         12.50".
                        printer.Write(ByteSplicer.Combine(e.PrintLine(values.paymentSummary[i]["key"] + ":         " + values.paymentSummary[i]["value"])));
                    }
                    printer.Write(ByteSplicer.Combine(
                    e.SetStyles(PrintStyle.FontB),
                    e.PrintLine("********************************************************"),
                    e.LeftAlign()
                    ));
                    // The star rule before this loop switched back to left alignment. Bill summary
                    // pairs are joined with " : ".
                    for (var i = 0; i < values.billSummary.Length; i++)
                    {
                        printer.Write(ByteSplicer.Combine(e.PrintLine(values.billSummary[i]["key"] + " : " + values.billSummary[i]["value"])));
                    }
                    if (values.header["orderNote"] != "") { printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["orderNote"])));}
    
                    // Centers the QR code, website, notes and barcode that follow.
                    printer.Write(ByteSplicer.Combine(e.CenterAlign()));
    
                    // The QR code encodes the website text and needs both the flag and a non-empty
                    // website.
                    if (values.flags["qrcode"] == "true" && values.header["website"] != "")
                    {   
                        printer.Write(ByteSplicer.Combine(e.PrintQRCode(values.header["website"],TwoDimensionCodeType.QRCODE_MODEL2,Size2DCode.NORMAL,CorrectionLevel2DCode.PERCENT_7)));
                    }
                    // Underline is switched on here and cleared only when a thank-you or terms
                    // note resets the style to None. If both notes are empty, underline stays set
                    // for the barcode and the feed lines.
                    printer.Write(ByteSplicer.Combine(e.SetStyles(PrintStyle.Underline)));
    
                    if (values.header["website"] != "")
                    {
                        printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["website"])));
                    }
                    if (values.settings["thankYouNote"] != "")
                    {
                        printer.Write(ByteSplicer.Combine(e.SetStyles(PrintStyle.None), e.PrintLine(values.settings["thankYouNote"]),e.PrintLine("")));
                    }
                    if (values.settings["termsCondition"] != "")
                    {
                        printer.Write(ByteSplicer.Combine(e.SetStyles(PrintStyle.None), e.PrintLine(values.settings["termsCondition"]), e.PrintLine("")));
                    }
                    if (values.flags["barcode"] == "true" && values.header["barcode"] != "")
                    {
                        
                        // The barcode is ITF, 300 dots high, with its text printed below. ITF is a
                        // digits-only symbology, so the header value must be numeric for it to
                        // encode.
                        printer.Write(ByteSplicer.Combine(e.SetBarcodeHeightInDots(300), e.SetBarWidth(BarWidth.Default), e.SetBarLabelPosition(BarLabelPrintPosition.Below),
                                e.PrintBarcode(BarcodeType.ITF, values.header["barcode"], BarcodeCode.CODE_B)));
                    }
                    // Four blank lines feed the paper before the full cut.
                    printer.Write(ByteSplicer.Combine(e.PrintLine(""),e.PrintLine(""),e.PrintLine(""),e.PrintLine(""),e.FullCut()));
                    // printTaskSec goes to Task.Delay(int), which counts milliseconds, so "3000"
                    // waits three seconds. The wait blocks this thread before the printer is
                    // disposed. A non-numeric value throws, and the catch reports it.
                    Task.Delay(Convert.ToInt32(values.settings["printTaskSec"])).Wait();
                    printer.Dispose();
    
                }
    
                // Same byte-array approach as SERIAL, with a different layout: separate reference
                // and bill-number blocks, customer details, Arabic text as images, a quantity
                // total and terms-and-conditions blocks.
                if (values.settings["printerType"].ToUpper() == "NETWORK")
                {
                    
                    string imagePath = values.settings["printLogoFile"];
                                        
                    var e = new EPSON();
    
                    // Unlike SERIAL, the centered double-width write below runs whether or not a
                    // logo is printed, so the logo path sets the same styles twice.
                    if(values.flags["logo"] == "true")
                    {
                        printer.Write(ByteSplicer.Combine(e.CenterAlign(),
                                e.PrintImage(getLogoImage(imagePath), true, true, 150, 1),
                                e.SetStyles(PrintStyle.DoubleWidth)
                            ));
                    }
                    
                    printer.Write(ByteSplicer.Combine(e.CenterAlign(),
                            e.SetStyles(PrintStyle.DoubleWidth)
                        ));
                    printer.Write(ByteSplicer.Combine(
                            e.PrintLine(values.header["hotelName"]), e.SetStyles(PrintStyle.None)
                    ));
    
                    // The store id prints only when present, but address, city and phone are
                    // always written, as in SERIAL.
                    if (values.header["storeId"] != ""){ printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["storeId"]))); }
                    printer.Write(ByteSplicer.Combine(
                            e.PrintLine(values.header["address"]),
                            e.PrintLine(values.header["city"]),
                            e.PrintLine(values.header["phone"])
                    ));
                    printer.Write(ByteSplicer.Combine(
                            e.PrintLine("")
                    ));
                    if (values.header["licenceNo"] != ""){ printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["licenceNo"]))); }
                    if (values.header["taxNo"] != ""){ printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["taxNo"]))); }
    
                    // The reference here comes from header["refNumber"], whereas SERIAL prints
                    // labels["refNumber"]. It prints in bold and only when non-empty, and the
                    // heading below stays bold.
                    if (values.header["refNumber"] != "") { printer.Write(ByteSplicer.Combine(e.PrintLine(""),e.SetStyles(PrintStyle.Bold),e.PrintLine(values.header["refNumber"])));}
                    printer.Write(ByteSplicer.Combine(
                            e.PrintLine(""),
                            e.SetStyles(PrintStyle.Bold),
                            e.PrintLine(values.labels["heading"])
                    ));
                    // The bill number prints left aligned in bold double width, after which the
                    // style is reset. If it is empty, alignment stays centered until the next line
                    // that sets its own alignment.
                    if (values.header["billNo"] != "")
                    {
                        printer.Write(ByteSplicer.Combine(e.PrintLine(""),
                            e.LeftAlign(),
                            e.SetStyles(PrintStyle.Bold | PrintStyle.DoubleWidth),
                            e.PrintLine(values.header["billNo"]),
                            e.SetStyles(PrintStyle.None)
                        ));
                    }
                    
                    // Each customer and date line sets left alignment and bold itself, so it
                    // prints the same whether or not the bill-number block ran. Bold stays on
                    // until the column heading switches to FontB.
                    if (values.header["customerName"] != ""){ printer.Write(ByteSplicer.Combine(e.PrintLine(""),e.LeftAlign(),e.SetStyles(PrintStyle.Bold),
                        e.PrintLine("Customer: "+values.header["customerName"]))); }
                    if (values.header["customerPhone"] != ""){ printer.Write(ByteSplicer.Combine(e.LeftAlign(),e.SetStyles(PrintStyle.Bold),
                        e.PrintLine("Phone: "+values.header["customerPhone"]))); }
    
                    if (values.header["dateOfReceipt"] != "")
                    {
                        printer.Write(ByteSplicer.Combine(e.PrintLine(""),e.LeftAlign(), e.SetStyles(PrintStyle.Bold),
                            e.PrintLine("Date of Receipt: "+values.header["dateOfReceipt"])));
                    }
                    if (values.header["dateOfDelivery"] != "")
                    {
                        printer.Write(ByteSplicer.Combine(e.LeftAlign(), e.SetStyles(PrintStyle.Bold),
                            e.PrintLine("Date of Delivery: "+values.header["dateOfDelivery"])));
                    }
                    // The Arabic column heading is printed as an image rather than as text.
                    // ConvertArabicTextToImage returns a Bitmap, ImageToPngBytes turns it into
                    // bytes, and PrintImage places it under the English heading.
                    string columnHeading = "المجموع      السعر   العدد                                   الصنف   رقم";
                    Bitmap textImage = ConvertArabicTextToImage(columnHeading, "Arial", 20, Color.White, Color.Black, 4000, 200);
                    printer.Write(ByteSplicer.Combine(
                    e.SetStyles(PrintStyle.FontB),
                    e.PrintLine("----------------------------------------------------------------"),
                    e.SetStyles(PrintStyle.Bold),
                    e.PrintLine("SL  Item                      Qty  Price   Total"),
                    e.PrintImage(ImageToPngBytes(textImage),true,true,600,10),
                    e.SetStyles(PrintStyle.FontB),
                    e.PrintLine("----------------------------------------------------------------")
                    ));
                    // Disposed once its bytes are in the written array, releasing the bitmap's
                    // resources. The same create, print and dispose order is kept for every image
                    // below.
                    textImage.Dispose();
                    // Sums the raw quantity strings across items, not the padded ones. For
                    // quantities "2", "1.5" and "3" the total is 6.5, printed after the table.
                    // ToString uses the current culture.
                    float totalQuantity = 0;
                    
                    for (var i = 0; i < values.lineItems.Length; i++)
                    {
                        // Each field goes through processStringLen with a length (35 for the name,
                        // 5 for quantity, 7 for amount and rate) and "end" or "begin".
                        // EdgeAlignItemsPrint then assembles the row.
                        string itemName = processStringLen(values.lineItems[i]["itemName"],35,"end");
                        string quantity = processStringLen(values.lineItems[i]["quantity"],5,"begin");
                        string itemAmount = processStringLen(values.lineItems[i]["itemAmount"],7,"begin");
                        string rate = processStringLen(values.lineItems[i]["rate"],7,"begin");
                        // Quantities use a decimal point whatever the machine's culture. A
                        // non-numeric quantity throws and aborts the bill.
                        totalQuantity = totalQuantity + float.Parse(values.lineItems[i]["quantity"], CultureInfo.InvariantCulture);
                        printer.Write(ByteSplicer.Combine(e.PrintLine(EdgeAlignItemsPrint((i + 1).ToString() + " " + itemName , quantity + "   " + itemAmount + "   " + rate))));
                        // A second item name, when present, prints as a separate image line under
                        // the row.
                        if(values.lineItems[i]["secItemName"] != "")
                        {
                            Bitmap subNameImage = ConvertArabicTextToImage(values.lineItems[i]["secItemName"], "Arial", 20, Color.White, Color.Black, 4000, 180);
                            printer.Write(ByteSplicer.Combine(e.PrintImage(ImageToPngBytes(subNameImage),true,true,600,10)));
                            subNameImage.Dispose();
                        }
                        // Same addons format as SERIAL, but only each entry's name is printed
                        // here. The price and rate are still indexed, so an entry with fewer than
                        // three comma fields throws.
                        if (values.lineItems[i]["isaddons"].ToString() == "true")
                        {
                            var addons = values.lineItems[i]["addons"].Split(new[] { ';' });
                            
                            foreach(string addon in addons){
                                string addonsubname = addon.Split(new[] { ','})[0];
                                if(addonsubname == ""){break;}
                                string addonprice = addon.Split(new[] { ','})[1];
                                string addonrate = addon.Split(new[] { ','})[2];
                                printer.Write(ByteSplicer.Combine(e.PrintLine(" " + addonsubname )));
                            }
                            
                        }
                        if (values.lineItems[i]["itemNote"] != "")
                        {
                            printer.Write(ByteSplicer.Combine(e.PrintLine("  "+values.lineItems[i]["itemNote"])));
                        }
                       
                    }
                    // After the item rule, switches to left alignment and no style for the total
                    // line. The shorter rule that follows then sets right alignment for the
                    // payment lines.
                    printer.Write(ByteSplicer.Combine(e.PrintLine("----------------------------------------------------------------"),e.LeftAlign()
                    ,e.SetStyles(PrintStyle.None),
                    e.PrintLine("Total items:                    "+totalQuantity.ToString())
                    ));
    
                    printer.Write(ByteSplicer.Combine(e.PrintLine("------------------------------------------------"),
                    e.RightAlign(),
                    e.SetStyles(PrintStyle.None)
                    ));
    
                    // Payment pairs print as in SERIAL, right aligned. The star rule after them
                    // returns to left alignment and no style.
                    for (var i = 0; i < values.paymentSummary.Length; i++)
                    {
                        printer.Write(ByteSplicer.Combine(e.PrintLine(values.paymentSummary[i]["key"] + ":         " + values.paymentSummary[i]["value"])));
                    }
                    printer.Write(ByteSplicer.Combine(
                    e.SetStyles(PrintStyle.FontB),
                    e.PrintLine("****************************************************************"),
                    e.LeftAlign(),
                    e.SetStyles(PrintStyle.None)
                    ));
                    for (var i = 0; i < values.billSummary.Length; i++)
                    {
                        printer.Write(ByteSplicer.Combine(e.PrintLine(values.billSummary[i]["key"] + " : " + values.billSummary[i]["value"])));
                    }
                    printer.Write(ByteSplicer.Combine(e.PrintLine("")));
                    if (values.header["orderNote"] != "") { printer.Write(ByteSplicer.Combine(e.PrintLine(values.header["orderNote"])));}
    
                    printer.Write(ByteSplicer.Combine(e.CenterAlign()));
    
                    // Here the website text prints under the QR code only when the QR code is
                    // printed; SERIAL prints it whenever it is non-empty.
                    if (values.flags["qrcode"] == "true" && values.header["website"] != "")
                    {   
                        printer.Write(ByteSplicer.Combine(e.PrintQRCode(values.header["website"],TwoDimensionCodeType.QRCODE_MODEL2,Size2DCode.NORMAL,CorrectionLevel2DCode.PERCENT_7),
                        e.PrintLine(""),e.PrintLine(values.header["website"])));
                    }
                    
                    
                    // Underline is set here and cleared only if a thank-you note is printed;
                    // otherwise it also applies to the barcode and the terms text.
                    printer.Write(ByteSplicer.Combine(e.PrintLine(""),e.SetStyles(PrintStyle.Underline)));
                    if (values.settings["thankYouNote"] != "")
                    {
                        printer.Write(ByteSplicer.Combine(e.SetStyles(PrintStyle.None), e.PrintLine(values.settings["thankYouNote"]),e.PrintLine("")));
                    }
                    if (values.flags["barcode"] == "true" && values.header["barcode"] != "")
                    {
                        
                        // This branch encodes the barcode as CODE39, where SERIAL uses ITF.
                        printer.Write(ByteSplicer.Combine(e.SetBarcodeHeightInDots(300), e.SetBarWidth(BarWidth.Default), e.SetBarLabelPosition(BarLabelPrintPosition.Below),
                                e.PrintBarcode(BarcodeType.CODE39, values.header["barcode"], BarcodeCode.CODE_B)));
                    }
                    if (values.settings["termsCondition"] != "")
                    {
                        printer.Write(ByteSplicer.Combine(e.SetStyles(PrintStyle.None), e.PrintLine(""),e.PrintLine(values.settings["termsCondition"]), e.PrintLine("")));
                    }
                    
                    
                    // The "Terms and Conditions" title prints only when both lists are non-empty.
                    // Each list's entries still print on their own even when the other list is
                    // empty.
                    int termesConditionsEnArrayLen = values.termesConditionsEn.Length;
                    int termesConditionsArArrayLen = values.termesConditionsAr.Length;
                    if(termesConditionsEnArrayLen > 0 && termesConditionsArArrayLen > 0){
                        printer.Write(ByteSplicer.Combine(e.CenterAlign(),e.SetStyles(PrintStyle.DoubleWidth)));
                        printer.Write(ByteSplicer.Combine(e.PrintLine("Terms and Conditions")));
                        printer.Write(ByteSplicer.Combine(e.PrintLine("")));
                        printer.Write(ByteSplicer.Combine(e.SetStyles(PrintStyle.None)));
                    }
                    
                    for (int termesConditionsEnIndex = 0; termesConditionsEnIndex < termesConditionsEnArrayLen; termesConditionsEnIndex++)
                    {
                        string termesConditionsEnTitle = values.termesConditionsEn[termesConditionsEnIndex]["title"];
                        string termesConditionsEnValues = values.termesConditionsEn[termesConditionsEnIndex]["values"];
                        // Each entry holds a title and a "values" string whose paragraphs are
                        // separated by '#'. The title is printed as a size-20 image. Every
                        // paragraph is then cut into pieces of chunkSize characters, and each
                        // piece prints as its own size-15 image.
                        string[] termesConditionsEnValueArray = termesConditionsEnValues.Split(new[] { '#'});
                        Bitmap termesConditionsEnHeadingImage = ConvertArabicTextToImage(termesConditionsEnTitle, "Arial", 20, Color.White, Color.Black, 4000, 200);
                        printer.Write(ByteSplicer.Combine(e.PrintImage(ImageToPngBytes(termesConditionsEnHeadingImage),true,true,600,10)));
                        termesConditionsEnHeadingImage.Dispose();
                        int chunkSize = 58;
                        foreach(string paragraph in termesConditionsEnValueArray)
                        {   
                            // Groups characters by index / chunkSize, and GroupBy keeps first-seen
                            // order. With chunkSize 58, a 130-character paragraph becomes pieces
                            // of 58, 58 and 14 characters, in order. Cuts fall on character
                            // counts, not word boundaries, and an empty paragraph yields no pieces
                            // and prints nothing.
                            IEnumerable<string> lines = paragraph.Select((c, index) => new { c, index })
                                .GroupBy(x => x.index / chunkSize)
                                .Select(group => group.Select(elem => elem.c))
                                .Select(chars => new string(chars.ToArray()));
                            foreach(string line in lines)
                            {
                                Bitmap termesConditionsEnImage = ConvertArabicTextToImage(line, "Arial", 15, Color.White, Color.Black, 4000, 200);
        
                                printer.Write(ByteSplicer.Combine(e.PrintImage(ImageToPngBytes(termesConditionsEnImage),true,true,600,10)));
                                termesConditionsEnImage.Dispose();
                            }
                        }
                    }
    
                    for (int termesConditionsArIndex = 0; termesConditionsArIndex < termesConditionsArArrayLen; termesConditionsArIndex++)
                    {
                        string termesConditionsArTitle = values.termesConditionsAr[termesConditionsArIndex]["title"];
                        string termesConditionsArValues = values.termesConditionsAr[termesConditionsArIndex]["values"];
                        string[] termesConditionsArValueArray = termesConditionsArValues.Split(new[] { '#'});
                        Bitmap termesConditionsArHeadingImage = ConvertArabicTextToImage(termesConditionsArTitle, "Arial", 20, Color.White, Color.Black, 4000, 200);
                        printer.Write(ByteSplicer.Combine(e.PrintImage(ImageToPngBytes(termesConditionsArHeadingImage),true,true,600,10)));
                        termesConditionsArHeadingImage.Dispose();
                        // Arabic paragraphs use 72-character pieces instead of 58; otherwise the
                        // flow matches the English list.
                        int chunkSize = 72;
                        foreach(string paragraph in termesConditionsArValueArray)
                        {   
                            IEnumerable<string> lines = paragraph.Select((c, index) => new { c, index })
                                .GroupBy(x => x.index / chunkSize)
                                .Select(group => group.Select(elem => elem.c))
                                .Select(chars => new string(chars.ToArray()));
                            foreach(string line in lines)
                            {
                                Bitmap termesConditionsArImage = ConvertArabicTextToImage(line, "Arial", 15, Color.White, Color.Black, 4000, 200);
        
                                printer.Write(ByteSplicer.Combine(e.PrintImage(ImageToPngBytes(termesConditionsArImage),true,true,600,10)));
                                termesConditionsArImage.Dispose();
                            }
                        }
                    }
    
                    // The "f" format gives the long date with a short time in the current culture.
                    DateTime curDate = DateTime.Now;
                    printer.Write((ByteSplicer.Combine(e.CenterAlign(),e.PrintLine(" "),e.PrintLine("Printed on : "+curDate.ToString("f")))));
                    printer.Write(ByteSplicer.Combine(e.PrintLine("")));
                    printer.Write(ByteSplicer.Combine(e.PrintLine("")));
                    // Eight blank lines feed the last text before the full cut. The wait and
                    // dispose then follow as in SERIAL.
                    printer.Write(ByteSplicer.Combine(e.PrintLine(""),e.PrintLine(""),e.PrintLine(""),e.PrintLine(""),e.PrintLine(""),e.PrintLine(""),e.PrintLine(""),e.PrintLine(""),e.FullCut()));
                    Task.Delay(Convert.ToInt32(values.settings["printTaskSec"])).Wait();
                    printer.Dispose();
    
                }
                // This branch uses the printer's own text and style calls, which only build up the
                // document in the printer object. Nothing is sent until PrintDocument at the end.
                if (values.settings["printerType"].ToUpper() == "USB")
                {

                    // The logo prints whenever printLogoFile is non-empty; flags["logo"] is not
                    // checked here. The setting is read as base64 image data, not as a path.
                    if(values.settings["printLogoFile"] != "")
                    {
                        string base64Value =values.settings["printLogoFile"];
                        // Keeps only the text after the last comma, which strips a data-URI
                        // prefix: "data:image/png;base64,XYZ" becomes "XYZ". With no comma,
                        // LastIndexOf returns -1, so the substring starts at 0 and the whole value
                        // is used.
                        base64Value = base64Value.Substring(base64Value.LastIndexOf(',') + 1);
                        // Both bitmaps are disposed by the using blocks once printer.Image
                        // returns. The logo is scaled to 3000 by 900 pixels whatever the source
                        // size.
                        using (Bitmap bitmap = Base64StringToBitmap(base64Value))
                        using (Bitmap logo = new Bitmap(bitmap, new System.Drawing.Size(3000, 900)))
                        {
                            printer.Image(logo);
                        }
                        printer.Append("\n");
                    }
                    // Header fields are appended unconditionally, in the order hotel name, store
                    // id, address, city, licence, tax and phone, so empty fields are appended too.
                    printer.AlignCenter();
                    printer.DoubleWidth3();
                    printer.Append(values.header["hotelName"]);
                    printer.NormalWidth();
                    printer.Append(values.header["storeId"]);
                    printer.Append(values.header["address"]);
                    printer.Append(values.header["city"]);
                    printer.Append(values.header["licenceNo"]);
                    printer.Append(values.header["taxNo"]);
                    printer.Append(values.header["phone"]);
                    printer.NewLines(2);
    
                    printer.BoldMode(values.labels["heading"]);
                    printer.NewLines(2);
                    if(values.header["refNumber"] != "")
                    {
                        printer.Append(values.header["refNumber"]);
                        printer.NewLines(2);
                    }
                    
                    printer.AlignLeft();
                    if(values.header["billNo"] != "")
                    {
                        // With translateHeader exactly "yes", a fixed Arabic caption prints as an
                        // image above each present field. Any other value prints the English text
                        // only.
                        if(values.header["translateHeader"] == "yes"){
                            String header = "رقم الطلب ";
                            Bitmap headerImage = ConvertArabicTextToImage(header, "Arial", 22, Color.White, Color.Black, 4500, 172);
                                
                            printer.Image(headerImage);
                            headerImage.Dispose();
                        }
                        
                        // The bill number prints bold and double width, and NormalWidth restores
                        // the width for what follows.
                        printer.DoubleWidth2();
                        printer.BoldMode(values.header["billNo"]);
                        printer.NormalWidth();
                        printer.NewLines(2);
                    }

                    if(values.header["customerName"] != "")
                    {
                        if(values.header["translateHeader"] == "yes"){
                            String header = "العميل ";
                            Bitmap headerImage = ConvertArabicTextToImage(header, "Arial", 22, Color.White, Color.Black, 4500, 172);
                                
                            printer.Image(headerImage);
                            headerImage.Dispose();
                        }
                        printer.BoldMode("Customer: " + values.header["customerName"]);
                    }
                    if(values.header["customerPhone"] != "")
                    {
                        if(values.header["translateHeader"] == "yes"){
                            String header = "الجوال ";
                            Bitmap headerImage = ConvertArabicTextToImage(header, "Arial", 22, Color.White, Color.Black, 4500, 172);
                                
                            printer.Image(headerImage);
                            headerImage.Dispose();
                        }
                        printer.BoldMode("Phone: " + values.header["customerPhone"]);
                        printer.NewLines(2);
                    }
                    if(values.header["dateOfReceipt"] != "")
                    {
                        if(values.header["translateHeader"] == "yes"){
                            String header = "تاريخ استلام";
                            Bitmap headerImage = ConvertArabicTextToImage(header, "Arial", 22, Color.White, Color.Black, 4500, 172);
                                
                            printer.Image(headerImage);
                            headerImage.Dispose();
                        }
                        printer.BoldMode("Date of Receipt: " + values.header["dateOfReceipt"]);
                    }
                    if(values.header["dateOfDelivery"] != "")
                    {
                        if(values.header["translateHeader"] == "yes"){
                            String header = "تاريخ التسليم";
                            Bitmap headerImage = ConvertArabicTextToImage(header, "Arial", 22, Color.White, Color.Black, 4500, 172);
                                
                            printer.Image(headerImage);
                            headerImage.Dispose();
                        }
                        printer.BoldMode("Date of Delivery: " + values.header["dateOfDelivery"]);
                        printer.NewLines(2);
                    }
                    
                    printer.Separator();
                    // As in NETWORK, the Arabic column heading prints as an image after the
                    // English heading, here with 170 as the last argument.
                    String columnHeading = "المجموع      السعر   العدد                                   الصنف   رقم";
                    Bitmap textImage = ConvertArabicTextToImage(columnHeading, "Arial", 20, Color.White, Color.Black,4000,170);
                    printer.Append("SL  Item                     Qty   Price   Total");
                    printer.Image(textImage);
                    textImage.Dispose();
                    printer.Separator();
                    // Condensed mode covers the whole item table and is switched off right after
                    // the loop.
                    printer.CondensedMode(PrinterModeState.On);
                    float totalQuantity = 0;
                    
                    for (var i = 0; i < values.lineItems.Length; i++)
                    {
                        // Fields go through processStringLen as in NETWORK, but the row is built
                        // by plain concatenation. It joins number, space and name, then quantity,
                        // amount and rate with three spaces between them, and prints in FontB.
                        string itemName = processStringLen(values.lineItems[i]["itemName"],35,"end");
                        string quantity = processStringLen(values.lineItems[i]["quantity"],5,"begin");
                        string itemAmount = processStringLen(values.lineItems[i]["itemAmount"],7,"begin");
                        string rate = processStringLen(values.lineItems[i]["rate"],7,"begin");
                        totalQuantity = totalQuantity + float.Parse(values.lineItems[i]["quantity"], CultureInfo.InvariantCulture);
                        printer.Font((i + 1).ToString() + " " + itemName + quantity + "   " + itemAmount + "   " + rate,Fonts.FontB);
                        if(values.lineItems[i]["secItemName"] != "")
                        {
                            Bitmap subNameImage = ConvertArabicTextToImage(values.lineItems[i]["secItemName"], "Arial", 20, Color.White, Color.Black,4000,172);
                            printer.Image(subNameImage);
                            subNameImage.Dispose();
                        }
                        if (values.lineItems[i]["isaddons"].ToString() == "true")
                        {
                            var addons = values.lineItems[i]["addons"].Split(new[] { ';' });
                            
                            foreach(string addon in addons){
                                string addonsubname = addon.Split(new[] { ','})[0];
                                if(addonsubname == ""){break;}
                                string addonprice = addon.Split(new[] { ','})[1];
                                string addonrate = addon.Split(new[] { ','})[2];
                                printer.Font(" " + addonsubname ,Fonts.FontB);
                            }
                            
                        }
                        if (values.lineItems[i]["itemNote"] != "")
                        {
                            // Item notes print in FontA, two spaces in, while rows and addons use
                            // FontB. Each item ends with two new lines.
                            printer.Font("  "+values.lineItems[i]["itemNote"],Fonts.FontA);
                        }
                        
                        printer.NewLines(2);
                    }
                    printer.CondensedMode(PrinterModeState.Off);
                    printer.Separator();
                    printer.DoubleWidth2();
                    // The quantity total comes from the same invariant-culture parse as NETWORK
                    // and prints in double width, after which width is reset.
                    printer.Font("Total items         " + totalQuantity.ToString(),Fonts.FontB);
                    printer.NormalWidth();
                    printer.Separator();
                    printer.AlignRight();
    
                    for (var i = 0; i < values.paymentSummary.Length; i++)
                    {
                        printer.Append(values.paymentSummary[i]["key"] + ":         " + values.paymentSummary[i]["value"]);
                    }
                    // The star separator follows the right-aligned payment lines; the bill summary
                    // after it is left aligned.
                    printer.Separator('*');
                    printer.AlignLeft();
                    for (var i = 0; i < values.billSummary.Length; i++)
                    {
                        printer.Append(values.billSummary[i]["key"] + " : " + values.billSummary[i]["value"]);
                    }
                    
                    // The order note prints in double width and FontA between blank lines, then
                    // width is reset.
                    if (values.header["orderNote"] != "") { 
                        printer.NewLines(2);
                        printer.DoubleWidth2();
                        printer.Font(values.header["orderNote"],Fonts.FontA);
                        printer.NewLines(2);
                        printer.NormalWidth();
                    }
                    
    
                    // In this branch the website appears only together with the QR code. With the
                    // flag off, it is not printed at all.
                    if (values.flags["qrcode"] == "true" && values.header["website"] != "")
                    {   
                        printer.NewLines(2);
                        printer.AlignCenter();
                        printer.QrCode(values.header["website"]);
                        printer.Append(values.header["website"]);
                        printer.NewLines(2);
                    }
                    
    
                    // The terms text prints before the thank-you note here, the reverse of the
                    // SERIAL order.
                    if (values.settings["termsCondition"] != "")
                    {   
                        printer.Append(values.settings["termsCondition"]);
                        printer.NewLines(2);
                    }
                    if (values.settings["thankYouNote"] != "")
                    {
                        printer.Append(values.settings["thankYouNote"]);
                        printer.NewLines(2);
                    }
                    if (values.flags["barcode"] == "true" && values.header["barcode"] != "")
                    {
                        // The barcode is encoded as Code39, as in NETWORK.
                        printer.Code39(values.header["barcode"]);
                        printer.NewLines(2);
                    }

                    int termesConditionsEnArrayLen = values.termesConditionsEn.Length;
                    int termesConditionsArArrayLen = values.termesConditionsAr.Length;

                    // Same rule as NETWORK: the title needs both lists to be non-empty.
                    if(termesConditionsEnArrayLen > 0 && termesConditionsArArrayLen > 0){
                        printer.DoubleWidth2();
                        printer.UnderlineMode("Terms and Conditions");
                    }
                    
                    for (int termesConditionsEnIndex = 0; termesConditionsEnIndex < termesConditionsEnArrayLen; termesConditionsEnIndex++)
                    {
                        string termesConditionsEnTitle = values.termesConditionsEn[termesConditionsEnIndex]["title"];
                        string termesConditionsEnValues = values.termesConditionsEn[termesConditionsEnIndex]["values"];
                        string[] termesConditionsEnValueArray = termesConditionsEnValues.Split(new[] { '#'});

                        printer.NewLines(2);

                        Bitmap termesConditionsEnHeadingImage = ConvertArabicTextToImage(termesConditionsEnTitle, "Arial", 20, Color.White, Color.Black, 4000, 200);
                        printer.Image(termesConditionsEnHeadingImage);
                        termesConditionsEnHeadingImage.Dispose();
                        // USB pieces are 63 characters for English and 75 for Arabic. Heading
                        // images use sizes 20 and 22, and line images 15 and 16.
                        int chunkSize = 63;
                        foreach(string paragraph in termesConditionsEnValueArray)
                        {   
                            IEnumerable<string> lines = paragraph.Select((c, index) => new { c, index })
                                .GroupBy(x => x.index / chunkSize)
                                .Select(group => group.Select(elem => elem.c))
                                .Select(chars => new string(chars.ToArray()));
                            foreach(string line in lines)
                            {
                                Bitmap termesConditionsEnImage = ConvertArabicTextToImage(line, "Arial", 15, Color.White, Color.Black, 4000, 170);
        
                                printer.Image(termesConditionsEnImage);
                                termesConditionsEnImage.Dispose();
                            }
                        }
                    }

                    for (int termesConditionsArIndex = 0; termesConditionsArIndex < termesConditionsArArrayLen; termesConditionsArIndex++)
                    {
                        string termesConditionsArTitle = values.termesConditionsAr[termesConditionsArIndex]["title"];
                        string termesConditionsArValues = values.termesConditionsAr[termesConditionsArIndex]["values"];
                        string[] termesConditionsArValueArray = termesConditionsArValues.Split(new[] { '#'});

                        printer.NewLines(2);

                        Bitmap termesConditionsArHeadingImage = ConvertArabicTextToImage(termesConditionsArTitle, "Arial", 22, Color.White, Color.Black, 4000, 200);
                        printer.Image(termesConditionsArHeadingImage);
                        termesConditionsArHeadingImage.Dispose();

                        int chunkSize = 75;
                        foreach(string paragraph in termesConditionsArValueArray)
                        {   
                            IEnumerable<string> lines = paragraph.Select((c, index) => new { c, index })
                                .GroupBy(x => x.index / chunkSize)
                                .Select(group => group.Select(elem => elem.c))
                                .Select(chars => new string(chars.ToArray()));
                            foreach(string line in lines)
                            {
                                Bitmap termesConditionsArImage = ConvertArabicTextToImage(line, "Arial", 16, Color.White, Color.Black, 4000, 170);
        
                                printer.Image(termesConditionsArImage);
                                termesConditionsArImage.Dispose();
                            }
                        }
                    }

                    printer.NewLines(2);
                    printer.AlignCenter();
                    DateTime curDate = DateTime.Now;
                    printer.Append("Printed on : "+curDate.ToString("f"));
                    printer.AlignCenter();
                    // The cut is added to the document. PrintDocument then sends everything built
                    // since the start of the branch. No wait or dispose follows here on success.
                    printer.FullPaperCut();
    
                    printer.PrintDocument();
                }
                // Any printerType other than the three names sends nothing from the branches and
                // becomes an error here. The catch returns this message.
                if (!new[] { "SERIAL", "NETWORK", "USB" }.Contains(values.settings["printerType"].ToUpper()))
                {
                    throw new NotSupportedException("Cannot print a bill on printer type " + values.settings["printerType"]);
                }
                // Reached only after one branch has finished without throwing.
                result = "Success";
                return result;
                
            }
            catch (Exception ex)
            {
                Logger.LogInformation(ex.Message);
                // Waits two seconds before disposing after a failure, giving any data already sent
                // time to flush. The printer may still be the initial empty string, which has nothing
                // to dispose.
                Task.Delay(2000).Wait();
                (printer as IDisposable)?.Dispose();
                // Failures are returned as the exception message rather than thrown, so callers
                // must compare the result with "Success".
                return ex.Message;
            }
    
        }
    }
}
