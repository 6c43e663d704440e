/*
 * Checks a project's zip file against a source folder when asked, then extracts it into the
 * project's target folder by running the unzip32 executable. Initialize resolves the unzip32 path
 * into an instance field that Execute and ValidateZipFile both use, so it must succeed before
 * either runs. Execute reads two parameters, optionally calls GetSourceFileExtensionExceptions and
 * ValidateZipFile, and only then starts extraction. Validation gets the zip's entry names from a
 * second unzip32 run whose output is captured by a separate logger. It sorts those names and the
 * source files, then walks both lists in step.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;

namespace Microsoft.Ixronor.Mlp
{
    /// <summary>
    /// ValidateZipFile only treats Subset specially, where missing source files become warnings;
    /// any other value, None included, counts them as errors.
    /// </summary>
    public enum ZipValidationMode
    {
        None,
        Full,
        Subset,
    }

    [Serializable]
    public class ExtractZipPlugin : ILbaPlugin
    {
        /// <summary>
        /// Only project targets are registered, which matches the cast to LbaProject in Execute.
        /// </summary>
        public ExtractZipPlugin()
        {
            this.targetTypes = new List<LbaPluginTargetType>();
            this.targetTypes.Add(LbaPluginTargetType.Project);
        }

        public List<LbaPluginTargetType> TargetTypes
        {
            get { return this.targetTypes; }
        }

        /// <summary>
        /// Null until Initialize resolves it; Execute and ValidateZipFile both launch this
        /// executable.
        /// </summary>
        private string unzip32Path;

        private List<LbaPluginTargetType> targetTypes;

        #region ILbaPlugin Members

        /// <summary>
        /// Turning validation on makes this return false, so zip validation never runs on several
        /// threads at once.
        /// </summary>
        public bool AllowMultithread(LbaFolder folder, string commandId, LbaConfigInfo configInfo)
        {
            bool performZipValidation = LbaPluginHelper.GetValue<bool>(folder.ParameterLists[commandId], ExtractZipPlugin.performZipValidationParameterInfo, configInfo);
            if (performZipValidation)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Failures are folded into the returned status rather than thrown.
        /// </summary>
        public LbaStatus Initialize(LbaRoot lba, List<string> commandIds, LbaConfigInfo configInfo, LbaLogger logger)
        {
            LbaStatus status = LbaStatus.Success;

            try
            {
                this.unzip32Path = configInfo.GetFullPathFromExecutablePathList("unzip32");
            }
            catch (Exception e)
            {
                LbaPluginHelper.SetError(e, logger, ref status);
            }

            return status;
        }

        public LbaStatus Execute(LbaFolder lbaFolder, string parameterListId, LbaConfigInfo configInfo, LbaLogger logger)
        {
            LbaStatus status = LbaStatus.Success;

            try
            {
                // A folder that is not an LbaProject makes this cast throw; the catch below turns
                // that into an error status.
                LbaProject proj = (LbaProject)lbaFolder;
                // Projects other than Normal get Error at once, with nothing logged.
                if (proj.Type != LbaProjectTypes.Normal)
                {
                    return LbaStatus.Error;
                }

                LbaParameterList parameterList = lbaFolder.ParameterLists[parameterListId];
                // The zip is expected beside the project as <Id>.zip; for example, Id "P1" in
                // folder C:\w\P1 gives C:\w\P1\P1.zip.
                string projectZipPath = Path.Combine(proj.FolderPath, proj.Id + ".zip");

                bool performZipValidation = LbaPluginHelper.GetValue<bool>(parameterList, ExtractZipPlugin.performZipValidationParameterInfo, configInfo);
                // The mode is read even when validation is off, and it defaults to Full.
                ZipValidationMode zipValidationMode = LbaPluginHelper.GetValue<ZipValidationMode>(parameterList, ExtractZipPlugin.zipValidationModeParameterInfo, configInfo);
                if (performZipValidation)
                {
                    // The source folder must be set on the project itself (LocalOnly), while the
                    // target folder below may also come from ancestors.
                    LbaSubFolder sourceSubFolder = proj.GetSubFolder("zip.source", LbaInheritanceType.LocalOnly);
                    if (sourceSubFolder == null)
                    {
                        throw new Exception(string.Format("Zip.source folder does not exist for {0}", proj.FolderPath));
                    }

                    List<string> sourceFileExtensionExceptions = this.GetSourceFileExtensionExceptions(proj, configInfo);

                    // A failed check throws, so the catch skips extraction and returns an error
                    // status.
                    if (!this.ValidateZipFile(projectZipPath, sourceSubFolder.FolderPath, sourceFileExtensionExceptions, zipValidationMode, logger))
                    {
                        throw new Exception(string.Format("Validation of {0} failed", projectZipPath));
                    }
                }

                // The target folder is created even when no zip exists, so it is always present
                // afterwards.
                LbaSubFolder targetSubFolder = proj.GetSubFolder("zip.target", LbaInheritanceType.LocalAndAncestors);
                if (!targetSubFolder.Exists)
                {
                    targetSubFolder.Create();
                }

                StringBuilder arguments;

                // Without validation a missing zip is not an error; with validation,
                // ValidateZipFile has already failed on it.
                if (File.Exists(projectZipPath))
                {
                    arguments = new StringBuilder();
                    arguments.Append("-o ");
                    arguments.AppendFormat("\"{0}\" ", projectZipPath);
                    arguments.AppendFormat("-d \"{0}\" ", targetSubFolder.FolderPath);

                    var exeHelper = new ExeHelper(this.unzip32Path, logger);
                    // The returned status comes from unzip32 itself, run with the project folder
                    // as its working directory.
                    status = exeHelper.RunExeForStatus(arguments.ToString(), proj.FolderPath);
                }
                else
                {
                    logger.WriteLine(string.Format("{0} does not exist, no files will be written to {1}", projectZipPath, targetSubFolder.FolderPath));
                    status = LbaStatus.Success;
                }
            }
            catch (Exception e)
            {
                LbaPluginHelper.SetError(e, logger, ref status);
            }

            return status;
        }

        public LbaStatus Finalize(LbaRoot lba, List<string> commandIds, LbaConfigInfo configInfo, LbaLogger logger)
        {
            return LbaStatus.Success;
        }

        /// <summary>
        /// Only PerformZipValidation is checked here, not ZipValidationMode; the two separate try
        /// blocks let both a bad parameter and a missing unzip32 be reported in one pass.
        /// </summary>
        public LbaStatus Validate(LbaFolder folder, string parameterListId, LbaConfigInfo configInfo, LbaLogger logger)
        {
            LbaStatus status = LbaStatus.Success;
            try
            {
                LbaParameterList parameterList = folder.ParameterLists[parameterListId];
                LbaPluginHelper.TestValue<bool>(parameterList, ExtractZipPlugin.performZipValidationParameterInfo, configInfo, logger, ref status);
            }
            catch (Exception e)
            {
                LbaPluginHelper.SetError(e, logger, ref status);
            }

            try
            {
                configInfo.GetFullPathFromExecutablePathList("unzip32");
            }
            catch (Exception e)
            {
                LbaPluginHelper.SetError(e, logger, ref status);
            }

            return status;
        }

        #endregion

        private static readonly LbaParameterInfo<bool> performZipValidationParameterInfo =
            new LbaParameterInfo<bool>("PerformZipValidation", false, false);
        private static readonly LbaParameterInfo<ZipValidationMode> zipValidationModeParameterInfo =
            new LbaParameterInfo<ZipValidationMode>("ZipValidationMode", ZipValidationMode.Full, false);

        private static readonly LbaPluginPropertyInfo<string> sourceFileExtensionPropertyInfo =
            new LbaPluginPropertyInfo<string>("SourceFileExtensionExceptions", null, false);

        /// <summary>
        /// Every child of the property element must be an &lt;extension value="..."/&gt; node, and
        /// any other child throws. An absent property gives an empty list.
        /// </summary>
        private List<string> GetSourceFileExtensionExceptions(LbaFolder folder, LbaConfigInfo configInfo)
        {
            List<string> sourceFileExtensionExceptions = new List<string>();
            XmlElement extensionList = LbaPluginHelper.GetXml(folder.PluginProperties, ExtractZipPlugin.sourceFileExtensionPropertyInfo.Id, ExtractZipPlugin.sourceFileExtensionPropertyInfo.MustExist, configInfo);
            if (extensionList != null)
            {
                foreach (XmlNode node in extensionList.ChildNodes)
                {
                    if (node.Name == "extension" && node.Attributes["value"] != null)
                    {
                        // The values are matched against lower-cased Path.GetExtension results,
                        // which include the dot, so entries must look like ".pdb" in lower case to
                        // take effect.
                        sourceFileExtensionExceptions.Add(node.Attributes["value"].Value);
                    }
                    else
                    {
                        throw new Exception(string.Format("Invalid format of SourceFileExtensionExceptions property for {0}", folder.FolderPath));
                    }
                }
            }

            return sourceFileExtensionExceptions;
        }

        /// <summary>
        /// Returns true only when no errors are counted. Extra zip entries are always errors, and
        /// missing source files are errors unless the mode is Subset.
        /// </summary>
        private bool ValidateZipFile(
            string zipFile,
            string sourceFolder,
            List<string> sourceFileExtensionExceptions,
            ZipValidationMode validateMode,
            LbaLogger logger)
        {
            int errorCount = 0;

            logger.WriteLine(string.Format("Validating contents of {0} against {1}", zipFile, sourceFolder));
            logger.WriteLine(string.Format("==== Start ==== {0}", DateTime.Now.ToString()));

            // 1. Verify if it exists
            //
            if (!File.Exists(zipFile))
            {
                logger.WriteError(string.Format("Error: {0} does not exist", zipFile));
                errorCount++;
            }

            if (!Directory.Exists(sourceFolder))
            {
                logger.WriteError(string.Format("Error: {0} does not exist", sourceFolder));
                errorCount++;
            }

            // If the zip or the source folder is missing, the comparison is skipped and the method
            // returns false.
            if (errorCount == 0)
            {
                // 2. Verify the Zip.Source to get a list of files
                //
                List<string> sources = new List<string>();
                // The comparison below strips sourceFolder plus one separator from each path; for
                // example, source folder C:\s and file C:\s\a\b.txt leave a\b.txt.
                List<string> sourceFiles = LbaPluginHelper.GetFolderFiles(sourceFolder, "*.*");

                // 2.1. Sort
                sourceFiles.Sort();

                // 2.2 Filter out invalid file extension
                foreach (string item in sourceFiles)
                {
                    // Files whose lower-cased extension is in the exception list are left out, so
                    // they are neither required in the zip nor matched against it.
                    if (!sourceFileExtensionExceptions.Contains(Path.GetExtension(item).ToLower()))
                    {
                        sources.Add(item);
                    }
                }

                // 3. Get a list of files from the zip file
                //
                // 3.1. List the files by unzip
                LbaLogger listingLogger = new LbaLogger(false);
                ExeHelper listingExeHelper = new ExeHelper(this.unzip32Path, listingLogger);
                // The listing runs with the source folder as working directory. Its exit status is
                // ignored, and only the text captured in listingLogger is used, one entry name per
                // line.
                listingExeHelper.RunExeForStatus(string.Format("-Z -1 \"{0}\"", zipFile), sourceFolder, false);

                // 3.2 Format them
                string[] fileStrings = listingLogger.LogContent.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // The split treats CR and LF as separate delimiters, and RemoveEmptyEntries drops
                // the blank piece a CRLF pair would leave.
                List<string> files = new List<string>(fileStrings);
                // Walking backwards keeps RemoveAt from shifting entries that have not been
                // visited yet.
                for (int i = files.Count - 1; i >= 0; i--)
                {
                    // The listing uses '/' as separator. Converting to the local separator lets
                    // entries compare with local paths, and a trailing separator then marks a
                    // directory entry.
                    files[i] = files[i].Replace('/', Path.DirectorySeparatorChar);
                    if (files[i].EndsWith(Path.DirectorySeparatorChar))
                    {
                        // Takes care of directory entries (we only map files)
                        files.RemoveAt(i);
                    }
                }

                // 3.3. Sort it
                if (files.Count == 1 && files[0].Trim().Equals("Empty zipfile.", StringComparison.CurrentCultureIgnoreCase))
                {
                    // This message appears when the listing is the single line "Empty zipfile.".
                    // It is logged as a plain line, not an error, and the method returns before
                    // the End or Error marker.
                    logger.WriteLine(string.Format("Error: Empty zip file detected: {0}", zipFile));
                    return false;
                }

                // The merge below needs both lists in ascending order. The source files were
                // sorted as full paths, but their shared folder prefix leaves the relative order
                // intact.
                files.Sort();

                // 4. Compare
                //
                int fileIndex = 0;
                int sourceIndex = 0;
                // This is a sorted merge. For example, zip [a.txt, c.txt] against source [a.txt,
                // b.txt] matches a.txt, reports b.txt missing because c.txt > b.txt, and then
                // reports c.txt as extra once the sources run out.
                while (fileIndex < files.Count || sourceIndex < sources.Count)
                {
                    int compareResult = 0;
                    // Compare
                    if (fileIndex >= files.Count)
                    {
                        // Once the zip entries run out, each remaining source file is missing.
                        compareResult = 1;
                    }
                    else if (sourceIndex >= sources.Count)
                    {
                        // Once the source files run out, each remaining zip entry is extra.
                        compareResult = -1;
                    }
                    else
                    {
                        // The names are compared without regard to case, so A.TXT in the zip
                        // matches a.txt on disk.
                        compareResult = string.Compare(files[fileIndex], sources[sourceIndex].Remove(0, sourceFolder.Length + 1), true);
                    }

                    if (compareResult < 0)
                    {
                        logger.WriteError(string.Format("Error: Extra File found: \"{0}\"", files[fileIndex]));
                        errorCount++;
                        fileIndex++;
                    }
                    else if (compareResult > 0)
                    {
                        string missingFile = sources[sourceIndex].Remove(0, sourceFolder.Length + 1);
                        // In Subset mode the zip may hold fewer files than the source folder; this
                        // is only warned about and does not count as an error.
                        if (validateMode != ZipValidationMode.Subset)
                        {
                            logger.WriteError(string.Format("Error: Missing File found: \"{0}\"", missingFile));
                            errorCount++;
                        }
                        else
                        {
                            logger.WriteLine(string.Format("Warning: Missing File found: \"{0}\"", missingFile));
                        }

                        sourceIndex++;
                    }
                    else
                    {
                        // There is a match
                        fileIndex++;
                        sourceIndex++;
                    }
                }
            }

            // The counter covers the existence checks and the merge, so a single extra or missing
            // file (outside Subset mode) makes the result false.
            if (errorCount == 0)
            {
                logger.WriteLine(string.Format("Success: Validating contents succeeded for {0}", zipFile));
                logger.WriteLine(string.Format("====  End  ==== {0}", DateTime.Now.ToString()));
                return true;
            }
            else
            {
                logger.WriteLine(string.Format("==== Error ==== {0}", DateTime.Now.ToString()));
                return false;
            }
        }
    }
}
