/*
 * Registers a license key with a remote server during setup and, on success, leaves a ".trt"
 * marker file named after the key in the target directory. Install reads the key from the "Param1"
 * context parameter and passes it to RegisterPrinter. It turns any failure into an
 * InstallException, so setup rolls back. RegisterPrinter posts a JSON body and deserializes the
 * reply into a response object, folding request or parse errors into success = 0. Uninstall
 * deletes those marker files and a "log" folder under the "path" parameter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;

namespace MQTT.Installer
{
    [System.ComponentModel.RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Shape the server's JSON reply is deserialized into; success equal to 1 means the key was
        /// accepted.
        /// </summary>
        public class response
        {
            public string message { get; set; }
            public int success { get; set; }
        }
        public Installer()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary savedState)
        {
            base.Install(savedState);
            String licensekey = Context.Parameters["Param1"];
            try
            {
                if (!string.IsNullOrEmpty(licensekey))
                {
                    response response = RegisterPrinter(licensekey);
                    // Any other value, including the 0 that RegisterPrinter sets after an
                    // exception, aborts the install with the server's or the exception's message.
                    if (response.success == 1)
                    {
                        // targetdir is concatenated without a separator, so it must end with one;
                        // for example "C:\App\" and key "ABC" give "C:\App\ABC.trt".
                        System.IO.File.Create(Context.Parameters["targetdir"] + licensekey + ".trt");

                    }
                    else
                    {
                        throw new Exception(string.Format(response.message));
                    }
                }
                else
                {
                    throw new Exception("Please enter the licensekey");
                }
            }
            catch (Exception ex)
            {
                // InstallException is what makes the installer framework treat this as a failed
                // install and roll back.
                throw new InstallException(ex.Message);
            }
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {

            base.Commit(savedState);
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            DirectoryInfo di = new DirectoryInfo(Context.Parameters["path"]);
            // On Windows a three-character pattern like "*.trt" also matches longer extensions
            // such as ".trtx", so the Extension check keeps only exact ".trt" files.
            FileInfo[] markerFiles = di.GetFiles("*.trt").Where(p => p.Extension == ".trt").ToArray();
            foreach (FileInfo file in markerFiles)
            {
                // Attributes are reset first so that read-only marker files can still be deleted.
                file.Attributes = FileAttributes.Normal;
                File.Delete(file.FullName);
            }
            string logPath = Path.Combine(Context.Parameters["path"], "log");
            if (System.IO.Directory.Exists(logPath))
            {
                System.IO.Directory.Delete(logPath, true);
            }
            base.Uninstall(savedState);
        }
        public static response RegisterPrinter(string Key)
        {
            response registration = new response();
            try
            {
                // The environment variable, when set, overrides the built-in registration
                // endpoint.
                string baseUri = Environment.GetEnvironmentVariable("LICENCE_SERVER_URI") ?? "https://www.vendor.example/api/v1/register-new-printer-license";
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var http = WebRequest.CreateHttp(baseUri);
                http.ContentType = "application/json; charset=utf-8";
                http.Method = "POST";
                using (var stream = new StreamWriter(http.GetRequestStream()))
                {
                    var data = "{'tenant_id':1,'branch_id':1,'tenant_name':'1','key':'" + Key + "'}";
                    // The template uses single quotes, and they are swapped for double quotes here
                    // to form JSON.
                    stream.Write(data.Replace("'", "\""));
                    stream.Flush();
                }
                HttpWebResponse response = (HttpWebResponse)http.GetResponse();
                var serializer = new JavaScriptSerializer();
                using (var stream = new StreamReader(response.GetResponseStream()))
                {
                    registration = serializer.Deserialize<response>(stream.ReadToEnd());
                }
            }
            catch(Exception ex)
            {
                // GetResponse throws on error HTTP statuses, so server rejections, network
                // failures and bad JSON all end up here. In each case the caller receives a
                // response rather than an exception.
                registration.success = 0;
                registration.message = ex.Message;
            }
            return registration;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
