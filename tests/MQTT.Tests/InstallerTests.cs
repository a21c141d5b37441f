/*
 * Drives MQTT.Installer.Installer as its host does, against local servers: Install meets the
 * LicenceServer stub run under mono, which refuses every key, or a Listener that checks nothing
 * was sent, and Uninstall runs on a prepared temporary folder. LICENCE_SERVER_URI is set for the
 * whole process, so each Install test sets it just before calling Install.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using Xunit;

namespace MQTT.Tests
{
    // The installer as its host calls it: Context.Parameters set, then Install or Uninstall.
    public class InstallerTests
    {
        /// <summary>
        /// A null name adds no key parameter; targetdir is set in every case, even to null.
        /// </summary>
        private static MQTT.Installer.Installer Hosted(string name, string value, string targetdir)
        {
            var installer = new MQTT.Installer.Installer { Context = new InstallContext() };
            if (name != null) installer.Context.Parameters[name] = value;
            installer.Context.Parameters["targetdir"] = targetdir;
            return installer;
        }

        private static void UseLicenceServer(int port) =>
            Environment.SetEnvironmentVariable("LICENCE_SERVER_URI", "http://127.0.0.1:" + port + "/api/v1/register-new-printer-license");

        [Fact]
        public void Install_posts_the_key_and_fails_with_the_servers_refusal_leaving_no_marker()
        {
            string target = Helpers.TempDir();
            int port = Helpers.FreePort();
            var server = Helpers.Start("mono", Helpers.Dir + "LicenceServer.exe " + port);
            try
            {
                // Waits until the server accepts connections, so Install meets its refusal rather
                // than a refused connection.
                Assert.True(Helpers.Listening(port));
                UseLicenceServer(port);
                var error = Assert.Throws<InstallException>(() => Hosted("Param1", "shop42", target).Install(new Hashtable()));
                Assert.Equal("Licence key not recognised", error.Message);
                // The test expects the marker to be named after the key: shop42 gives shop42.trt.
                Assert.False(File.Exists(target + "shop42.trt"));
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void Install_without_a_key_asks_for_it_and_sends_nothing()
        {
            using (var server = new Listener())
            {
                UseLicenceServer(server.Port);
                var error = Assert.Throws<InstallException>(() => Hosted(null, null, Helpers.TempDir()).Install(new Hashtable()));
                Assert.Equal("Please enter the licensekey", error.Message);
                // No TCP connection was made at all, not merely no request.
                Assert.Equal(0, server.Connections);
            }
        }

        [Fact]
        public void Uninstall_deletes_only_exact_trt_files_and_the_log_folder()
        {
            string path = Helpers.TempDir();
            Directory.CreateDirectory(path + "log");
            // a.trt and the read-only c.trt must go, while b.trtx, whose extension only starts
            // with trt, and notes.txt stay; log holds a file, so removing it takes its contents
            // too.
            foreach (string file in new[] { "a.trt", "c.trt", "b.trtx", "notes.txt", "log/20261213.txt" }) File.WriteAllText(path + file, "");
            File.SetAttributes(path + "c.trt", FileAttributes.ReadOnly);
            // path is given without its trailing slash and targetdir as null.
            Hosted("path", path.TrimEnd('/'), null).Uninstall(new Hashtable());
            Assert.Equal(new[] { "b.trtx", "notes.txt" }, Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(f => f));
            Assert.False(Directory.Exists(path + "log"));
        }
    }
}
