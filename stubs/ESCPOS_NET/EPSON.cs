// Stand-in for the ESCPOS_NET library, which no registry here serves: written from this project's
// calls and the public ESC/POS command set. Each call returns the printer's command bytes.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using ESCPOS_NET.Utilities;

namespace ESCPOS_NET.Emitters
{
    [Flags]
    public enum PrintStyle { None = 0, FontB = 1, Bold = 8, DoubleHeight = 16, DoubleWidth = 32, Underline = 128 }
    public enum TwoDimensionCodeType { QRCODE_MODEL2 = 50 }
    public enum Size2DCode { NORMAL = 4 }
    public enum CorrectionLevel2DCode { PERCENT_7 = 48 }
    public enum BarWidth { Default = 3 }
    public enum BarLabelPrintPosition { Below = 2 }
    public enum BarcodeType { CODE39 = 69, ITF = 70 }
    // The code set matters for CODE128 alone, which this project never prints.
    public enum BarcodeCode { CODE_B }

    public class EPSON
    {
        private const byte ESC = 0x1B, GS = 0x1D;
        private readonly Encoding encoding;

        public EPSON() : this(Encoding.GetEncoding(437)) { }

        public EPSON(Encoding encoding) { this.encoding = encoding; }

        public byte[] LeftAlign() => new byte[] { ESC, 0x61, 0 };
        public byte[] CenterAlign() => new byte[] { ESC, 0x61, 1 };
        public byte[] RightAlign() => new byte[] { ESC, 0x61, 2 };
        public byte[] SetStyles(PrintStyle style) => new byte[] { ESC, 0x21, (byte)style };
        public byte[] PrintLine(string line) => ByteSplicer.Combine(encoding.GetBytes(line ?? ""), new byte[] { 0x0A });
        public byte[] FullCut() => new byte[] { GS, 0x56, 0 };
        public byte[] SetBarcodeHeightInDots(int height) => new byte[] { GS, 0x68, (byte)Math.Max(1, Math.Min(255, height)) };
        public byte[] SetBarWidth(BarWidth width) => new byte[] { GS, 0x77, (byte)width };
        public byte[] SetBarLabelPosition(BarLabelPrintPosition position) => new byte[] { GS, 0x48, (byte)position };

        public byte[] PrintBarcode(BarcodeType type, string barcode, BarcodeCode code)
        {
            byte[] data = Encoding.ASCII.GetBytes(barcode);
            return ByteSplicer.Combine(new byte[] { GS, 0x6B, (byte)type, (byte)data.Length }, data);
        }

        public byte[] PrintQRCode(string data, TwoDimensionCodeType type, Size2DCode size, CorrectionLevel2DCode correction)
        {
            byte[] text = Encoding.UTF8.GetBytes(data);
            int stored = text.Length + 3;
            return ByteSplicer.Combine(
                new byte[] { GS, 0x28, 0x6B, 4, 0, 0x31, 0x41, (byte)type, 0 },
                new byte[] { GS, 0x28, 0x6B, 3, 0, 0x31, 0x43, (byte)size },
                new byte[] { GS, 0x28, 0x6B, 3, 0, 0x31, 0x45, (byte)correction },
                new byte[] { GS, 0x28, 0x6B, (byte)stored, (byte)(stored >> 8), 0x31, 0x50, 0x30 }, text,
                new byte[] { GS, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30 });
        }

        // Decodes the image, scales it down to maxWidth dots and sends it as a raster bit image
        // (GS v 0), dark pixels printed. isHiDPI picks full density, else quadruple size. The
        // stand-in prints every image in that one form and in one colour.
        public byte[] PrintImage(byte[] image, bool isHiDPI, bool isLegacy, int maxWidth = -1, int color = 1)
        {
            using (var source = new Bitmap(new MemoryStream(image)))
            {
                int width = maxWidth > 0 && source.Width > maxWidth ? maxWidth : source.Width;
                int height = Math.Max(1, source.Height * width / source.Width);
                using (var scaled = new Bitmap(source, width, height))
                {
                    int rowBytes = (width + 7) / 8;
                    var raster = new byte[rowBytes * height];
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < width; x++)
                        {
                            Color c = scaled.GetPixel(x, y);
                            if (c.A > 127 && c.R * 299 + c.G * 587 + c.B * 114 < 128000)
                                raster[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                        }
                    return ByteSplicer.Combine(new byte[] { GS, 0x76, 0x30, (byte)(isHiDPI ? 0 : 3),
                        (byte)rowBytes, (byte)(rowBytes >> 8), (byte)height, (byte)(height >> 8) }, raster);
                }
            }
        }
    }
}
