/*
 * Exercises PrinterService for invoices, labels, store slips and test pages on the NETWORK, SERIAL
 * and USB printer types. Each job is built by Helpers.Job, and the At helpers edit it to point the
 * printer setting at a Listener port, a SerialLine device or a file in a temporary directory.
 * Network and serial output is polled with Helpers.WaitFor until it ends with, or holds enough of,
 * the Cut sequence, and only then is it asserted on. The USB tests read the file right after the
 * call with no polling. Each test also covers a refused or failing case.
 */
using System;
using System.IO;
using System.Linq;
using MQTT.Printerpos;
using Newtonsoft.Json;
using Xunit;

namespace MQTT.Tests
{
    public class PrinterTests
    {
        /// <summary>
        /// Tests treat output that ends with Cut as a finished job, and counting Raster gives the
        /// number of images sent.
        /// </summary>
        private const string Cut = "\x1dV\0", Raster = "\x1dv0";
        /// <summary>
        /// xUnit builds a new class instance for each test, so no service state carries from one
        /// test to the next.
        /// </summary>
        private readonly PrinterService service = new PrinterService();

        /// <summary>
        /// Returns a job edit that writes the listener's port, as a string, into
        /// settings.printerPortNo.
        /// </summary>
        private static Action<Newtonsoft.Json.Linq.JObject> At(Listener printer) => job => job["settings"]["printerPortNo"] = printer.Port.ToString();

        /// <summary>
        /// The same edit for the serial and USB settings: printerCOMPortName takes a SerialLine
        /// device and printerName takes a file path.
        /// </summary>
        private static Action<Newtonsoft.Json.Linq.JObject> At(string setting, string device) => job => job["settings"][setting] = device;

        /// <summary>
        /// Checks only that each fragment occurs somewhere in the text. Order is not checked, and a
        /// fragment that occurs twice still counts once.
        /// </summary>
        private static void AssertHolds(string text, params string[] parts)
        {
            foreach (string part in parts) Assert.Contains(part, text);
        }

        [Fact]
        public void Invoice_on_network_prints_header_items_summaries_images_codes_and_cut()
        {
            using (var printer = new Listener())
            {
                service.print(Helpers.Job("invoice_print", "NETWORK", At(printer)));
                // Output can keep arriving after print returns, so waiting for the trailing Cut is
                // what makes the assertions below see the whole invoice.
                Assert.True(Helpers.WaitFor(() => printer.Text.EndsWith(Cut)));
                string text = printer.Text;
                // The padded fragments pin exact column widths and spacing, so changing a width or
                // a label layout breaks them.
                AssertHolds(text, "Corner Cafe\n", "12 Market Street\n", "TAX INVOICE\n", "INV-1001\n", "Customer: Sara\n",
                    "1 Burger", "2 Tea", " Cheese\n", " Olives\n", "  No onions\n", "Total items:                    3.5\n",
                    "Cash:         10.00\n", "Subtotal : 7.50\n", "Deliver to the back door\n", "Terms and Conditions\n",
                    "\x1d(k\x04\0" + "1A2\0", "1P0https://shop.example/r/1001", "\x1dkE\x08" + "10012026", "Printed on : ");
                // Logo, column heading, the second-language name and five lines of terms.
                Assert.Equal(8, Helpers.Count(text, Raster));
            }
            // A port from FreePort with nothing listening, so the connection is refused and
            // printInvoice returns the error text instead of "Success".
            string closedPort = Helpers.FreePort().ToString();
            POS unreachable = JsonConvert.DeserializeObject<POS>(Helpers.Job("invoice_print", "NETWORK", job => job["settings"]["printerPortNo"] = closedPort));
            Assert.Contains("refused", service.printInvoice(unreachable));
        }

        [Fact]
        public void Invoice_on_serial_and_on_usb_prints_the_bill()
        {
            using (var line = new SerialLine())
            {
                service.print(Helpers.Job("invoice_print", "SERIAL", At("printerCOMPortName", line.Device)));
                Assert.True(Helpers.WaitFor(() => line.Text.EndsWith(Cut)));
                // Serial output lays out modifiers as "name-qty x n" and prints the tax line.
                // Raster is only required to appear here, not counted.
                AssertHolds(line.Text, "Corner Cafe\n", "1 Burger", "    Cheese-2 x 1\n", "    Olives-1 x 2\n", "No onions\n",
                    "VAT 5% : 0.38\n", "1P0https://shop.example/r/1001", "\x1dkF\x08" + "10012026", Raster);
            }
            string usb = Helpers.TempDir() + "lp0";
            POS job = JsonConvert.DeserializeObject<POS>(Helpers.Job("invoice_print", "USB", At("printerName", usb)));
            // printInvoice returns "Success" once the USB file is written, so the file can be read
            // without waiting.
            Assert.Equal("Success", service.printInvoice(job));
            string text = Helpers.Read(usb);
            AssertHolds(text, "Corner Cafe\n", "1 Burger", " Cheese\n", "  No onions\n", "Total items         3.5\n",
                "Change:         2.50\n", "1P0https://shop.example/r/1001", "\x1dkE\x08" + "10012026", "Printed on : ");
            Assert.EndsWith(Cut, text);
            // The same invoice sends 13 images on USB against 8 on the network, so the layouts
            // differ per printer type.
            Assert.Equal(13, Helpers.Count(text, Raster));
        }

