using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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

        private string folder = Directory.CreateTempSubdirectory("extractzip").FullName;

        private LbaRoot root;

        private LbaProject project;

        private LbaParameterList parameters = new LbaParameterList();

        private LbaConfigInfo configInfo = new LbaConfigInfo();

        private LbaLogger logger = new LbaLogger(false);

        private ExtractZipPlugin plugin = new ExtractZipPlugin();

        public ExtractZipPluginTests()
        {
            this.root = new LbaRoot("root", this.folder);
            this.root.SubFolders.Add("zip.target", new LbaSubFolder(this.TargetPath("")));
            this.project = this.MakeProject(LbaProjectTypes.Normal);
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
            Assert.Equal(LbaStatus.Success, this.Execute());
            Assert.Contains("proj.zip does not exist", this.logger.LogContent);
        }

        [Fact]
        public void ProjectOfOtherTypeIsError()
        {
            this.project = this.MakeProject(LbaProjectTypes.Other);
            this.WriteZip("a.txt");

            Assert.Equal(LbaStatus.Error, this.Execute());
            Assert.False(Directory.Exists(this.TargetPath("")));
        }

        [Fact]
        public void ValidateReportsBadParameterAndUnlistedUnzip()
        {
            this.parameters["PerformZipValidation"] = "maybe";
            this.configInfo.ExecutablePathList.Clear();

            Assert.Equal(LbaStatus.Error, this.plugin.Validate(this.project, CommandId, this.configInfo, this.logger));
            Assert.Contains("PerformZipValidation", this.logger.LogContent);
            Assert.Contains("unzip32", this.logger.LogContent);
        }

        [Fact]
        public void ValidationTurnsOffMultithread()
        {
            Assert.True(this.plugin.AllowMultithread(this.project, CommandId, this.configInfo));
            this.parameters["PerformZipValidation"] = "true";
            Assert.False(this.plugin.AllowMultithread(this.project, CommandId, this.configInfo));
        }

        private LbaProject MakeProject(LbaProjectTypes type)
        {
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
        /// Writes the project's zip, each entry holding its own name.
        /// </summary>
        private void WriteZip(params string[] names)
        {
            using (ZipArchive zip = ZipFile.Open(Path.Combine(this.project.FolderPath, "proj.zip"), ZipArchiveMode.Create))
            {
                foreach (string name in names)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        writer.Write(name);
                    }
                }
            }
        }

        private LbaStatus Execute()
        {
            this.plugin.Initialize(this.root, new List<string> { CommandId }, this.configInfo, this.logger);
            return this.plugin.Execute(this.project, CommandId, this.configInfo, this.logger);
        }
    }
}
