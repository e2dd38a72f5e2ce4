/*
 * Checks the archive code against real files in a temporary folder. ArchiveService packs and
 * extracts and reports 7-Zip exit codes, and ArchiveUnpacker.Default unpacks an archive beside its
 * first part, removes its parts on request, reports failures as exceptions and can be cancelled.
 * MakeSplitZip builds the split zip that several tests unpack. Each test works inside its own
 * TempFolder, disposed at the end of its using block. ArchiveUnpacker.Default is shared by all the
 * tests, and the cancel test relies on a pending cancel stopping only the next extraction.
 */
using System;
using System.IO;
using System.Linq;
using _dordaVo.Archiver;
using _dordaVo.Archiver.Enums;
using UnrarApplication;
using Xunit;

namespace ElneRel.Tests
{
    public class ArchiveTests
    {
        /// <summary>
        /// Packs a folder with ArchiveService (7-Zip names it name.zip.001) and splits that volume in
        /// two, as 7-Zip's -v switch does: name.zip.001 and name.zip.002.
        /// </summary>
        internal static string[] MakeSplitZip(TempFolder temp, string name, params (string Name, byte[] Content)[] files)
        {
            // The files are packed from a sibling folder, name-source, which is deleted
            // afterwards, so only the archive's volumes stay in temp.Path.
            var source = Path.Combine(temp.Path, name + "-source");
            foreach (var file in files)
                temp.File(Path.Combine(name + "-source", file.Name), file.Content);
            var archive = Path.Combine(temp.Path, name + ".zip");
            Assert.Equal(SevenZipExitCode.NO_ERROR, new ArchiveService().Create(source, archive, null, null, null));
            Directory.Delete(source, true);

            // Create names its output name.zip.001, as the test below asserts. For example, a
            // 1001-byte volume gives half 500, so .001 keeps bytes 0 to 499 and .002 gets the
            // remaining 501.
            var whole = File.ReadAllBytes(archive + ".001");
            var half = whole.Length / 2;
            File.WriteAllBytes(archive + ".001", whole.Take(half).ToArray());
            File.WriteAllBytes(archive + ".002", whole.Skip(half).ToArray());
            return new[] { archive + ".001", archive + ".002" };
        }