        [Fact]
        public void Invoice_with_an_empty_item_name_label_prints_nothing_and_is_logged_in_the_days_file()
        {
            // Today's log file under Helpers.Dir. The count taken before the call lets the check
            // hold even when earlier runs today logged the same line.
            string log = Helpers.Dir + "log/" + DateTime.Today.ToString("yyyyMMdd") + ".txt";
            int before = File.Exists(log) ? File.ReadAllLines(log).Count(l => l == "Invalid Item Name") : 0;
            using (var printer = new Listener())
            {
                // An empty labels.itemName makes printInvoice return an empty string without ever
                // opening a connection.
                POS job = JsonConvert.DeserializeObject<POS>(Helpers.Job("invoice_print", "NETWORK", j => { At(printer)(j); j["labels"]["itemName"] = ""; }));
                Assert.Equal("", service.printInvoice(job));
                Assert.Equal(0, printer.Connections);
            }
            Assert.Equal(before + 1, File.ReadAllLines(log).Count(l => l == "Invalid Item Name"));
        }

        [Fact]
        public void Labels_print_name_and_modifier_with_a_cut_for_each_item()
        {
            using (var printer = new Listener())
            {
                service.print(Helpers.Job("label_print", "NETWORK", At(printer)));
                // Every label ends with Cut, so EndsWith would pass after the first label. Waiting
                // for the count of four covers the whole job.
                Assert.True(Helpers.WaitFor(() => Helpers.Count(printer.Text, Cut) == 4));
                AssertHolds(printer.Text, "Burger\n", "Cheese\n", "Tea\n", "Sugar\n" + Cut);
            }
            string usb = Helpers.TempDir() + "lp0";
            service.print(Helpers.Job("label_print", "USB", At("printerName", usb)));
            AssertHolds(Helpers.Read(usb), "Burger\nCheese\n" + Cut, "Tea\nSugar\n" + Cut);
            Assert.Equal(4, Helpers.Count(Helpers.Read(usb), Cut));
            using (var line = new SerialLine())
            {
                POS job = JsonConvert.DeserializeObject<POS>(Helpers.Job("label_print", "SERIAL", At("printerCOMPortName", line.Device)));
                // PrintLabel refuses SERIAL and names the type in its message.
                Assert.Equal("Cannot print labels on printer type SERIAL", service.PrintLabel(job));
            }
        }

        [Fact]
        public void Store_slip_lists_items_and_sums_quantities_but_sends_nothing_on_serial()
        {
            using (var printer = new Listener())
            {
                service.print(Helpers.Job("store_print", "NETWORK", At(printer)));
                Assert.True(Helpers.WaitFor(() => printer.Text.EndsWith(Cut)));
                AssertHolds(printer.Text, "Corner Cafe\n", "1 Burger", "      2\n", "    Cheese-2 x 1\n", "2 Tea", "    1.5\n", "Total items : 3.5\n");
                // A quantity that is not a number stops the slip, and the connection is closed.
                POS job = JsonConvert.DeserializeObject<POS>(Helpers.Job("store_print", "NETWORK", j => { At(printer)(j); j["lineItems"][1]["quantity"] = "x"; }));
                Assert.NotEqual("Success", service.printStorePrint(job));
                // Two closes: the first slip's connection plus the one dropped after the bad
                // quantity.
                Assert.True(Helpers.WaitFor(() => printer.Closed == 2));
            }
            string usb = Helpers.TempDir() + "lp0";
            service.print(Helpers.Job("store_print", "USB", At("printerName", usb)));
            AssertHolds(Helpers.Read(usb), "1 Burger", "    Cheese\n", "2 Tea", "    1.5\n", "Total items = 3.5\n", Cut);
            using (var line = new SerialLine())
            {
                POS job = JsonConvert.DeserializeObject<POS>(Helpers.Job("store_print", "SERIAL", At("printerCOMPortName", line.Device)));
                Assert.Equal("Cannot print a store slip on printer type SERIAL", service.printStorePrint(job));
                // The assertion is that no bytes arrive, which polling cannot prove, so a fixed
                // wait is used instead.
                System.Threading.Thread.Sleep(1000);
                Assert.Equal("", line.Text);
            }
        }

        [Fact]
        public void Test_page_prints_on_network_and_on_serial()
        {
            using (var printer = new Listener())
            using (var line = new SerialLine())
            {
                // printTestPrint takes the JSON string directly, and an empty printFor is
                // accepted.
                Assert.Equal("Success", service.printTestPrint(Helpers.Job("", "NETWORK", At(printer))));
                Assert.Equal("Success", service.printTestPrint(Helpers.Job("", "SERIAL", At("printerCOMPortName", line.Device))));
                // The lambdas re-read each capture on every poll, so the same checks serve both
                // the network and the serial output.
                foreach (Func<string> text in new Func<string>[] { () => printer.Text, () => line.Text })
                {
                    Assert.True(Helpers.WaitFor(() => text().EndsWith(Cut)));
                    AssertHolds(text(), Raster, "Corner Cafe\n", "VAT 998877\n", "1P0https://shop.example/r/1001", "Have a nice day\n", "\x1dkF\x08" + "10012026");
                }
                // A missing website fails after the header was sent: the error comes back and the
                // connection is closed.
                string noWebsite = Helpers.Job("", "NETWORK", j => { At(printer)(j); ((Newtonsoft.Json.Linq.JObject)j["header"]).Remove("website"); });
                Assert.Contains("website", service.printTestPrint(noWebsite));
                // Two closes, because the successful network test page above closed its own
                // connection too.
                Assert.True(Helpers.WaitFor(() => printer.Closed == 2));
            }
        }
    }
}
