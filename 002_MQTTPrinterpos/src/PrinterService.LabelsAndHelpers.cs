/*
 * Picks a printer object from a job's settings, prints item labels, and prepares text and images
 * for receipts. checkTypePrinter reads settings["printerType"] and returns either an ESCPOS_NET
 * printer (network, serial or file) or an ESC_POS_USB_NET printer, typed as dynamic. Because of
 * that, PrintLabel calls Write with emitter bytes on the first kind and Append, FullPaperCut and
 * PrintDocument on the second. PrintLabel reports "Success" or the caught exception's message as a
 * string instead of throwing. The other methods keep no state: fixed-width padding for receipt
 * columns, base64 decoding of logo and image strings, drawing text into a bitmap and encoding an
 * image as PNG.
 */
using ESC_POS_USB_NET.Printer;
using ESCPOS_NET;
using ESCPOS_NET.Emitters;
using ESCPOS_NET.Utilities;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MQTT.Printerpos
{
    public partial class PrinterService
    {       
        //Check the POS printer type and return the instance of it
          public static dynamic checkTypePrinter(dynamic printer, POS values)
          {
              dynamic response = "";
              // The type is upper-cased before each comparison, so "network", "Network" and
              // "NETWORK" all pick this branch.
              if (values.settings["printerType"].ToUpper() == "NETWORK")
              {
                  // The port is parsed as Int16, so a non-numeric value throws FormatException and
                  // a port above 32767 throws OverflowException.
                  printer = new NetworkPrinter(values.settings["printerIp"], Convert.ToInt16(values.settings["printerPortNo"]));
                  response = printer;
              }
              else if (values.settings["printerType"].ToUpper() == "USB")
              {
                  // The USB printer takes the printer name and the IBM860 code page. Unlike the
                  // other branches it is not stored in printer and is only returned.
                  ESC_POS_USB_NET.Printer.Printer printerUsb = new ESC_POS_USB_NET.Printer.Printer(values.settings["printerName"], "IBM860");
                  response = printerUsb;
              }
              else if (values.settings["printerType"].ToUpper() == "SERIAL")
              {
                  // A non-numeric printerBaudrate throws FormatException here, before any port is
                  // opened.
                  int baudValue = Convert.ToInt32(values.settings["printerBaudrate"]);
                  printer = new SerialPrinter(values.settings["printerCOMPortName"], baudValue);
                  response = printer;
              }
              else if (values.settings["printerType"].ToUpper() == "FILE")
              {
                  // The device path is fixed, so no settings are read for FILE.
                  printer = new FilePrinter(filename: "/dev/usb/lp0");
                  response = printer;
              }
              else
              {
                  // Any other type string, including an empty one, falls back to a network printer
                  // at printerIp on port 9100, and printerPortNo is not read.
                  printer = new NetworkPrinter(values.settings["printerIp"], 9100);
                  response = printer;
              }
              return response;
          }

        // Right-align left string, by adding spaces in the middle
        // Returns new, combined, string
        public string EdgeAlign(string left, string right)
        {
            // The result is always 48 characters: EdgeAlign("Total", "9.50") puts 48 - (5 + 4) =
            // 39 spaces between. If the two strings together exceed 48, the space count is
            // negative and new string throws ArgumentOutOfRangeException.
            int screenWidth = 48;

            int spacesNeeded = screenWidth - (left.Length + right.Length);
            return left + new string(' ', spacesNeeded) + right;
        }

        // Right-align left string, by adding spaces in the middle
        // Returns new, combined, string
        public string EdgeAlignOrder(string left, string right)
        {
            int screenWidth = 42;

            // The same padding rule applies with a 42-character width.
            int spacesNeeded = screenWidth - (left.Length + right.Length);
            return left + new string(' ', spacesNeeded) + right;
        }

        // Right-align left string, by adding spaces in the middle
        // Returns new, combined, string
        public string EdgeAlignItemsPrint(string left, string right)
        {
            int screenWidth = 64;

            // The same padding rule applies with a 64-character width.
            int spacesNeeded = screenWidth - (left.Length + right.Length);
            return left + new string(' ', spacesNeeded) + right;
        }

        // Right-align left string, by adding spaces in the middle
        // Returns new, combined, string
        public string EdgeAlignItems(string left, string right)
        {
            int screenWidth = 56;

            // The same padding rule applies with a 56-character width.
            int spacesNeeded = screenWidth - (left.Length + right.Length);
            return left + new string(' ', spacesNeeded) + right;
        }

        //Print the line item labels to the printer.
        public string PrintLabel(POS values)
        {
            string response = "";
            dynamic printer = "";
            try
            {
                // The "" passed in is only a placeholder. The returned object replaces it, so
                // printer stays a string only if checkTypePrinter throws.
                printer = checkTypePrinter(printer, values);

                if (values.settings["printerType"].ToUpper() == "NETWORK")
                {
                    var emitter = new EPSON();
                    int i = 0, len = values.lineItems.Length;
                    for (i = 0; i < len; i++)
                    {
                        string itemLabel = values.lineItems[i]["label"];
                        string labelName = "";
                        string labelModifier = "-";
                        // The name comes before the first '#' and the modifier after it; anything
                        // after a second '#' is dropped. "Burger#No onions#Large" gives "Burger"
                        // and "No onions". Without '#', the whole label is the name and the
                        // modifier is "-".
                        if (itemLabel.Contains("#"))
                        {
                            string[] labelParts = itemLabel.Split('#');
                            labelName = labelParts[0];
                            labelModifier = labelParts[1];
                            // A modifier of 41 or more characters is cut to 38, so a 45-character
                            // modifier prints 38 and a 40-character one prints whole.
                            if (labelModifier.Length > 40)
                            {
                                labelModifier = labelModifier.Substring(0, 38);
                            }
                        }
                        else
                        {
                            labelName = itemLabel;
                            labelModifier = "-";
                        }
                        // Each label is a blank double-width line, then the name in bold double
                        // width, then the modifier in bold font B, left-aligned, followed by a
                        // full cut. Every item therefore comes out as a separate slip.
                        printer.Write(ByteSplicer.Combine(emitter.SetStyles(PrintStyle.DoubleWidth), emitter.PrintLine("")));                          
                        printer.Write(ByteSplicer.Combine(emitter.SetStyles(PrintStyle.Bold | PrintStyle.DoubleWidth), emitter.PrintLine(labelName)));
                        printer.Write(ByteSplicer.Combine(emitter.LeftAlign(), emitter.SetStyles(PrintStyle.FontB | PrintStyle.Bold), emitter.PrintLine(labelModifier), emitter.FullCut()));
                    }
                    // Two extra slips of three blank lines each follow the last label.
                    printer.Write(ByteSplicer.Combine(emitter.PrintLine(""), emitter.PrintLine(""), emitter.PrintLine(""), emitter.FullCut()));
                    printer.Write(ByteSplicer.Combine(emitter.PrintLine(""), emitter.PrintLine(""), emitter.PrintLine(""), emitter.FullCut()));
                    // Task.Delay takes milliseconds, so printTaskSec is read as milliseconds. The
                    // wait comes before Dispose.
                    Task.Delay(Convert.ToInt32(values.settings["printTaskSec"])).Wait();
                    printer.Dispose();
                }

                if (values.settings["printerType"].ToUpper() == "USB")
                {
                    // The parsing rules are the same as in the network branch, but name and
                    // modifier are appended as plain lines with no style commands.
                    for (int i = 0; i < values.lineItems.Length; i++)
                    {
                        string itemLabel = values.lineItems[i]["label"];
                        string labelName = "";
                        string labelModifier = "-";
                        if (itemLabel.Contains("#"))
                        {
                            string[] labelParts = itemLabel.Split('#');
                            labelName = labelParts[0];
                            labelModifier = labelParts[1];
                            if (labelModifier.Length > 40)
                            {
                                labelModifier = labelModifier.Substring(0, 38);
                            }
                        }
                        else
                        {
                            labelName = itemLabel;
                            labelModifier = "-";
                        }
                        printer.Append(labelName);
                        printer.Append(labelModifier);
                        printer.FullPaperCut();
                    }
                    printer.Append("");
                    printer.FullPaperCut();
                    printer.Append("");
                    printer.FullPaperCut();
                    // PrintDocument sends every byte collected since the printer was built, in one
                    // job.
                    printer.PrintDocument();
                }
                // This check runs after both branches. For SERIAL, FILE or a fallback type,
                // checkTypePrinter has already opened a printer, and the catch below disposes it.
                if (!new[] { "NETWORK", "USB" }.Contains(values.settings["printerType"].ToUpper()))
                {
                    throw new NotSupportedException("Cannot print labels on printer type " + values.settings["printerType"]);
                }
                response = "Success";
                return response;
            }
            catch (Exception ex)
            {
                // Every failure, including the unsupported-type exception, is logged and returned
                // as its message. A caller can tell success only by comparing the result with
                // "Success". The cast gives null when printer is still the "" placeholder, so
                // nothing is disposed then.
                Logger.LogInformation(ex.Message);
                (printer as IDisposable)?.Dispose();
                return ex.Message;
            }
        }

        public byte[] getLogoImage(string ImgStr)
        {
            // Everything up to the first comma is dropped, as in a "data:image/png;base64,"
            // prefix. With no comma, IndexOf gives -1, and -1 + 1 = 0 keeps the whole string.
            // Invalid base64 throws FormatException to the caller.
            string base64Code = ImgStr.Substring(ImgStr.IndexOf(',') + 1);
            base64Code = base64Code.Trim('\0');
            byte[] bitmapData = Convert.FromBase64String(base64Code);
            return bitmapData;
        }

        public string processStringLen(string LabelStr, int maxLen, string spaceIn)
        {
            // The trimmed text is cut or padded to exactly maxLen. With maxLen 6, "Tea" and "end"
            // give "Tea   "; any other spaceIn gives "   Tea"; "Teapots" gives "Teapot".
            LabelStr = LabelStr.Trim();
            int length = LabelStr.Length;
            string newStr = "";
            if (length > maxLen)
            {
                newStr = LabelStr.Substring(0, maxLen);
            }
            else
            {
                int padLength = maxLen - length;
                if (padLength > 0)
                {
                    string padding = new string(' ', padLength);
                    if (spaceIn == "end")
                    {
                        newStr = LabelStr + padding;
                    }
                    else
                    {
                        newStr = padding + LabelStr;
                    }
                }
                else
                {
                    newStr = LabelStr;
                }
            }
            return newStr;
        }

        /// <summary>
        /// The caller owns the returned bitmap and must dispose it. The text is drawn bold from the
        /// top-left corner, and whatever does not fit in width × height is clipped.
        /// </summary>
        public Bitmap ConvertArabicTextToImage(string txt, string fontname, int fontsize, Color bgcolor, Color fcolor, int width, int height)
        {
            Bitmap bmp = new Bitmap(width, height);
            // At 600 dpi the point size is drawn in many more pixels than at screen resolution; a
            // 10-point font is about 83 pixels tall, so width and height must allow for that.
            bmp.SetResolution(600, 600);
            using (Graphics graphics = Graphics.FromImage(bmp))
            using (SolidBrush background = new SolidBrush(bgcolor), foreground = new SolidBrush(fcolor))
            {
                Font font = new Font(fontname, fontsize, FontStyle.Bold);
                graphics.FillRectangle(background, 0, 0, bmp.Width, bmp.Height);
                graphics.DrawString(txt, font, foreground, 0, 0);
                graphics.Flush();
                font.Dispose();
            }
            return bmp;
        }

        /// <summary>
        /// Returns null rather than throwing when the string is not valid base64 or the bytes are
        /// not a readable image. The error is only logged, so callers must check for null.
        /// </summary>
        public Bitmap Base64StringToBitmap(string base64String)
        {
            Bitmap bmpReturn = null;
            try
            {
                byte[] byteBuffer = Convert.FromBase64String(base64String);
                MemoryStream memoryStream = new MemoryStream(byteBuffer);
                memoryStream.Position = 0;
                // An image read from a stream needs that stream as long as it lives, so a copy
                // is returned and the stream can be closed.
                using (Image image = Image.FromStream(memoryStream))
                {
                    bmpReturn = new Bitmap(image);
                }
                memoryStream.Close();
                memoryStream = null;
                byteBuffer = null;
            }
            catch (Exception ex)
            {
                Logger.LogInformation(ex.Message);
            }
            return bmpReturn;
        }

        /// <summary>
        /// Encodes as PNG whatever the image's source format, and returns a new array that stays
        /// valid after the stream is disposed.
        /// </summary>
        public static byte[] ImageToPngBytes(Image img)
        {
            using (var stream = new MemoryStream())
            {
                img.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
