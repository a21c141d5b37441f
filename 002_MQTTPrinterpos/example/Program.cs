// Short example: hands a POS JSON file to PrinterService.print as the service does, or to
// printTestPrint when "test" follows the file name.
using System;
using System.IO;

namespace MQTT.Printerpos.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string json = File.ReadAllText(args[0]);
            PrinterService service = new PrinterService();
            if (args.Length > 1 && args[1] == "test")
            {
                Console.WriteLine(service.printTestPrint(json));
            }
            else
            {
                service.print(json);
            }
        }
    }
}
