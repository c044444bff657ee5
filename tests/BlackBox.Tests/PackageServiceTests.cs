/*
 * Runs PackageService over a temp file. One service instance creates and writes parts and then
 * closes. A second instance over the same file reads those parts back and adds one more. The tests
 * pin the naming rule of CreateAndIncrement, the refusal to overwrite a part unless asked, and
 * that a closed package refuses reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BlackBox.Core.Services;
using Xunit;

namespace BlackBox.Tests
{
    public class PackageServiceTests : IDisposable
    {
        /// <summary>
        /// A random name per instance keeps the tests apart. xUnit builds one instance per test, so
        /// Dispose deletes only the file that test made.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "package-" + Guid.NewGuid().ToString("N") + ".nwz");

        public void Dispose()
        {
            File.Delete(path);
        }

        private static void Write(IPackagePart part, string text)
        {
            // Disposing the writer flushes the text and closes the part's stream, so the part
            // holds the text before the package is closed.
            using (var writer = new StreamWriter(part.GetStream()))
            {
                writer.Write(text);
            }
        }

        private static string Read(IPackagePart part)
        {
            using (var reader = new StreamReader(part.GetStream()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void CreateAndIncrementNumbersTakenNamesAndAReopenedArchiveKeepsItsParts()
        {
            using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
            {
                var package = new PackageService(file);
                // A missing part (null from GetPart under Mono) must count as free, or CreateAndIncrement
                // never returns; the calls run with a time limit.
                var creating = Task.Run(() => new[]
                {
                    package.CreateAndIncrement("scope", "csv", "text/csv"),
                    package.CreateAndIncrement("scope", "csv", "text/csv"),
                    package.CreateAndIncrement("scope", "csv", "text/csv")
                });
                Assert.True(creating.Wait(TimeSpan.FromSeconds(20)), "CreateAndIncrement did not return");
                IPackagePart[] parts = creating.Result;

                // Names carry a leading slash. The first call takes the bare name, and each later
                // one adds a two-digit counter starting at 01.
                Assert.Equal(new[] { "/scope.csv", "/scope_01.csv", "/scope_02.csv" }, parts.Select(p => p.Name));
                Write(parts[1], "second");
                Write(package.Create("logger.log", "text/plain"), "log");
                package.Close();
                Assert.True(package.IsClosed);
            }

            using (var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
            {
                var package = new PackageService(file);

                Assert.Equal("second", Read(package.Get("scope_01.csv")));
                Assert.Equal("text/csv", package.Get("scope_01.csv").Type);
                Assert.Equal("log", Read(package.Get("logger.log")));
                Assert.Null(package.Get("result.log"));
                // Numbering continues from the parts already in the reopened file, so this fourth
                // call yields scope_03.
                Assert.Equal("/scope_03.csv", package.CreateAndIncrement("scope", "csv", "text/csv").Name);
                // The five parts are scope, scope_01, scope_02, logger.log and the new scope_03.
                Assert.Equal(5, package.Count());
                package.Close();
            }
        }

        [Fact]
        public void CreateReplacesAnExistingPartOnlyWhenAsked()
        {
            using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
            {
                var package = new PackageService(file);
                Write(package.Create("result.log", "text/plain"), "first");

                // Creating a taken name throws unless the third argument asks for replacement;
                // after a replacement, only the new text is read back.
                Assert.ThrowsAny<InvalidOperationException>(() => package.Create("result.log", "text/plain"));
                Write(package.Create("result.log", "text/plain", true), "second");

                Assert.Equal("second", Read(package.Get("result.log")));
                package.Close();
                Assert.Throws<ObjectDisposedException>(() => package.Get("result.log"));
            }
        }
    }
}
