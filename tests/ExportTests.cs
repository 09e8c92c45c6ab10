/*
 * Runs the built exporter end to end, one scenario per test. Each test builds a fresh temporary
 * app folder through Project, writes a config.nge holding the settings under test, and starts the
 * program as a child process. It then checks the printed output and the files under Project.Export
 * (Root with "-export" appended) or another destination. Project.Run puts "ignore: ng-exporter."
 * before every config it writes so the program's own files stay out of the copy. Options that read
 * from a URL are served by Project.Serve on the loopback address.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ProjectRename.Tests {
    public class ExportTests {
        [Fact]
        public void NoConfigAborts() {
            // A null config writes no config.nge, so the program prints its abort message and must
            // not create the export folder.
            var p = new Project("a.ts", "a");
            Assert.Contains("file config.nge does not exist. Aborting ...", p.Run(null));
            Assert.False(Directory.Exists(p.Export));
        }

        [Fact]
        public void ExportCopiesTreeToDestination() {
            var main = "import { AppModule } from \"./app.module\";\n";
            var p = new Project("main.ts", main, "src/app/app.ts", "x");
            // An empty config leaves only the default ignore line: files are copied unchanged to
            // Root + "-export", and config.nge itself is left out.
            p.Run("");
            Assert.Equal(main, p.Read("main.ts"));
            Assert.Equal("x", p.Read("src/app/app.ts"));
            Assert.False(File.Exists(Path.Combine(p.Export, "config.nge")));

            var other = Path.Combine(Path.GetDirectoryName(p.Root), "out");
            // With sourceFolder set to src, the destination holds src's contents without the src
            // level. The destination is detinationFolder plus detinationFolderSuffix, so
            // src/app/app.ts lands at other-dist/app/app.ts and the root-level main.ts is absent.
            p.Run("sourceFolder: " + p.Root + "/src\ndetinationFolder: " + other + "\ndetinationFolderSuffix: -dist");
            Assert.True(File.Exists(other + "-dist/app/app.ts"));
            Assert.False(File.Exists(other + "-dist/main.ts"));
        }

        [Fact]
        public void IgnoreCommonAndIgnoreSkipPaths() {
            var p = new Project("node_modules/x/i.js", "n", "bin/b.txt", "b", "src/a.ts", "a", "src/secret.ts", "s");
            // ignoreCommon drops node_modules and bin, "ignore: secret" drops src/secret.ts, and
            // Run's own ignore line removes the program files. The exact array check proves a.ts
            // is the only file left in the whole export tree.
            p.Run("ignoreCommon: true\nignore: secret");
            Assert.Equal(new[] { Path.Combine(p.Export, "src", "a.ts") }, Directory.GetFiles(p.Export, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void FindReplaceOnlyInSupportedFileTypes() {
            var p = new Project("a.ts", "const a = 'OLD';");
            // The bytes contain OLD amid non-text bytes. Since .png is not listed in
            // supportedFileTypes, the file must come through byte for byte while a.ts gets the
            // replacement.
            var bytes = new byte[] { 0xFF, (byte)'O', (byte)'L', (byte)'D', 0xFE, 0x0A };
            File.WriteAllBytes(Path.Combine(p.Root, "logo.png"), bytes);
            p.Run("supportedFileTypes: .ts\nfindReplaceInFiles: OLD ==>> NEW");
            Assert.Equal("const a = 'NEW';", p.Read("a.ts"));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(p.Export, "logo.png")));
        }

        [Fact]
        public void InjectReplacesMarkerWithFileOrUrl() {
            var p = new Project("part.txt", "local part", "src/a.ts", "MARK1\nMARK2\n");
            // Serve answers every path, so url + "p.txt" returns "served part". The using block
            // keeps the server up only for this run.
            using (Project.Serve("served part", out var url)) {
                p.Run("inject: MARK1 ==>> part.txt\ninject: MARK2 ==>> " + url + "p.txt");
            }
            Assert.Equal("local part\nserved part\n", p.Read("src/a.ts"));

            // A missing inject source is reported in the printed output; the exact wording checked
            // here is what the program prints.
            var output = p.Run("inject: MARK1 ==>> none.txt");
            Assert.Contains("none.txt' doesn't not exist", output);
            Assert.Contains("Error!!!", output);
        }

        [Fact]
        public void NgeInjectMarkersInsertFiles() {
            // In the expected result, inject-script wraps the file text in a script tag and
            // inject-style in a style tag. The space before the second marker is gone, and
            // "/c.css" is read from the project root.
            var p = new Project("p.txt", "P", "s.js", "S", "c.css", "C", "src/index.html", "[nge:inject=p.txt]\n [nge:inject-script=s.js]\n[nge:inject-style=/c.css]\n");
            p.Run("");
            Assert.Equal("P\n<script>S</script>\n<style>C</style>\n", p.Read("src/index.html"));
        }

        [Fact]
        public void RevealAndRemoveBlocks() {
            var p = new Project(
                "a.ts", "//[nge:reveal]\n// shown();\n//[/nge:reveal]\n/*[nge:remove]*/gone();/*[/nge:remove]*/\n",
                "a.html", "<!--[nge:reveal]--><!--<b>shown</b>--><!--[/nge:reveal]--><!--[nge:remove]--><i>gone</i><!--[/nge:remove]-->");
            // Trace for a.ts: each reveal marker line becomes an empty line, "// shown();" loses
            // its "//" to become " shown();", and the remove block vanishes with its markers. That
            // gives "\n shown();\n\n\n".
            p.Run("");
            Assert.Equal("\n shown();\n\n\n", p.Read("a.ts"));
            Assert.Equal("<b>shown</b>", p.Read("a.html"));
        }

        [Fact]
        public void FileSubstitutionCopiesOtherFileUnderFirstName() {
            var p = new Project("src/environments/environment.ts", "dev", "src/environments/environment.prod.ts", "prod");
            // The export's environment.ts gets the content of environment.prod.ts. The second run
            // shows that a source outside the project folder also works.
            p.Run("fileSubstitution: environment.ts ==>> environment.prod.ts");
            Assert.Equal("prod", p.Read("src/environments/environment.ts"));

            var outside = Path.Combine(Path.GetDirectoryName(p.Root), "environment.prod.ts");
            File.WriteAllText(outside, "outside");
            p.Run("fileSubstitution: environment.ts ==>> " + outside);
            Assert.Equal("outside", p.Read("src/environments/environment.ts"));
        }

        [Fact]
        public void UnlistedModulesAreDropped() {
            var p = new Project(
                "src/app/modules/admin/admin.module.ts", "export class AdminModule {}",
                "src/app/modules/shop/shop.module.ts", "export class ShopModule {}",
                "src/app/app.module.ts", "import { AdminModule } from './a';\nimport { ShopModule } from './s';\n");
            // Only shop under the modules folder is kept. The admin folder is dropped, and so is
            // the import line naming AdminModule in app.module.ts.
            p.Run("modulesFolder: modules\nmodulesToExtract: shop");
            Assert.False(Directory.Exists(Path.Combine(p.Export, "src/app/modules/admin")));
            Assert.Equal("export class ShopModule {}", p.Read("src/app/modules/shop/shop.module.ts"));
            Assert.Equal("import { ShopModule } from './s';\n", p.Read("src/app/app.module.ts"));
        }

        [Fact]
        public void ConfigTargetLocalFileOrUrl() {
            var p = new Project("a.ts", "a");
            var other = Path.Combine(Path.GetDirectoryName(p.Root), "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "o.txt"), "o");
            File.WriteAllText(Path.Combine(other, "t.nge"), "detinationFolderSuffix: -local");
            // The relative configTarget is resolved from Root. The target config's own folder is
            // exported, so other's o.txt ends up in other + "-local".
            p.Run("configTarget: ../other/t.nge");
            Assert.Equal("o", File.ReadAllText(other + "-local/o.txt"));

            // Run's prefix only reaches the local config.nge, so the served config carries its own
            // ignore line. A URL target exports the project folder itself, to Root + "-web".
            using (Project.Serve("ignore: ng-exporter.\ndetinationFolderSuffix: -web", out var url)) {
                p.Run("configTarget: " + url + "t.nge");
            }
            Assert.Equal("a", File.ReadAllText(p.Root + "-web/a.ts"));
        }

        [Fact]
        public void IgnoreAllStillRunsCommands() {
            var p = new Project("a.ts", "a");
            // With ignoreAll set, nothing is exported, but both commands still run with Root as
            // the working directory.
            Assert.Contains("All file processing ignored", p.Run("ignoreAll: true\nrunBefore: touch before.txt\nrunAfter: touch after.txt"));
            Assert.False(Directory.Exists(p.Export));
            Assert.True(File.Exists(Path.Combine(p.Root, "before.txt")) && File.Exists(Path.Combine(p.Root, "after.txt")));
        }

        [Fact]
        public void RunBeforeAndAfterTheCopy() {
            var p = new Project("a.ts", "a");
            // before.txt is created ahead of the copy and so appears in the export. after.txt is
            // created afterwards and exists only in Root.
            p.Run("runBefore: touch before.txt\nrunAfter: touch after.txt");
            Assert.True(File.Exists(Path.Combine(p.Export, "before.txt")));
            Assert.False(File.Exists(Path.Combine(p.Export, "after.txt")));
            Assert.True(File.Exists(Path.Combine(p.Root, "after.txt")));

            // The value after "==>>" limits how long the command may run; sleep 3 outlasts 1000
            // and the program reports a timeout.
            Assert.Contains("Operation timed out while running sleep 3", p.Run("runBefore: sleep 3 ==>> 1000"));
        }

        [Fact]
        public void NgeDownloadSavesIntoRootFolder() {
            var p = new Project("a.ts", "a");
            using (Project.Serve("downloaded", out var url)) {
                // The file fetched from the URL is saved under Root in the folder named by the
                // last field, dl.
                p.Run("runBefore: nge:download ==>> 0 ==>> " + url + "d.txt ==>> dl");
            }
            Assert.Equal("downloaded", File.ReadAllText(Path.Combine(p.Root, "dl", "d.txt")));
        }

        [Fact]
        public void DisableDoesNothing() {
            var p = new Project("a.ts", "a");
            // disable stops everything, including runBefore commands.
            Assert.Contains("Build disabled", p.Run("disable: true\nrunBefore: touch before.txt"));
            Assert.False(Directory.Exists(p.Export));
            Assert.False(File.Exists(Path.Combine(p.Root, "before.txt")));
        }

        [Fact]
        public void DeleteDestinationFirstRemovesEarlierExport() {
            var p = new Project("a.ts", "a");
            // A stale file sits in the export beforehand; deleteDestinationFirst must clear it
            // before the copy.
            Directory.CreateDirectory(p.Export + "/sub");
            File.WriteAllText(p.Export + "/sub/old.txt", "old");
            p.Run("deleteDestinationFirst: true");
            Assert.False(Directory.Exists(p.Export + "/sub"));
            Assert.Equal("a", p.Read("a.ts"));
        }

        [Fact]
        public void OpenDestinationAfterCopy() {
            var p = new Project("a.ts", "a");
            Assert.Contains("opened " + p.Export, p.Run("openDestinationAfterCopy: true"));
        }

        [Fact]
        public void AndContinueCommandsRun() {
            var p = new Project("a.ts", "a");
            // The AndContinue commands run without the program waiting for them. loud.txt is made
            // only after seq prints 100000 lines.
            p.Run("runBeforeAndContinue: touch before.txt\nrunBeforeAndContinue: seq 100000 && touch loud.txt\nrunAfterAndContinue: touch after.txt");
            var made = new[] { "before.txt", "loud.txt", "after.txt" }.Select(f => Path.Combine(p.Root, f));
            // made is a lazy query, so each check re-tests the disk; the loop waits at most 100 ×
            // 100 ms, about 10 s.
            for (int i = 0; i < 100 && !made.All(File.Exists); i++) {
                Thread.Sleep(100);
            }
            Assert.All(made, f => Assert.True(File.Exists(f), f));
        }

        [Fact]
        public void RunBeforePrintsCommandOutput() {
            var lines = new Project("a.ts", "a").Run("runBefore: echo said-hello").Split('\n');
            var said = Array.IndexOf(lines, "said-hello");
            // The echoed line must fall between the "Running ..." line and the COMPLETED line.
            // StartsWith allows extra text after the start message, and a missing line (index -1)
            // fails the range check.
            Assert.InRange(said, Array.FindIndex(lines, l => l.StartsWith("Running echo said-hello ...")), Array.IndexOf(lines, "Running echo said-hello COMPLETED"));
        }
    }
}
