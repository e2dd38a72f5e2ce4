using System;
using System.IO;
using System.Threading;
using _dordaVo.Archiver;
using ElneRel.Models;
using Xunit;

namespace ElneRel.Tests
{
    /// <summary>
    /// A product the server stand-in serves to a test-paid code: its main content packed in a zip
    /// split in two volumes (name.zip.001, name.zip.002) and its demo in a watermarked zip
    /// (name_12345.zip).
    /// </summary>
    public sealed class TestProduct
    {
        public string Name { get; }
        public string Code { get; }
        public byte[] Content { get; }
        public byte[] DemoContent { get; }
        public string[] Files { get; }

        public TestProduct(TestServer server, string name, int contentSize, int demoSize)
        {
            Name = name;
            Code = name + "-Pro-X12-(Win)";
            Content = TempFolder.RandomBytes(contentSize, name.Length);
            DemoContent = TempFolder.RandomBytes(demoSize, name.Length + 1);

            var parts = ArchiveTests.MakeSplitZip(server.Folder, name, (name + ".wav", Content));
            var demo = Path.Combine(server.Folder.Path, name + "_12345.zip");
            server.Folder.File(Path.Combine(name + "-demo", name + "-demo.wav"), DemoContent);
            new ArchiveService().Create(Path.Combine(server.Folder.Path, name + "-demo"), demo, null, null, null);
            File.Move(demo + ".001", demo);
            Directory.Delete(Path.Combine(server.Folder.Path, name + "-demo"), true);

            Files = new[] { Path.GetFileName(parts[0]), Path.GetFileName(parts[1]), Path.GetFileName(demo) };
            server.Server.AddPaidCode(Code, name, Files[2], Files[0], Files[1]);
        }

        /// <summary>
        /// The product data as the window gets it from the server.
        /// </summary>
        public ProductsData GetProductData()
        {
            return new _dordaVoServerAPI().GetProductData(Code, OSInfo.FullName, "1.0.0.0");
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition(), "Timed out waiting.");
        }
    }
}
