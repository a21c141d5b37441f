/*
 * Appends a message as one line to a daily text file in a "log" folder beside the running
 * assembly, creating the folder and the file when they do not exist. Any exception in the process
 * is caught and ignored, so a logging failure never reaches the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MQTT.Printerpos
{
    public class Logger
    {
        public static void LogInformation(String message)
        {
            FileStream fs = null;
            StreamWriter writer = null;
            try
            {
                String path = Assembly.GetExecutingAssembly().Location;
                path = Path.GetDirectoryName(path);
                // The file name is today's date formatted as yyyyMMdd plus ".txt", so each
                // calendar day writes to its own file.
                String filePath = path + @"\log\" + DateTime.Today.ToString("yyyyMMdd") + ".txt";
                FileInfo fi = new FileInfo(filePath);
                DirectoryInfo di = new DirectoryInfo(fi.DirectoryName);
                if (!di.Exists)
                    di.Create();

                // A missing file is created fresh, while an existing one is opened in Append mode
                // so earlier lines are kept.
                if (!fi.Exists)
                {
                    fs = fi.Create();
                    writer = new StreamWriter(fs);
                    writer.WriteLine(message);
                    writer.Close();
                    fs.Close();
                }
                else
                {
                    using (fs = new FileStream(filePath, FileMode.Append))
                    {
                        writer = new StreamWriter(fs);
                        writer.WriteLine(message);
                        writer.Close();
                        fs.Close();
                    }
                }

            }
            catch
            {
                // Do nothing
            }
        }
    }
}
