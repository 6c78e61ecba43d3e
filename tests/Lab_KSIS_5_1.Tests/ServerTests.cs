/*
 * Integration tests that run the built server as a separate dotnet process and drive it over HTTP
 * on localhost port 16600. ServerFixture makes a fresh temporary folder with a CloudDisc
 * subfolder, starts the server there, and waits until it answers; on disposal it kills the server
 * and deletes the folder. ServerTests shares one fixture across the class, so every test talks to
 * the same running server. Each test arranges files directly in Disc, sends standard or custom
 * verbs through Send, and checks the status and exact body with Expect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Xunit;

namespace Lab_KSIS_5_1.Tests
{
    /// <summary>
    /// Starts the built server (dotnet Lab_KSIS_5_1.dll) once, in a temporary folder holding CloudDisc.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly string Disc;
        /// <summary>
        /// The base address must match the port the server listens on. The 10-second timeout makes
        /// a hung request fail instead of blocking the test run.
        /// </summary>
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://localhost:16600/"), Timeout = TimeSpan.FromSeconds(10) };
        readonly Process Server;

        public ServerFixture()
        {
            // The "N" format gives 32 hex digits without hyphens, so each fixture gets its own
            // folder.
            string Folder = Path.Combine(Path.GetTempPath(), "cloud-disc-" + Guid.NewGuid().ToString("N"));
            Disc = Path.Combine(Folder, "CloudDisc");
            Directory.CreateDirectory(Disc);
            // The working directory is Folder, the parent of CloudDisc. The tests write into Disc
            // and expect the server to see those files, which relies on the server finding
            // CloudDisc under its working directory.
            var Start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true };
            // The server dll is looked for beside the test assembly, in AppContext.BaseDirectory.
            Start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Lab_KSIS_5_1.dll"));
            Server = Process.Start(Start);
            // Any response, whatever its status, shows the server is listening. A failed request
            // surfaces from .Result as an AggregateException and is retried every 200 ms. The
            // filter lets it escape once i reaches 100 or the process has exited, so for example
            // the 101st failure throws out of the constructor.
            for (int i = 0; ; ++i)
            {
                try
                {
                    Client.GetAsync("/").Result.Dispose();
                    return;
                }
                catch (AggregateException) when (i < 100 && !Server.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. WaitForExit follows, so the process has
            // ended before its folder is deleted.
            Server.Kill(true);
            Server.WaitForExit();
            // GetDirectoryName(Disc) is Folder, which is removed recursively together with
            // CloudDisc.
            Directory.Delete(Path.GetDirectoryName(Disc), true);
        }
    }

    /// <summary>
    /// IClassFixture creates one ServerFixture for all tests in this class and disposes it after
    /// the last one.
    /// </summary>
    public class ServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture Fixture;

        public ServerTests(ServerFixture Fixture) { this.Fixture = Fixture; }

        /// <summary>
        /// HttpMethod accepts any token, which lets verbs such as CREATE-DIRECTORY be sent. The
        /// call blocks on .Result.
        /// </summary>
        HttpResponseMessage Send(string Method, string Url, HttpContent Content = null)
        {
            return Fixture.Client.SendAsync(new HttpRequestMessage(new HttpMethod(Method), Url) { Content = Content }).Result;
        }

        /// <summary>
        /// The body must match the whole text exactly, not just contain it.
        /// </summary>
        void Expect(HttpResponseMessage Response, HttpStatusCode Code, string Text)
        {
            Assert.Equal(Code, Response.StatusCode);
            Assert.Equal(Text, Response.Content.ReadAsStringAsync().Result);
        }

        string OnDisc(string Name) { return Path.Combine(Fixture.Disc, Name); }

        [Fact]
        public void GetOfAFileGivesItsBytesAndType()
        {
            File.WriteAllText(OnDisc("get.txt"), "hello");
            var Response = Send("GET", "/get.txt");
            Expect(Response, HttpStatusCode.OK, "hello");
            Assert.Equal("text/plain", Response.Content.Headers.ContentType.MediaType);
        }

        [Fact]
        public void GetOfAFolderListsItOrSaysEmpty()
        {
            Directory.CreateDirectory(OnDisc("list/sub"));
            File.WriteAllText(OnDisc("list/f.txt"), "x");
            // Each entry is its kind, " - ", the path from the disc root, and "<br>". Here the
            // subfolder precedes the file, and an empty folder answers "Empty".
            Expect(Send("GET", "/list"), HttpStatusCode.OK, "Directory - /list/sub<br>File - /list/f.txt<br>");
            Expect(Send("GET", "/list/sub"), HttpStatusCode.OK, "Empty");
        }

        [Fact]
        public void PutSavesTheFileByteForByte()
        {
            // (byte)i wraps, so 256 becomes 0, and the data holds every byte value, including CR
            // and LF, many times over.
            byte[] Data = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            // The header declares boundary "----Boundary1"; the body lines add the "--" prefix,
            // and the closing line adds a "--" suffix as well.
            byte[] Body = System.Text.Encoding.ASCII.GetBytes("------Boundary1\r\nContent-Disposition: form-data; name=\"pic.png\"; filename=\"pic.png\"\r\nContent-Type: image/png\r\n\r\n")
                .Concat(Data).Concat(System.Text.Encoding.ASCII.GetBytes("\r\n------Boundary1--\r\n")).ToArray();
            // A new content object is built for each request instead of reusing one.
            HttpContent Form()
            {
                var Content = new ByteArrayContent(Body);
                Content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=----Boundary1");
                return Content;
            }
            Expect(Send("PUT", "/", Form()), HttpStatusCode.OK, "File pic.png loaded");
            Assert.Equal(Data, Send("GET", "/pic.png").Content.ReadAsByteArrayAsync().Result);
            // The target folder does not exist, so the same valid form now fails.
            Expect(Send("PUT", "/no-such-folder/", Form()), HttpStatusCode.InternalServerError, "Failed to load file");
            // a part without the name's closing "; , without Content-Type, or without the closing boundary
            foreach (string Part in new[] { "name=\"bad.txt\"\r\nContent-Type: text/plain\r\n\r\n{0}\r\n------Boundary1--", "name=\"bad.txt\"; filename=\"bad.txt\"\r\n\r\n{0}\r\n------Boundary1--", "name=\"bad.txt\"; filename=\"bad.txt\"\r\nContent-Type: text/plain\r\n\r\n{0}" })
            {
                // Each malformed part is filled with 100 'x' characters as its data.
                var Content = new StringContent("------Boundary1\r\nContent-Disposition: form-data; " + string.Format(Part, new string('x', 100)));
                Content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=----Boundary1");
                Expect(Send("PUT", "/", Content), HttpStatusCode.InternalServerError, "Failed to load file");
            }
        }

        [Fact]
        public void CreateDirectoryMakesTheFolder()
        {
            Expect(Send("CREATE-DIRECTORY", "/made"), HttpStatusCode.OK, "Created directory: /made");
            Assert.True(Directory.Exists(OnDisc("made")));
            File.WriteAllText(OnDisc("made.txt"), "x");
            // A file already holding the name answers "Exception", while an existing folder
            // answers "Failed to create directory".
            Expect(Send("CREATE-DIRECTORY", "/made.txt"), HttpStatusCode.InternalServerError, "Exception");
        }

        [Fact]
        public void DeleteRemovesTheFile()
        {
            File.WriteAllText(OnDisc("gone.txt"), "x");
            Expect(Send("DELETE", "/gone.txt"), HttpStatusCode.OK, "Deleted file: /gone.txt");
            Assert.False(File.Exists(OnDisc("gone.txt")));
        }

        [Fact]
        public void DeleteDirectoryRemovesTheFolderWithItsContent()
        {
            Directory.CreateDirectory(OnDisc("old/inner"));
            File.WriteAllText(OnDisc("old/inner/f.txt"), "x");
            Expect(Send("DELETE-DIRECTORY", "/old"), HttpStatusCode.OK, "Deleted directory: /old");
            Assert.False(Directory.Exists(OnDisc("old")));
            // An absolute URL overrides the base address, so the path "//" is sent unchanged. Like
            // "/", it is refused, and the next line confirms the disc root survives.
            Expect(Send("DELETE-DIRECTORY", "http://localhost:16600//"), HttpStatusCode.InternalServerError, "Insufficient permissions");
            Assert.True(Directory.Exists(Fixture.Disc));
        }

        [Fact]
        public void CopyFileFromToPutsACopyInTheFolder()
        {
            File.WriteAllText(OnDisc("src.txt"), "copied");
            Directory.CreateDirectory(OnDisc("dest"));
            // The URL is the source file, "...", and then the destination folder; the copy keeps
            // the source file name.
            Expect(Send("COPY-FILE-FROM-TO", "/src.txt.../dest"), HttpStatusCode.OK, "Copied /src.txt to directory: /dest");
            Assert.Equal("copied", File.ReadAllText(OnDisc("dest/src.txt")));
            Directory.CreateDirectory(OnDisc("from"));
            File.WriteAllText(OnDisc("from/inner.txt"), "inner");
            Expect(Send("COPY-FILE-FROM-TO", "/from/inner.txt.../dest"), HttpStatusCode.OK, "Copied /from/inner.txt to directory: /dest");
            Assert.Equal("inner", File.ReadAllText(OnDisc("dest/inner.txt")));
            // Without the "..." separator the copy fails.
            Expect(Send("COPY-FILE-FROM-TO", "/src.txt"), HttpStatusCode.InternalServerError, "Failed to copy file");
        }

        [Fact]
        public void HeadGivesTypeAndLengthOfAFile()
        {
            // The file holds 1234 zero bytes. HEAD returns no body, yet still reports the length,
            // and a type that matches the .png extension.
            File.WriteAllBytes(OnDisc("head.png"), new byte[1234]);
            var Response = Send("HEAD", "/head.png");
            Assert.Equal(HttpStatusCode.OK, Response.StatusCode);
            Assert.Equal("image/png", Response.Content.Headers.ContentType.MediaType);
            Assert.Equal(1234, Response.Content.Headers.ContentLength);
            Assert.Equal(HttpStatusCode.InternalServerError, Send("HEAD", "/missing.png").StatusCode);
        }

        [Fact]
        public void FailuresAnswer500WithTheirText()
        {
            Directory.CreateDirectory(OnDisc("exists"));
            // Each failing operation answers 500 with its own message.
            Expect(Send("GET", "/missing.txt"), HttpStatusCode.InternalServerError, "Failed to send file");
            Expect(Send("CREATE-DIRECTORY", "/exists"), HttpStatusCode.InternalServerError, "Failed to create directory");
            Expect(Send("DELETE", "/missing.txt"), HttpStatusCode.InternalServerError, "Failed to delete file");
            Expect(Send("DELETE-DIRECTORY", "/"), HttpStatusCode.InternalServerError, "Insufficient permissions");
            Expect(Send("DELETE-DIRECTORY", "/missing"), HttpStatusCode.InternalServerError, "Failed to delete directory");
            Expect(Send("COPY-FILE-FROM-TO", "/missing.txt.../exists"), HttpStatusCode.InternalServerError, "Failed to copy file");
        }
    }
}
