// Stand-in for the ESC_POS_USB_NET library, which no registry here serves: written from this
// project's calls and the public ESC/POS command set. The printer collects the job's bytes and
// PrintDocument sends them whole. Windows hands them to the spooler, which this machine lacks: here
// they go to the device file named by printerName (a USB printer on Linux is /dev/usb/lp0).
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using ESC_POS_USB_NET.Enums;
using ESCPOS_NET.Emitters;

namespace ESC_POS_USB_NET.Enums
{
    public enum PrinterModeState { Off, On }
    public enum Fonts { FontA, FontB }
}

namespace ESC_POS_USB_NET.Printer
{
    public class Printer : System.IDisposable
    {
        private const byte ESC = 0x1B, GS = 0x1D;
        private const int ColumnsFontA = 48, PaperDots = 576;
        private readonly string printerName;
        private readonly EPSON emitter;
        private readonly List<byte> job = new List<byte>();

        public Printer(string printerName, string codesPage)
        {
            this.printerName = printerName;
            emitter = new EPSON(Encoding.GetEncoding(codesPage));
            job.AddRange(new byte[] { ESC, 0x40 });
        }

        public void Append(string value) => job.AddRange(emitter.PrintLine(value));
        public void NewLines(int lines) { for (int i = 0; i < lines; i++) Append(""); }
        public void AlignLeft() => job.AddRange(emitter.LeftAlign());
        public void AlignCenter() => job.AddRange(emitter.CenterAlign());
        public void AlignRight() => job.AddRange(emitter.RightAlign());
        public void NormalWidth() => job.AddRange(new byte[] { GS, 0x21, 0x00 });
        public void DoubleWidth2() => job.AddRange(new byte[] { GS, 0x21, 0x10 });
        public void DoubleWidth3() => job.AddRange(new byte[] { GS, 0x21, 0x20 });
        public void CondensedMode(PrinterModeState state) => job.AddRange(new byte[] { ESC, 0x21, (byte)state });
        public void Separator(char speratorChar = '-') => Append(new string(speratorChar, ColumnsFontA));
        public void FullPaperCut() => job.AddRange(emitter.FullCut());

        public void BoldMode(string value) => Wrap(new byte[] { ESC, 0x45 }, value);
        public void UnderlineMode(string value) => Wrap(new byte[] { ESC, 0x2D }, value);
        public void Font(string value, Fonts state)
        {
            job.AddRange(new byte[] { ESC, 0x4D, (byte)state });
            Append(value);
            job.AddRange(new byte[] { ESC, 0x4D, 0 });
        }

        private void Wrap(byte[] mode, string value)
        {
            job.AddRange(mode); job.Add(1);
            Append(value);
            job.AddRange(mode); job.Add(0);
        }

        public void QrCode(string qrData) =>
            job.AddRange(emitter.PrintQRCode(qrData, TwoDimensionCodeType.QRCODE_MODEL2, Size2DCode.NORMAL, CorrectionLevel2DCode.PERCENT_7));

        public void Code39(string code)
        {
            job.AddRange(emitter.SetBarLabelPosition(BarLabelPrintPosition.Below));
            job.AddRange(emitter.PrintBarcode(BarcodeType.CODE39, code, BarcodeCode.CODE_B));
        }

        public void Image(Bitmap image)
        {
            using (var png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                job.AddRange(emitter.PrintImage(png.ToArray(), true, true, PaperDots));
            }
        }

        public void PrintDocument() => File.WriteAllBytes(printerName, job.ToArray());

        public void Dispose() => job.Clear();
    }
}
