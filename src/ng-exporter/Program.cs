/*
 * Copies a source folder tree into an export folder, driven by key: value lines in a file named
 * config.nge, which may redirect to another config file or URL. ExtractAppExpConfig gathers each
 * key's values into an AppExpConfig, and Mainer decodes them and runs the before-commands through
 * RunExe. Mainer then walks the DirSearch listing twice: once to find module folders to exclude,
 * once to copy files. Files of the configured types are rewritten on the way: WholeFileParse
 * reveals or removes marker blocks, lines naming excluded modules are dropped, find/replace pairs
 * and injections are applied, and InjectFun swaps tagged lines for file contents. After-commands
 * then run, and the destination may be opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ProjectRename {
    class Program {
        /// <summary>
        /// Any exception from the export ends the run here and is printed, including a failed
        /// command, a missing injected file or an unparsable timeout; the process itself still
        /// returns normally.
        /// </summary>
        static void Main(string[] args) {
            try {
                Console.WriteLine("provide a file 'config.nge'");

                Mainer();
                Console.WriteLine("Finished!!!");
            }
            catch (Exception ex) {

                Console.WriteLine(ex);
                Console.WriteLine("Error!!!");
                Console.WriteLine(ex);
            }
        }
        /// <summary>
        /// Strips every occurrence of "name:" from config, trims it, and appends it to init on a
        /// new line, or uses it alone when init is blank; naming gets the key with its colon.
        /// Example: config "ignore: \bin\", init "" and name "ignore" give "\bin\" and naming
        /// "ignore:".
        /// </summary>
        public static String updateFromConfig(string config, string init, string name, out string naming) {
            init = (String.IsNullOrWhiteSpace(init) ? "" : init + Environment.NewLine) + config.Replace(name + ":", "").Trim();
            naming = name + ":";
            return init;
        }

        /// <summary>
        /// Returns the destination folder, an empty string when the config disables the build, or
        /// null when config.nge is absent. config.nge is looked up in the current working
        /// directory, not the executable's folder.
        /// </summary>
        static String Mainer() {
            if (!File.Exists("config.nge")) {
                Console.WriteLine("file config.nge does not exist. Aborting ...");
                return null;
            }
            var lines = File.ReadAllText("config.nge").Split('\n');

            var appConfig = ExtractAppExpConfig(lines);
            List<Tuple<string, string, string, string>> configTarget = appConfig.configTarget.ExtractOptions();
            // root defaults to the executable's folder and is the base for relative injection
            // paths, command lookup and the default source and destination.
            var root = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // When configTarget is set, the whole configuration is replaced by the one it points
            // to; no other local setting is merged in.
            if (!string.IsNullOrWhiteSpace(configTarget.First().Item1)) {
                if (configTarget.First().Item1.StartsWith("http://") || configTarget.First().Item1.StartsWith("https://")) {
                    var webClient = new System.Net.WebClient();
                    var file = webClient.DownloadString(configTarget.First().Item1);
                    lines = file.Split('\n');
                    appConfig = ExtractAppExpConfig(lines);
                }
                else {
                    // A local target also moves root to that file's folder, so relative paths in
                    // the new config resolve next to it; a URL target leaves root unchanged.
                    var file = File.ReadAllText(configTarget.First().Item1.Trim());
                    lines = file.Split('\n');
                    appConfig = ExtractAppExpConfig(lines);
                    root = new FileInfo(configTarget.First().Item1).Directory.FullName;
                }
            }
            // With no disable value the variable takes root, which cannot equal "true". This
            // comparison is case-sensitive, unlike deleteDestinationFirst and
            // openDestinationAfterCopy, which are lower-cased first.
            var disable = String.IsNullOrWhiteSpace(appConfig.disable) ? root : appConfig.disable.ExtractOptions().First().Item1;

            if (disable == "true") {
                Console.WriteLine("Build disabled");
                return "";
            }

            var ignoreAll = appConfig.ignoreAll.ExtractOptions();
            var ignoreCommon = appConfig.ignoreCommon.ExtractOptions();
            // Each "::>>"-separated ignore value is a plain substring tested with Contains, not a
            // glob or regex.
            var ignoreList = appConfig.ignore.Split(new string[] { "::>>" }, StringSplitOptions.None).Where(x => !String.IsNullOrWhiteSpace(x)).ToList();
            if (ignoreCommon.First().Item1 == "true") {
                // The built-in patterns are written with backslashes and converted to the
                // platform's separator so they match on other systems too.
                ignoreList.AddRange(new List<string>()
                    {
                "\\bin\\",
                "\\.git\\",
                "\\obj\\",
                "\\packages\\",
                "\\node_modules\\",
                "\\.vscode\\",
                "package.json",
                "package-lock.json",
                "server.js",
                "\\assets\\",
                "gulpfile.js",
                ".npmignore",
                ".gitignore"
                    }.Select(x => x.Replace('\\', Path.DirectorySeparatorChar)));
            }

            var sourceFolder = appConfig.sourceFolder.ExtractOptions().First().Item1;
            sourceFolder = string.IsNullOrWhiteSpace(sourceFolder) ? root : sourceFolder;

            string detinationFolderSuffix = appConfig.detinationFolderSuffix.ExtractOptions().First().Item1;
            detinationFolderSuffix = string.IsNullOrWhiteSpace(detinationFolderSuffix) ? "-export" : detinationFolderSuffix;

            // The suffix is concatenated, not joined as a path: root "C:\proj" with the default
            // suffix gives "C:\proj-export", a sibling of the source folder rather than a folder
            // inside it.
            var detinationFolder = (string.IsNullOrWhiteSpace(appConfig.detinationFolder.ExtractOptions().First().Item1) ? root : appConfig.detinationFolder.ExtractOptions().First().Item1)
                + detinationFolderSuffix.Trim();
            var moduleProject = appConfig.modulesToExtract;
            if (appConfig.deleteDestinationFirst.ExtractOptions().First().Item1.ToLower() == "true") {
                // delete destination folder and make one
                if (Directory.Exists(detinationFolder)) {
                    // DirSearch lists the destination itself first, so the first Delete removes
                    // the whole tree. Deleting the listed subfolders afterwards throws because
                    // they are already gone, and those exceptions are printed and skipped. Folders
                    // are recreated per file during the copy.
                    var dirs = DirSearch(detinationFolder);
                    foreach (var directory in dirs) {
                        try {
                            Directory.Delete(directory, recursive: true);

                        }
                        catch (Exception ex) {
                            Console.WriteLine(ex);
                        }
                    }
                }
            }
            var searchAndReplace = appConfig.findReplaceInFiles.ExtractOptions();
            var inclusion = appConfig.inject.ExtractOptions();
            var fileSubstitution = appConfig.fileSubstitution.ExtractOptions();
            var supportedFileTypes = appConfig.supportedFileTypes.ExtractOptions();
            var moduleFolders = appConfig.modulesFolder.ExtractOptions();

            var runBefore = appConfig.runBefore.ExtractOptions();
            foreach (var r in runBefore) {
                // Item2 is the timeout in milliseconds, where blank means RunExe's default, and it
                // must parse as an integer or the run aborts. Item3 and Item4 are only used by
                // nge:download. These commands finish or time out before any copying starts.
                RunExe(root, r.Item1, false, string.IsNullOrWhiteSpace(r.Item2) ? 0 : int.Parse(r.Item2), r.Item3, r.Item4);
            }

            var runBeforeAndContinue = appConfig.runBeforeAndContinue.ExtractOptions();
            foreach (var r in runBeforeAndContinue) {
                // These commands are started without waiting, so they may still be running while
                // files are copied.
                RunExe(root, r.Item1, true, string.IsNullOrWhiteSpace(r.Item2) ? 0 : int.Parse(r.Item2), r.Item3, r.Item4);
            }

            // ignoreAll skips only the copy; the before and after commands still run.
            if (ignoreAll.First().Item1 == "true") {
                Console.WriteLine("All file processing ignored");
            }
            else {
                List<string> replace;
                var dirsInSource = DirSearch(sourceFolder);
                {
                    // First pass: finds directories under a modules folder that are not listed in
                    // modulesToExtract and records their names, so their files and every line
                    // mentioning them are left out of the export.
                    var moduleReplacements = new List<Tuple<string, string>>();
                    foreach (var directory in dirsInSource) {
                        // ignoreList grows inside this loop. Subfolders of an excluded module come
                        // after it in the DirSearch order, so they are skipped here too.
                        if (ignoreList.Any(p => directory.Contains(p ?? ""))) {
                            continue;
                        }

                        foreach (var moduleFoldersI in moduleFolders) {
                            if (!string.IsNullOrWhiteSpace(moduleFoldersI.Item1) && directory.Contains(moduleFoldersI.Item1)) {

                                var files = Directory.GetFiles(directory);
                                // Folders without direct files are never treated as modules, so a
                                // container whose files sit only in subfolders is not excluded
                                // itself.
                                if (files.Length == 0) {
                                    continue;
                                }
                                var modulesToExtract = moduleProject.Split(new string[] { "::>>" }, StringSplitOptions.None).Where(x => !String.IsNullOrWhiteSpace(x)).ToList();
                                string foundModule = null;
                                for (var i = 0; i < modulesToExtract.Count(); i++) {
                                    var mod = modulesToExtract[i];
                                    // A match needs the whole final folder name: with mod "auth",
                                    // "\app\auth" matches but "\app\oauth" does not.
                                    if (directory.EndsWith(Path.DirectorySeparatorChar + mod)) {
                                        foundModule = mod;
                                    }
                                }
                                if (string.IsNullOrWhiteSpace(foundModule)) {
                                    var dirInfo = new DirectoryInfo(directory);
                                    // Builds a class name from the folder name: "user-profile"
                                    // becomes "user profile", is title-cased to "User Profile",
                                    // and ends as "UserProfileModule".
                                    var subModule = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(dirInfo.Name.Replace("-", " ")).Replace(" ", "") + "Module";
                                    // Only Item1 of these pairs is used later. The third pattern
                                    // is the bare name, so any line containing it is dropped,
                                    // whatever its form.
                                    moduleReplacements.Add(new Tuple<string, string>("import { " + subModule, "//import { " + subModule));
                                    moduleReplacements.Add(new Tuple<string, string>("{ name: \"" + subModule, "//{ name: \"" + subModule));
                                    moduleReplacements.Add(new Tuple<string, string>(subModule, "//" + subModule));
                                    ignoreList.Add(Path.DirectorySeparatorChar + dirInfo.Name + Path.DirectorySeparatorChar);
                                }
                            }
                        }
                    }

                    replace = moduleReplacements.Select(x => x.Item1).ToList();
                }

                // Second pass: every directory is visited, but ignore rules are applied per file,
                // to its path relative to sourceFolder.
                foreach (var dirInSource in dirsInSource) {
                    Console.WriteLine("Starting In DIRECTORY " + dirInSource + " ... ");

                    var files = Directory.GetFiles(dirInSource);
                    for (int i = 0; i < files.Length; i++) {
                        var f = files[i];
                        // Removing sourceFolder leaves a relative path that keeps its leading
                        // separator: "C:\src\app\a.ts" with source "C:\src" gives "\app\a.ts", so
                        // patterns such as "\app\" still match.
                        var dst = f.Replace(sourceFolder, "");
                        if (ignoreList.Any(p => dst.Contains(p ?? ""))) {
                            continue;
                        }
                        dst = detinationFolder + Path.DirectorySeparatorChar + dst;

                        string fileCopyFrom = null;
                        // The first substitution whose Item1 ends the source path wins. A relative
                        // Item2 replaces Item1 inside the path, so the pair "environment.ts" and
                        // "environment.prod.ts" copies the sibling "...\environment.prod.ts" in
                        // its place.
                        foreach (var fileSubstitutionI in fileSubstitution) {
                            if (!string.IsNullOrWhiteSpace(fileSubstitutionI.Item1)) {

                                if (f.EndsWith(fileSubstitutionI.Item1)) {
                                    fileCopyFrom = Path.IsPathFullyQualified(fileSubstitutionI.Item2) ? fileSubstitutionI.Item2 : f.Replace(fileSubstitutionI.Item1, fileSubstitutionI.Item2);
                                    break;
                                }
                            }
                        }

                        Console.WriteLine("In DIRECTORY " + f + " ... ");
                        var dstDi = new FileInfo(dst).Directory;
                        if (!dstDi.Exists) {
                            // The folder is created before the executable/config check below, so
                            // it exists even when its only file is skipped there.
                            dstDi.Create();
                        }
                        Console.WriteLine("Moving from " + f + " to " + dst + " ... ");
                        // The tool's own executable and config file are never copied.
                        if (dst.EndsWith("ng-exporter.exe") || dst.EndsWith("config.nge")) {
                            continue;
                        }

                        var replaceableType = supportedFileTypes
                                    .Exists(x => dst.EndsWith(x.Item1));

                        // A substituted file is copied as is, ahead of the type check, so it never
                        // gets replacements or injections.
                        if (fileCopyFrom != null) {
                            File.Copy(fileCopyFrom, dst, true);
                            continue;
                        }

                        if (!replaceableType) {
                            Console.WriteLine("Direct copying  ... ");
                            File.Copy(f, dst, true);
                            continue;
                        }

                        Console.WriteLine("Doing replacements ... ");
                        var text = File.ReadAllText(f);

                        // Marker blocks are handled on the whole text before it is split into
                        // lines, because a block can span several lines. reveal strips comment
                        // tokens inside its blocks, and remove drops its blocks together with
                        // their markers.
                        text = WholeFileParse(text, "reveal", f, s => s.Replace("<!--", "").Replace("-->", ""), s => s.Replace("//", "").Replace("/*", "").Replace("*/", ""));
                        text = WholeFileParse(text, "remove", f, s => "", s => "");

                        // Splitting on '\n' leaves any '\r' at the end of each line, so joining
                        // with '\n' restores the original line endings.
                        text = string.Join("\n", text.Split('\n')
                            .Select(content => {
                                string ns = content;
                                // A line containing any excluded-module pattern becomes null and
                                // is filtered out below. Other lines go through find/replace, then
                                // inject, then the three inject tags, in that order.
                                for (int l = 0; l < replace.Count; l++) {
                                    if (content.Contains(replace[l])) {
                                        ns = null;
                                        break;
                                    }
                                    ns = content;
                                }
                                if (ns != null) {
                                    // Pairs apply in config order, so later pairs see the output
                                    // of earlier ones.
                                    foreach (var searchAndReplaceI in searchAndReplace) {
                                        if (!string.IsNullOrWhiteSpace(searchAndReplaceI.Item1)) {
                                            content = content.Replace(searchAndReplaceI.Item1, searchAndReplaceI.Item2);
                                        }
                                    }


                                    // Each inject key found in the line is replaced by the text of
                                    // a URL or file. Paths containing ':' are taken as absolute,
                                    // and others are relative to root. A missing file throws and
                                    // stops the whole export.
                                    foreach (var inclusionI in inclusion) {
                                        if (content.Contains(inclusionI.Item1) && !string.IsNullOrWhiteSpace(inclusionI.Item1)) {
                                            var path = inclusionI.Item2.Trim().TrimStart('/').TrimStart('\\');
                                            if (path.StartsWith("http://") || path.StartsWith("https://")) {
                                                var webClient = new System.Net.WebClient();
                                                var file = webClient.DownloadString(path);
                                                content = content.Replace(inclusionI.Item1, file);
                                            }
                                            else {
                                                var otherFile = path.Contains(":") ? path : root + Path.DirectorySeparatorChar + path;
                                                if (File.Exists(otherFile)) {
                                                    content = content.Replace(inclusionI.Item1, File.ReadAllText(otherFile));
                                                }
                                                else {
                                                    throw new Exception("File '" + otherFile + "' doesn't not exist and cannot replace '" + inclusionI.Item1 + "' in file '" + f + "' ");
                                                }
                                            }
                                        }
                                    }

                                    var injectI1Tag = "[nge:inject=";
                                    // When its tag is present, each InjectFun call replaces the
                                    // whole line, not just the tag.
                                    content = InjectFun(content, injectI1Tag, root, f, s => s);

                                    // for ts files support
                                    var injectI2Tag = "[nge:inject-script=";
                                    content = InjectFun(content, injectI2Tag, root, f, s => "<script>" + s + "</script>");

                                    // for scss or sass files support
                                    var injectI3Tag = "[nge:inject-style=";
                                    content = InjectFun(content, injectI3Tag, root, f, s => "<style>" + s + "</style>");
                                }
                                return ns == null ? null : content;
                            })
                            .Where(x => x != null)
                            .ToList());
                        // The result always overwrites any existing destination file.
                        File.WriteAllText(dst, text);
                    }
                }
            }

            var runAfter = appConfig.runAfter.ExtractOptions();
            foreach (var r in runAfter) {
                // After-commands run once copying ends, and also when ignoreAll skipped it.
                RunExe(root, r.Item1, false, string.IsNullOrWhiteSpace(r.Item2) ? 0 : int.Parse(r.Item2), r.Item3, r.Item4);
            }

            var runAfterAndContinue = appConfig.runAfterAndContinue.ExtractOptions();
            foreach (var r in runAfterAndContinue) {
                RunExe(root, r.Item1, true, string.IsNullOrWhiteSpace(r.Item2) ? 0 : int.Parse(r.Item2), r.Item3, r.Item4);
            }
            if (appConfig.openDestinationAfterCopy.ExtractOptions().First().Item1.ToLower() == "true") {
                // UseShellExecute lets the operating system open the folder with its default
                // handler.
                Process.Start(new ProcessStartInfo(detinationFolder) { UseShellExecute = true });
            }

            return detinationFolder;
        }

        /// <summary>
        /// Runs one configured command line through cmd, or downloads a file for nge:download. A
        /// non-waiting run returns right after the command is sent. A waiting run echoes its output
        /// and is killed and reported as timed out if it outlasts the limit.
        /// </summary>
        private static void RunExe(string rootFolder, string s, bool dontWait, int timeoutMilliseconds, string downloadUrl, string downloadFolder) {
            if (timeoutMilliseconds == 0) {
                // Zero means no timeout was given: 10 * 60 * 1000 = 600000 ms, ten minutes.
                timeoutMilliseconds = 10 * 60 * 1000;
            }
            if (string.IsNullOrWhiteSpace(s)) {
                return;
            }
            Console.WriteLine("Running " + s + " ... with timeout of " + timeoutMilliseconds + "ms");

            // If the URL lacks "http" or ':', nge:download is not handled here and falls through
            // to run as an ordinary command.
            if (s == "nge:download" && downloadUrl.Contains("http") && downloadUrl.Contains(":")) {
                var uri = new Uri(downloadUrl);
                string fileName = Path.GetFileName(uri.LocalPath);

                Console.WriteLine("Downloading file " + fileName + " ...");
                // A folder containing ':' is treated as absolute; otherwise it goes under
                // rootFolder after leading slashes are stripped.
                downloadFolder = downloadFolder.Contains(":") ? downloadFolder : rootFolder + "//" + downloadFolder.TrimStart('/').TrimStart('\\');
                if (!Directory.Exists(downloadFolder)) {
                    Directory.CreateDirectory(downloadFolder);
                }
                WebClient webClient = new WebClient();
                webClient.DownloadFile(downloadUrl, downloadFolder + "//" + fileName);
                Console.WriteLine("Completed Download of file " + fileName + " !");
                return;
            }

            // Everything before the first space is the program and the rest its arguments: "npm
            // run build" gives "npm" and "run build".
            int pos = s.IndexOf(" ");
            string firstString = pos == -1 ? s : s.Substring(0, pos);
            string parameter = pos == -1 ? "" : s.Substring(pos + 1);
            string checkedLocation = "";
            firstString = firstString.TrimStart('/').TrimStart('\\');
            // Candidates combine each base folder, plain and with several npm subfolders, with the
            // program name. An absolute name such as "C:\tools\x.exe" comes back unchanged from
            // Path.Combine and is found directly.
            var fileLocations = new List<string>() {
                rootFolder,
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                Environment.ExpandEnvironmentVariables("%APPDATA%"),
                Environment.ExpandEnvironmentVariables("%COMMONPROGRAMFILES%"),
                Environment.ExpandEnvironmentVariables("%COMMONPROGRAMFILES(x86)%"),
                Environment.ExpandEnvironmentVariables("%PROGRAMFILES%"),
                Environment.ExpandEnvironmentVariables("%WINDIR%"),
                Environment.ExpandEnvironmentVariables("%PROGRAMDATA%"),
                Environment.ExpandEnvironmentVariables("%WINDIR%"),
                Environment.ExpandEnvironmentVariables("%USERPROFILE%"),
                "C:\\Users\\user\\AppData\\Roaming",
            }.Select(x => new List<string>() {
                        Path.Combine(x, firstString),
                        Path.Combine(x + "\\npm\\node_modules\\", firstString),
                        Path.Combine(x + "\\npm\\", firstString),
                        Path.Combine(x + "\\node_modules\\", firstString),
                        Path.Combine(x + "\\npm-cache\\", firstString),
                        Path.Combine(x + "\\npm\\npm-cache\\", firstString),
                        Path.Combine(x + "\\npm-cache\\node_modules\\", firstString)
            });

            // Each candidate is tried bare and with .exe and .cmd. ToList builds every candidate
            // before ForEach runs, so reassigning firstString inside does not change them, and the
            // last existing candidate wins. If none exists, the bare name goes to cmd, which
            // searches its PATH.
            fileLocations.SelectMany(x => x).Select(x => new List<string>() { x, x + ".exe", x + ".cmd" }).SelectMany(x => x).ToList().ForEach(x => {
                if (File.Exists(x)) {
                    firstString = x;
                } else {
                    checkedLocation += x + Environment.NewLine;
                }
            });
            try {
                ProcessStartInfo pr = new ProcessStartInfo();
                // The command is fed to cmd on standard input, which is why input is always
                // redirected. Output is redirected only when it will be read.
                pr.FileName = "cmd";
                pr.RedirectStandardOutput = !dontWait;
                pr.RedirectStandardInput = true;
                pr.RedirectStandardError = !dontWait;
                pr.UseShellExecute = false;
                pr.WorkingDirectory = rootFolder;
                var p = new Process();
                p.StartInfo = pr;
                p.EnableRaisingEvents = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.Start();
                // The trailing "& exit" closes cmd once the command ends, so waiting on cmd means
                // waiting on the command.
                p.StandardInput.WriteLine(" " + firstString + " " + parameter + " & exit");
                if (!dontWait) {
                    string output = "";
                    // Lines are echoed as they arrive; output keeps only the latest line.
                    p.OutputDataReceived += (sender, args) => {
                        output = (args.Data + Environment.NewLine);
                        Console.WriteLine(output);
                    };

                    p.ErrorDataReceived += (sender, args) => {
                        output = (args.Data + Environment.NewLine);
                        Console.WriteLine(output);
                    };

                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    var now = DateTime.Now;

                    // Whether the limit expired is read from HasExited below, not from this call's
                    // return value.
                    p.WaitForExit(timeoutMilliseconds);

                    var now2 = DateTime.Now;
                    if (!p.HasExited) {
                        try {
                            if (p.Responding) {
                                p.CloseMainWindow();
                            }
                            // A failure to stop cmd is printed and rethrown.
                            p.Kill();
                        }catch(Exception ex) {
                            Console.WriteLine(ex);
                            throw;
                        }
                        // The timeout is raised only after the kill, so Main reports it and the
                        // run stops.
                        if ((now2 - now).TotalMilliseconds > timeoutMilliseconds) {

                            throw new Exception("Operation timed out while running " + s);
                        }
                    } else {
                        // The parameterless wait also waits until the redirected output has been
                        // fully read, so trailing lines are not lost.
                        p.WaitForExit();
                    }
                    p.Close();
                }

                Console.WriteLine("Running " + s + " COMPLETED");
            }
            catch (Exception ex) {
                // The message lists every candidate path that did not exist. The exception is then
                // rethrown to stop the export.
                var msg = s + " we checked " + checkedLocation;
                Console.WriteLine(msg, ex);
                throw;
            }
        }

        /// <summary>
        /// For a line containing the tag and a ']', returns the loaded file or URL text passed
        /// through fun in place of the whole line. Other lines come back unchanged.
        /// </summary>
        private static string InjectFun(string content, string injectTag, string root, string f, Func<string, string> fun) {
            if (content.Contains(injectTag) && content.Contains("]")) {
                // Turning the tag and ']' into commas and taking piece 1 extracts the path: "
                // [nge:inject=parts/head.html]" becomes "  ,parts/head.html,", whose second piece
                // is "parts/head.html".
                var fileStr = content.Replace(injectTag, ",").Replace("]", ",").Split(',')[1].Trim();
                var path = fileStr.Trim().TrimStart('/').TrimStart('\\');
                if (path.StartsWith("http://") || path.StartsWith("https://")) {
                    var webClient = new System.Net.WebClient();
                    content = webClient.DownloadString(path);
                    content = fun(content);
                }
                else {
                    // Same path rule as inject: a ':' means absolute, otherwise the path is
                    // relative to root.
                    var otherFile = path.Contains(":") ? path : root + Path.DirectorySeparatorChar + path;
                    if (File.Exists(otherFile)) {
                        content = File.ReadAllText(otherFile);
                        content = fun(content);
                    }
                    else {
                        throw new Exception("File '" + otherFile + "' doesn't not exist and cannot replace '" + content + "' in file '" + f + "' ");
                    }
                }
            }
            return content;
        }

        private static string WholeFileParse(string dstTemp, string conf, string f, Func<string, string> html, Func<string, string> js) {

            var configMarker = "[nge:" + conf + "]";
            // The literal marker check skips the regex work for files that do not use this marker.
            if (dstTemp.Contains(configMarker)) {
                if ((f.EndsWith(".js") || f.EndsWith(".ts") || f.EndsWith(".htm") || f.EndsWith(".html"))) {
                    // to js/css
                    dstTemp = Regex.Replace(dstTemp, "/\\*\\[nge:" + conf + "\\]\\*/(.*?)/\\*\\[/nge:" + conf + "\\]\\*/", (me => {
                        var g = me.Groups[1];
                        return js(g.Value);
                    }), RegexOptions.Singleline);

                    // Example with reveal: "//[nge:reveal]\n//run();\n//[/nge:reveal]" captures
                    // "\n//run();\n", and removing "//" leaves "\nrun();\n" in place of the whole
                    // match.
                    dstTemp = Regex.Replace(dstTemp, "//\\[nge:" + conf + "\\](.*?)//\\[/nge:" + conf + "\\]", (me => {
                        var g = me.Groups[1];

                        return js(g.Value);

                    }), RegexOptions.Singleline);

                    // to html
                    dstTemp = Regex.Replace(dstTemp, "<!--\\[nge:" + conf + "\\]-->(.*?)<!--\\[/nge:" + conf + "\\]-->", (me => {
                        var g = me.Groups[1];

                        return html(g.Value);
                    }), RegexOptions.Singleline);
                }
            }
            return dstTemp;
        }

        /// <summary>
        /// Parses key: value lines, appending each value plus the separator "::&gt;&gt;" so
        /// repeated keys accumulate in order. Lines without ':' are skipped, and a line with an
        /// empty key continues the last recognised key. The caller's array is rewritten with the
        /// normalised lines.
        /// </summary>
        private static AppExpConfig ExtractAppExpConfig(string[] parts) {
            var appConfig = new AppExpConfig();
            var lastId = "";
            for (int i = 0; i < parts.Length; i++) {
                if (!parts[i].Trim().Contains(":")) {
                    continue;
                }
                // Splitting at the first colon only keeps colons inside values: "sourceFolder:
                // C:\src" gives key "sourceFolder" and value "C:\src".
                var splitted = parts[i].Trim().Split(new char[] { ':' }, 2);

                splitted[0] = splitted[0].Trim();
                if (string.IsNullOrWhiteSpace(splitted[0])) {
                    // Example: "ignore: \dist\" followed by ": \temp\" appends both values to
                    // ignore.
                    splitted[0] = lastId;
                }

                splitted[1] = splitted[1].TrimStart();
                var line = splitted[0] + ":" + splitted[1];
                parts[i] = line;
                if (line.StartsWith(":")) {
                    parts[i] = lastId + line;
                    line = parts[i].Trim();
                }

                // Keys are matched with their colon, so "ignore:" does not catch "ignoreAll:" and
                // "runAfter:" does not catch "runAfterAndContinue:". Unknown keys are dropped and
                // leave lastId unchanged, so continuation lines after them go to the previous
                // known key.
                if (line.StartsWith("deleteDestinationFirst:")) {
                    appConfig.deleteDestinationFirst = appConfig.deleteDestinationFirst + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("detinationFolder:")) {
                    appConfig.detinationFolder = appConfig.detinationFolder + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("openDestinationAfterCopy:")) {
                    appConfig.openDestinationAfterCopy = appConfig.openDestinationAfterCopy + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("modulesFolder:")) {
                    appConfig.modulesFolder = appConfig.modulesFolder + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("sourceFolder:")) {
                    appConfig.sourceFolder = appConfig.sourceFolder + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("ignoreAll:")) {
                    appConfig.ignoreAll = appConfig.ignoreAll + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("ignoreCommon:")) {
                    appConfig.ignoreCommon = appConfig.ignoreCommon + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("disable:")) {
                    appConfig.disable = appConfig.disable + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("configTarget:")) {
                    appConfig.configTarget = appConfig.configTarget + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("detinationFolderSuffix:")) {
                    appConfig.detinationFolderSuffix = appConfig.detinationFolderSuffix + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("ignore:")) {
                    appConfig.ignore = appConfig.ignore + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("modulesToExtract:")) {
                    appConfig.modulesToExtract = appConfig.modulesToExtract + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("findReplaceInFiles:")) {
                    // These two values also get a newline before the separator.
                    appConfig.findReplaceInFiles = appConfig.findReplaceInFiles + splitted[1] + Environment.NewLine + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("inject:")) {
                    appConfig.inject = appConfig.inject + splitted[1] + Environment.NewLine + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("supportedFileTypes:")) {
                    appConfig.supportedFileTypes = appConfig.supportedFileTypes + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("runAfter:")) {
                    appConfig.runAfter = appConfig.runAfter + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("runAfterAndContinue:")) {
                    appConfig.runAfterAndContinue = appConfig.runAfterAndContinue + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("runBefore:")) {
                    appConfig.runBefore = appConfig.runBefore + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("runBeforeAndContinue:")) {
                    appConfig.runBeforeAndContinue = appConfig.runBeforeAndContinue + splitted[1] + "::>>";
                    lastId = splitted[0];
                } else if (line.StartsWith("fileSubstitution:")) {
                    appConfig.fileSubstitution = appConfig.fileSubstitution + splitted[1] + "::>>";
                    lastId = splitted[0];
                }
            }
            return appConfig;
        }

        /// <summary>
        /// Returns dir and every directory below it in depth-first pre-order, each parent before
        /// its children. One list is passed down and filled by the recursive calls.
        /// </summary>
        private static List<string> DirSearch(string dir, List<string> existingDir = null) {
            if (existingDir == null) {
                existingDir = new List<string>();
                existingDir.Add(dir);
            }
            try {
                foreach (string d in Directory.GetDirectories(dir)) {
                    existingDir.Add(d);
                    existingDir = DirSearch(d, existingDir);
                }
            }
            catch (Exception ex) {
                // A directory that cannot be listed is printed and its subtree is left out, while
                // the rest of the walk continues.
                Console.WriteLine(ex);
            }
            return existingDir;
        }
    }
    /// <summary>
    /// Holds the raw "::&gt;&gt;"-separated values for each config key. Fields start as empty
    /// strings so concatenation and splitting work when a key is absent.
    /// </summary>
    public class AppExpConfig {
        public String deleteDestinationFirst = "";
        public String detinationFolder = "";
        public String detinationFolderSuffix = "";
        public String openDestinationAfterCopy = "";
        public String sourceFolder = "";
        public String ignoreAll = "";
        public String ignoreCommon = "";
        public String disable = "";
        public String configTarget = "";
        public String modulesToExtract = "";
        public String findReplaceInFiles = "";
        public String inject = "";
        public String supportedFileTypes = "";
        public String runBefore = "";
        public String runBeforeAndContinue = "";
        public String runAfter = "";
        public String runAfterAndContinue = "";
        public String fileSubstitution = "";
        public String ignore = "";
        public String modulesFolder = "";
    }
}
