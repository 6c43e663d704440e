/*
 * Exercises ExtractZipPlugin against real files. xUnit builds a fresh instance for each test, so
 * each test gets its own temp folder, root and project, and Dispose deletes that folder. A test
 * first changes the shared parameter list, config or properties. It then writes proj.zip and a
 * source tree with the helpers and calls the plug-in, mostly through Execute. Last, it checks the
 * status, the files under target and the log text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Xunit;

namespace Microsoft.Ixronor.Mlp
{
    /// <summary>
    /// Runs ExtractZipPlugin as the host does, on a root with zip.target declared on it and a
    /// project with zip.source, in a temporary folder, with the real unzip.
    /// </summary>
    public sealed class ExtractZipPluginTests : IDisposable
    {
        private const string CommandId = "extract";

        /// <summary>
        /// Field initializers run before the constructor, so the folder exists when the root is
        /// built from it.
        /// </summary>
        private string folder = Directory.CreateTempSubdirectory("extractzip").FullName;

        private LbaRoot root;

        private LbaProject project;

        /// <summary>
        /// MakeProject adds this same list object to every project it builds, so setting a key here
        /// after construction changes what the plug-in reads.
        /// </summary>
        private LbaParameterList parameters = new LbaParameterList();

        private LbaConfigInfo configInfo = new LbaConfigInfo();

        private LbaLogger logger = new LbaLogger(false);

        private ExtractZipPlugin plugin = new ExtractZipPlugin();

        public ExtractZipPluginTests()
        {
            this.root = new LbaRoot("root", this.folder);
            // The target folder is declared but not created; it appears only when something
            // extracts into it, and ProjectOfOtherTypeIsError checks that it stays absent.
            this.root.SubFolders.Add("zip.target", new LbaSubFolder(this.TargetPath("")));
            this.project = this.MakeProject(LbaProjectTypes.Normal);
            // The path is fixed, so these tests need unzip installed at /usr/bin/unzip.
            this.configInfo.ExecutablePathList.Add("unzip32", "/usr/bin/unzip");
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void HostRunExtractsZipIntoInheritedTarget()
        {
            this.WriteZip("a.txt", "sub/b.txt");
            List<string> commandIds = new List<string> { CommandId };

            Assert.Equal(LbaStatus.Success, this.plugin.Initialize(this.root, commandIds, this.configInfo, this.logger));
            Assert.Equal(LbaStatus.Success, this.plugin.Validate(this.project, CommandId, this.configInfo, this.logger));
            Assert.True(this.plugin.AllowMultithread(this.project, CommandId, this.configInfo));
            Assert.Equal(LbaStatus.Success, this.plugin.Execute(this.project, CommandId, this.configInfo, this.logger));
            Assert.Equal(LbaStatus.Success, this.plugin.Finalize(this.root, commandIds, this.configInfo, this.logger));

            Assert.Equal("sub/b.txt", File.ReadAllText(this.TargetPath("sub/b.txt")));
        }

        [Fact]
        public void MissingZipWithoutValidationSucceeds()
        {
            // No zip is written; with PerformZipValidation unset, the missing proj.zip is logged
            // but Execute still gives Success.
            Assert.Equal(LbaStatus.Success, this.Execute());
            Assert.Contains("proj.zip does not exist", this.logger.LogContent);
        }

        [Fact]
        public void ProjectOfOtherTypeIsError()
        {
            // The new project reuses the same parameter list and folder path, so the zip written
            // next lands in the same place.
            this.project = this.MakeProject(LbaProjectTypes.Other);
            this.WriteZip("a.txt");

            Assert.Equal(LbaStatus.Error, this.Execute());
            Assert.False(Directory.Exists(this.TargetPath("")));
        }

        [Fact]
        public void ValidateReportsBadParameterAndUnlistedUnzip()
        {
            // "maybe" does not parse as a bool, and the emptied list leaves unzip32 unknown; the
            // test expects one Validate call to log both names.
            this.parameters["PerformZipValidation"] = "maybe";
            this.configInfo.ExecutablePathList.Clear();

            Assert.Equal(LbaStatus.Error, this.plugin.Validate(this.project, CommandId, this.configInfo, this.logger));
            Assert.Contains("PerformZipValidation", this.logger.LogContent);
            Assert.Contains("unzip32", this.logger.LogContent);
        }

        [Fact]
        public void ValidationTurnsOffMultithread()
        {
            // Without Initialize or Execute, the answer follows the parameter alone: unset gives
            // true, and "true" gives false.
            Assert.True(this.plugin.AllowMultithread(this.project, CommandId, this.configInfo));
            this.parameters["PerformZipValidation"] = "true";
            Assert.False(this.plugin.AllowMultithread(this.project, CommandId, this.configInfo));
        }

        [Fact]
        public void FullValidationPassesMatchingTreeAndExtracts()
        {
            this.WriteSource("a.txt", "sub/b.txt");
            // The explicit "sub/" directory entry does not count as a mismatch against the source
            // tree.
            this.WriteZip("a.txt", "sub/", "sub/b.txt");
            this.parameters["PerformZipValidation"] = "true";

            Assert.Equal(LbaStatus.Success, this.Execute());
            Assert.True(File.Exists(this.TargetPath("sub/b.txt")));
        }

        [Fact]
        public void FullValidationNamesExtraAndMissingFilesAndExtractsNothing()
        {
            this.WriteSource("a.txt", "sub/b.txt");
            // With no ZipValidationMode, an extra file and a missing file are both errors, and
            // nothing is extracted, not even a.txt, which matches.
            this.WriteZip("a.txt", "sub/c.txt");
            this.parameters["PerformZipValidation"] = "true";

            Assert.Equal(LbaStatus.Error, this.Execute());
            Assert.Contains("Error: Extra File found: \"sub/c.txt\"", this.logger.LogContent);
            Assert.Contains("Error: Missing File found: \"sub/b.txt\"", this.logger.LogContent);
            Assert.False(File.Exists(this.TargetPath("a.txt")));
        }

        [Fact]
        public void SubsetValidationOnlyWarnsOfMissingSourceFile()
        {
            this.WriteSource("a.txt", "sub/b.txt");
            // In Subset mode the zip may lack source files, so the missing a.txt only draws a
            // warning.
            this.WriteZip("sub/b.txt");
            this.parameters["PerformZipValidation"] = "true";
            this.parameters["ZipValidationMode"] = "Subset";

            Assert.Equal(LbaStatus.Success, this.Execute());
            Assert.Contains("Warning: Missing File found: \"a.txt\"", this.logger.LogContent);
        }

        [Fact]
        public void ExtensionExceptionsLeaveSourceFilesOutOfValidation()
        {
            this.WriteSource("a.txt", "sub/a.pdb");
            this.WriteZip("a.txt");
            this.parameters["PerformZipValidation"] = "true";
            // Source files ending in .pdb are left out of the check, so sub/a.pdb need not be in
            // the zip.
            this.SetProperties("<extension value=\".pdb\"/>");

            Assert.Equal(LbaStatus.Success, this.Execute());
        }

        [Theory]
        [InlineData("Empty zip file detected")]
        [InlineData("Zip.source folder does not exist")]
        [InlineData("Invalid format of SourceFileExtensionExceptions")]
        public void ValidationErrorPathsEndInError(string error)
        {
            this.WriteSource("a.txt");
            this.WriteZip(error.StartsWith("Empty") ? new string[0] : new[] { "a.txt" });
            this.parameters["PerformZipValidation"] = "true";
            if (error.StartsWith("Zip.source"))
            {
                // Removes zip.source; the root declares only zip.target, so no source folder can
                // be found.
                this.project.SubFolders.Clear();
            }

            if (error.StartsWith("Invalid"))
            {
                // A child other than extension under SourceFileExtensionExceptions gives the
                // format error.
                this.SetProperties("<other value=\".pdb\"/>");
            }

            Assert.Equal(LbaStatus.Error, this.Execute());
            Assert.Contains(error, this.logger.LogContent);
        }

        private LbaProject MakeProject(LbaProjectTypes type)
        {
            // The id proj matches the proj.zip that WriteZip writes into this folder, which is
            // created here for it.
            LbaProject made = new LbaProject("proj", Path.Combine(this.folder, "proj"), this.root, type);
            Directory.CreateDirectory(made.FolderPath);
            made.SubFolders.Add("zip.source", new LbaSubFolder(Path.Combine(this.folder, "source")));
            made.ParameterLists.Add(CommandId, this.parameters);
            return made;
        }

        private string TargetPath(string name)
        {
            return Path.Combine(this.folder, "target", name);
        }

        /// <summary>
        /// Writes the project's zip, each file entry holding its own name.
        /// </summary>
        private void WriteZip(params string[] names)
        {
            // Create mode makes a new file and throws if proj.zip already exists, so each test
            // writes the zip at most once.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(this.project.FolderPath, "proj.zip"), ZipArchiveMode.Create))
            {
                foreach (string name in names)
                {
                    ZipArchiveEntry entry = zip.CreateEntry(name);
                    // A name ending in / becomes a directory entry with no content.
                    if (!name.EndsWith("/"))
                    {
                        using (StreamWriter writer = new StreamWriter(entry.Open()))
                        {
                            writer.Write(name);
                        }
                    }
                }
            }
        }

        private void WriteSource(params string[] names)
        {
            foreach (string name in names)
            {
                string path = Path.Combine(this.folder, "source", name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name);
            }
        }

        private void SetProperties(string extensions)
        {
            XmlDocument document = new XmlDocument();
            // The root element becomes PluginProperties, and the given text becomes the children
            // of SourceFileExtensionExceptions.
            document.LoadXml("<properties><SourceFileExtensionExceptions>" + extensions + "</SourceFileExtensionExceptions></properties>");
            this.project.PluginProperties = document.DocumentElement;
        }

        private LbaStatus Execute()
        {
            // Initialize's status is ignored and Validate is skipped, so errors reach the test
            // only through Execute's status and the log.
            this.plugin.Initialize(this.root, new List<string> { CommandId }, this.configInfo, this.logger);
            return this.plugin.Execute(this.project, CommandId, this.configInfo, this.logger);
        }
    }
}
