/*
 * Tests Update against a SOAP update server that runs as a separate dotnet process on port 5071,
 * set up once by the class fixture and shared by every test in UpdateTests. Each test installs App
 * 1.0 into a fresh folder under the fixture's root. Some tests run the whole StartUpdate and wait
 * for its background thread through the private field thUpdate. Others call CheckVersion,
 * UpdateFile, ValidateFile, BackFiles, RestoreFiles and ReplaceFile one at a time, editing
 * update.xml or the downloaded .part files between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml;
using AutoUpdate;
using Xunit;

namespace GadgetTests
{
    // Starts the update server stand-in on the port that App.config names, on a releases folder of
    // App 1.1 (two files, one in a subfolder) and Big 2.0 (one large file).
    public class UpdateServer : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "gadget-tests-" + Guid.NewGuid().ToString("N"));
        public string Release => Path.Combine(Root, "releases", "App", "1.1");
        readonly Process server;

        public UpdateServer()
        {
            // The fixed seed gives main.bin the same bytes on every run.
            var random = new Random(7);
            Write(Path.Combine(Release, "main.bin"), new byte[3000].Select(_ => (byte)random.Next(256)).ToArray());
            Write(Path.Combine(Release, "sub", "data.txt"), "new data");
            // The 1 MiB file is large enough for CloseStopsARunningUpdate to stop the download
            // before it finishes.
            Write(Path.Combine(Root, "releases", "Big", "2.0", "big.bin"), new byte[1 << 20]);
            // The server's dll path comes from the assembly metadata entry keyed
            // "AutoUpdateServer"; Single throws if that entry is absent.
            string dll = typeof(UpdateServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AutoUpdateServer").Value;
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://localhost:5071 --releases \"{Path.Combine(Root, "releases")}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is redirected and read asynchronously, so the server's log lines are consumed
            // and cannot fill the pipe.
            server.BeginOutputReadLine();
            // Tries to connect every 100 ms. Once i reaches 300 (about 30 s), the filter no longer
            // matches, so the SocketException escapes and the fixture fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("localhost", 5071)) return;
                }
                catch (SocketException) when (i < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(Root, true);
        }

        public static void Write(string file, object content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A string is written as text; any other content must be a byte array, or the cast
            // throws.
            if (content is string text) File.WriteAllText(file, text);
            else File.WriteAllBytes(file, (byte[])content);
        }

        // A new install folder holding App 1.0's files.
        public string Install()
        {
            string path = Path.Combine(Root, "install-" + Guid.NewGuid().ToString("N"));
            Write(Path.Combine(path, "main.bin"), "old main");
            Write(Path.Combine(path, "sub", "data.txt"), "old data");
            return path;
        }
    }

    public class UpdateTests : IClassFixture<UpdateServer>
    {
        readonly UpdateServer server;
        readonly Update update = new Update();
        public UpdateTests(UpdateServer server) => this.server = server;

        static string[] Snapshot(string path) => Directory.GetFiles(path, "*", SearchOption.AllDirectories)
            .OrderBy(f => f).Select(f => f.Substring(path.Length) + " " + Convert.ToBase64String(File.ReadAllBytes(f))).ToArray();

        /// <summary>
        /// Joins StartUpdate's worker thread, which is read from a private field by reflection. It
        /// returns false if the thread is still running after 60 s.
        /// </summary>
        bool WaitForRun() => ((Thread)typeof(Update).GetField("thUpdate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(update)).Join(60000);

        static XmlNode[] Files(string path, out XmlDocument doc)
        {
            doc = new XmlDocument();
            doc.Load(Path.Combine(path, "update.xml"));
            // The root element's children are the file entries. The tests take child 2 as current
            // and child 4 as running, in the order the server writes them.
            return doc.FirstChild.ChildNodes.Cast<XmlNode>().ToArray();
        }

        [Fact]
        public void StartUpdateReplacesFilesAndBacksUpOldOnes()
        {
            string path = server.Install();
            update.StartUpdate(path, "App", "1.0");
            Assert.True(WaitForRun());
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.Release, "main.bin")), File.ReadAllBytes(Path.Combine(path, "main.bin")));
            Assert.Equal("new data", File.ReadAllText(Path.Combine(path, "sub", "data.txt")));
            Assert.Equal("old main", File.ReadAllText(Path.Combine(path, "back", "main.bin")));
            Assert.Equal("old data", File.ReadAllText(Path.Combine(path, "back", "sub", "data.txt")));
            // After a successful run, update.xml and the update folder are both gone.
            Assert.False(File.Exists(Path.Combine(path, "update.xml")));
            Assert.False(Directory.Exists(Path.Combine(path, "update")));
        }

        [Fact]
        public void StartUpdateWithNothingNewerChangesNothing()
        {
            string path = server.Install();
            string[] before = Snapshot(path);
            // 1.1 is the newest release on the server, so it reports a count of 0 and the install
            // is left unchanged.
            update.StartUpdate(path, "App", "1.1");
            Assert.True(WaitForRun());
            Assert.Equal(before, Snapshot(path));
        }

        [Fact]
        public void UpdateFileResumesFromCurrentOffset()
        {
            string path = server.Install();
            // The first call writes update.xml into the install folder and returns false.
            Assert.False(update.CheckVersion(path, "App", "1.0"));
            XmlNode main = Files(path, out XmlDocument doc).Single(n => n.Attributes["name"].Value == "main.bin");
            // Marks 1024 of main.bin's 3000 bytes as already fetched, and the next lines write
            // exactly those bytes as the part file. UpdateFile then has to continue from byte
            // 1024, and ValidateFile passes only if the joined part matches the MD5.
            main.ChildNodes[2].InnerXml = "1024";
            doc.Save(Path.Combine(path, "update.xml"));
            UpdateServer.Write(Path.Combine(path, "update", "main.bin.part"), File.ReadAllBytes(Path.Combine(server.Release, "main.bin")).Take(1024).ToArray());

            Assert.True(update.CheckVersion(path, "App", "1.0"));
            update.UpdateFile(path);
            Assert.True(update.ValidateFile(path));
        }

        [Fact]
        public void ValidateFileResetsAFileThatDoesNotMatch()
        {
            string path = server.Install();
            update.CheckVersion(path, "App", "1.0");
            update.UpdateFile(path);
            XmlNode first = Files(path, out _)[0];
            // Replacing the first file's part with other bytes makes its MD5 check fail.
            File.WriteAllText(Path.Combine(path, "update", first.Attributes["name"].Value + ".part"), "broken");

            Assert.False(update.ValidateFile(path));
            first = Files(path, out _)[0];
            // The failed check resets that entry to current 0 and running "false", so it will be
            // downloaded again from the start.
            Assert.Equal("0", first.ChildNodes[2].InnerXml);
            Assert.Equal("false", first.ChildNodes[4].InnerXml);
        }

        [Fact]
        public void RestoreFilesPutsBackWhatBackFilesSaved()
        {
            string path = server.Install();
            string[] before = Snapshot(path);
            update.CheckVersion(path, "App", "1.0");
            update.BackFiles(path);
            File.WriteAllText(Path.Combine(path, "main.bin"), "half written");
            File.Delete(Path.Combine(path, "sub", "data.txt"));

            update.RestoreFiles(path);
            // Entries under back and update are left out, because BackFiles and CheckVersion
            // create them.
            Assert.Equal(before, Snapshot(path).Where(f => !f.StartsWith("/back/") && !f.StartsWith("/update")));
        }

        [Fact]
        public void ReplaceFileThatCannotCreateAFileRestoresAndReturnsFalse()
        {
            string path = server.Install();
            // A folder where the new data.txt goes makes its creation fail.
            File.Delete(Path.Combine(path, "sub", "data.txt"));
            Directory.CreateDirectory(Path.Combine(path, "sub", "data.txt"));
            update.CheckVersion(path, "App", "1.0");
            update.UpdateFile(path);
            // Validation still passes, because the downloaded parts are intact; only creating the
            // target file can fail.
            Assert.True(update.ValidateFile(path));

            Assert.False(update.ReplaceFile(path));
            // After ReplaceFile fails, main.bin holds its old content again.
            Assert.Equal("old main", File.ReadAllText(Path.Combine(path, "main.bin")));
        }

        [Fact]
        public void CloseStopsARunningUpdate()
        {
            string path = server.Install();
            string part = Path.Combine(path, "update", "big.bin.part");
            update.StartUpdate(path, "Big", "1.0");
            // Waits until the part file has some bytes, which shows the download of big.bin is
            // under way.
            SpinWait.SpinUntil(() => File.Exists(part) && new FileInfo(part).Length > 0, 30000);
            update.Close();
            Assert.True(WaitForRun());
            Assert.False(File.Exists(Path.Combine(path, "big.bin")));
            // A part file shorter than 1 MiB, with no big.bin present, shows that Close stopped
            // the download before it finished.
            Assert.True(new FileInfo(part).Length < 1 << 20);
        }
    }
}
