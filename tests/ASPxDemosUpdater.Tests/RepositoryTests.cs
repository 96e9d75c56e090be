/*
 * Checks LocalPackageRepository over a folder of package folders named id.version: how a nuspec
 * dependency version spec resolves to the highest available match, and how package versions are
 * read from folder names even when one id is a prefix of another.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ASPxDemosUpdater.Tests {
    public class RepositoryTests {
        /// <summary>
        /// Each package gets an empty lib/net45 folder, which is enough for the repository to list
        /// it.
        /// </summary>
        static LocalPackageRepository Repository(Sandbox box, params string[] folders) {
            foreach(var folder in folders)
                Directory.CreateDirectory(box["packages/" + folder + "/lib/net45"]);
            return new LocalPackageRepository(box["packages"]);
        }

        /// <summary>
        /// B exists at 1.0.0, 1.5.0 and 2.0.0. A bare version is exact, so "1.5" becomes 1.5.0 and
        /// "1.7.0" finds nothing; brackets include their bound and parentheses exclude it; an empty
        /// spec takes the highest, while an open upper bound, a single bracketed version or braces
        /// resolve to no dependency.
        /// </summary>
        [Theory]
        [InlineData("1.5.0", "1.5.0")]
        [InlineData("1.5", "1.5.0")]
        [InlineData("[1.0.0,2.0.0)", "1.5.0")]
        [InlineData("[1.0.0,1.5.0)", "1.0.0")]
        [InlineData("(1.0.0,1.5.0]", "1.5.0")]
        [InlineData("(1.5.0,2.0.0]", "2.0.0")]
        [InlineData("", "2.0.0")]
        [InlineData("1.7.0", null)]
        [InlineData("[1.0.0,)", null)]
        [InlineData("[1.0.0]", null)]
        [InlineData("{1.0.0,2.0.0}", null)]
        public void DependencyVersionSpecsPickTheHighestMatch(string spec, string expected) {
            using(var box = new Sandbox()) {
                var repository = Repository(box, "A.1.0.0", "B.1.0.0", "B.1.5.0", "B.2.0.0");
                box.Write("packages/A.1.0.0/A.1.0.0.nuspec", "<package><dependencies><dependency id=\"B\" version=\"" + spec + "\" /></dependencies></package>");
                // Dependecies is the repository's member name as spelled.
                var dependencies = repository.FindPackage("A").Dependecies;
                Assert.Equal(expected, dependencies.SingleOrDefault()?.Version.ToString());
            }
        }

        [Fact]
        public void PackageVersionsComeFromTheirOwnFolders() {
            using(var box = new Sandbox()) {
                var repository = Repository(box, "Microsoft.AspNet.Mvc.4.0.40804.0", "Microsoft.AspNet.Mvc.5.2.3", "Microsoft.AspNet.Mvc.5.2.7",
                    "Microsoft.AspNet.Mvc.6.0.0", "Microsoft.AspNet.Mvc.Futures.5.9.0");
                // Asking for major 5 skips 6.0.0 and the Futures folder despite the shared prefix;
                // with no major 6.0.0 wins, and no 3.x folder exists, so major 3 fails.
                Assert.True(repository.TryGetPackageVersion("Microsoft.AspNet.Mvc", 5, out var version));
                Assert.Equal(new Version(5, 2, 7), version);
                Assert.True(repository.TryGetPackageVersion("Microsoft.AspNet.Mvc", out version));
                Assert.Equal(new Version(6, 0, 0), version);
                Assert.False(repository.TryGetPackageVersion("Microsoft.AspNet.Mvc", 3, out version));
                Assert.Equal(new Version(5, 9, 0), repository.FindPackage("Microsoft.AspNet.Mvc.Futures").Version);
            }
        }
    }
}