        [Fact]
        public void CreateThenExtractGivesTheSameFiles()
        {
            using (var temp = new TempFolder())
            {
                var one = TempFolder.RandomBytes(3000, 1);
                var two = TempFolder.RandomBytes(500, 2);
                // One of the files sits in a subfolder, which checks that extraction rebuilds the
                // folder tree.
                temp.File("source/one.bin", one);
                temp.File("source/sub/two.bin", two);
                var service = new ArchiveService();

                Assert.Equal(SevenZipExitCode.NO_ERROR, service.Create(Path.Combine(temp.Path, "source"), Path.Combine(temp.Path, "pack.zip"), null, null, null));
                Assert.True(File.Exists(Path.Combine(temp.Path, "pack.zip.001")));

                var target = Path.Combine(temp.Path, "target");
                // Extract is given the first volume, not the name passed to Create.
                Assert.Equal(SevenZipExitCode.NO_ERROR, service.Extract(Path.Combine(temp.Path, "pack.zip.001"), target, null, null, null));
                Assert.Equal(one, File.ReadAllBytes(Path.Combine(target, "one.bin")));
                Assert.Equal(two, File.ReadAllBytes(Path.Combine(target, "sub", "two.bin")));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnpackExtractsBesideTheArchiveAndRemovesItsPartsWhenAsked(bool isRemoveArchive)
        {
            using (var temp = new TempFolder())
            {
                var content = TempFolder.RandomBytes(4000, 3);
                var parts = MakeSplitZip(temp, "song", ("song.wav", content));

                // The second argument is false in every Unpack call here. The third decides
                // whether the parts are deleted after a successful extraction, and the output
                // lands in the archive's own folder.
                ArchiveUnpacker.Default.Unpack(parts[0], false, isRemoveArchive);

                Assert.Equal(content, File.ReadAllBytes(Path.Combine(temp.Path, "song.wav")));
                // With removal both parts must be gone, and without it both must remain.
                Assert.All(parts, part => Assert.Equal(!isRemoveArchive, File.Exists(part)));
            }
        }

        [Fact]
        public void ErrorPathsThrowTheirExceptions()
        {
            using (var temp = new TempFolder())
            {
                Assert.Throws<FileNotFoundException>(() => ArchiveUnpacker.Default.Unpack(Path.Combine(temp.Path, "missing.zip")));

                // Random bytes under a .zip name make an unreadable archive. Unpack reports this
                // as IOException, and the file must survive even though removal was asked.
                var damaged = temp.File("damaged.zip", TempFolder.RandomBytes(2000, 4));
                Assert.Throws<IOException>(() => ArchiveUnpacker.Default.Unpack(damaged, false, true));
                Assert.True(File.Exists(damaged));

                var service = new ArchiveService();
                // An empty source or a blank archive path is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => service.Extract("", temp.Path, null, null, null));
                Assert.Throws<ArgumentException>(() => service.Create(temp.Path, " ", null, null, null));
            }
        }

        [Fact]
        public void CancelUnpackingStopsTheExtractionItFinds()
        {
            using (var temp = new TempFolder())
            {
                var content = TempFolder.RandomBytes(4000, 5);
                var parts = MakeSplitZip(temp, "song", ("song.wav", content));

                // The cancel is requested while nothing runs, so it waits for the next Unpack.
                // That call fails with an ApplicationException whose inner exception wraps an
                // OperationCanceledException, and all parts stay despite removal being asked.
                ArchiveUnpacker.Default.CancelUnpacking();
                var error = Assert.Throws<ApplicationException>(() => ArchiveUnpacker.Default.Unpack(parts[0], false, true));
                Assert.IsType<OperationCanceledException>(error.InnerException.InnerException);
                Assert.All(parts, part => Assert.True(File.Exists(part)));

                // The cancel ends with the extraction it stopped: the next one runs.
                ArchiveUnpacker.Default.Unpack(parts[0], false, true);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(temp.Path, "song.wav")));
            }
        }

        [Fact]
        public void RemoveArchiveTakesOnlyThePartsOfTheArchive()
        {
            using (var temp = new TempFolder())
            {
                // Besides the parts of set and pack, the names include files that share only a
                // prefix, a suffix or an extension with them (asset.rar, backpack.zip, set.txt,
                // other.*), and all of these must survive.
                var names = new[] { "set.part1.rar", "set.part2.rar", "other.rar", "set.txt", "pack.zip.001", "pack.zip.002", "other.zip", "asset.rar", "backpack.zip" };
                foreach (var name in names)
                    temp.File(name, new byte[1]);

                // With false, RemoveArchive deletes nothing, not even the part it was given.
                ArchiveUnpacker.RemoveArchive(Path.Combine(temp.Path, "set.part1.rar"), false);
                Assert.Equal(names.Length, Directory.GetFiles(temp.Path).Length);

                // Starting from one part removes every part of that archive: both set.partN.rar
                // files here, and both numbered volumes for pack.zip.001.
                ArchiveUnpacker.RemoveArchive(Path.Combine(temp.Path, "set.part1.rar"), true);
                ArchiveUnpacker.RemoveArchive(Path.Combine(temp.Path, "pack.zip.001"), true);

                Assert.Equal(new[] { "asset.rar", "backpack.zip", "other.rar", "other.zip", "set.txt" },
                    Directory.GetFiles(temp.Path).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            }
        }

        [Fact]
        public void SupportExtensionKnowsZipAndRarInAnyCase()
        {
            Assert.True(ArchiveUnpacker.SupportExtension(".ZIP"));
            Assert.True(ArchiveUnpacker.SupportExtension(".rar"));
            // Only zip and rar count, so .001 is refused even though Unpack is handed name.zip.001
            // files. An empty extension is refused as well.
            Assert.False(ArchiveUnpacker.SupportExtension(".001"));
            Assert.False(ArchiveUnpacker.SupportExtension(""));
        }
    }
}
