// Example host: does the build host's part for one project folder, on the stand-in in stubs/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Microsoft.Ixronor.Mlp
{
    public static class Program
    {
        private const string CommandId = "ExtractZip";

        /// <summary>
        /// Gives exit code 2 for a usage or parameter error, 1 when any plug-in call fails and 0
        /// when all four succeed; it needs at least four arguments, and the rest are optional.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: PROJECT_FOLDER PROJECT_ID ZIP_SOURCE ZIP_TARGET [Name=Value ...] [--properties FILE]");
                return 2;
            }

            // zip.target is declared on the root, not the project, so a lookup from the project
            // finds it only by walking up to its parent; a relative path becomes full against the
            // current directory.
            LbaRoot root = new LbaRoot("root", Directory.GetCurrentDirectory());
            root.SubFolders.Add("zip.target", new LbaSubFolder(args[3]));
            LbaProject project = new LbaProject(args[1], Path.GetFullPath(args[0]), root, LbaProjectTypes.Normal);
            project.SubFolders.Add("zip.source", new LbaSubFolder(args[2]));
            LbaParameterList parameterList = new LbaParameterList();
            // The list is registered under the same id that Validate and Execute receive later,
            // which is how the plug-in finds these values.
            project.ParameterLists.Add(CommandId, parameterList);
            // Each extra argument is split at its first '=', so "A=b=c" gives A the value "b=c". A
            // repeated name keeps the last value, and a trailing --properties with no file falls
            // through to the Name=Value error.
            for (int i = 4; i < args.Length; i++)
            {
                int split = args[i].IndexOf('=');
                if (args[i] == "--properties" && i + 1 < args.Length)
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(args[++i]);
                    // The document's root element becomes the property set, and a second
                    // --properties replaces the first.
                    project.PluginProperties = document.DocumentElement;
                }
                else if (split >= 0)
                {
                    parameterList[args[i].Substring(0, split)] = args[i].Substring(split + 1);
                }
                else
                {
                    Console.Error.WriteLine("not a Name=Value parameter: {0}", args[i]);
                    return 2;
                }
            }

            // The config lists unzip32 from a setting, by default Debian's unzip.
            LbaConfigInfo configInfo = new LbaConfigInfo();
            configInfo.ExecutablePathList.Add("unzip32", Environment.GetEnvironmentVariable("UNZIP32_PATH") ?? "/usr/bin/unzip");
            LbaLogger logger = new LbaLogger(true);
            List<string> commandIds = new List<string> { CommandId };
            ExtractZipPlugin plugin = new ExtractZipPlugin();

            // The host's order; the run stops at the first call that does not succeed.
            if (Program.Report("Initialize", plugin.Initialize(root, commandIds, configInfo, logger))
                && Program.Report("Validate", plugin.Validate(project, CommandId, configInfo, logger)))
            {
                // The answer is only printed; this host runs the one project and does not act on
                // it.
                Console.WriteLine("AllowMultithread: {0}", plugin.AllowMultithread(project, CommandId, configInfo));
                if (Program.Report("Execute", plugin.Execute(project, CommandId, configInfo, logger))
                    && Program.Report("Finalize", plugin.Finalize(root, commandIds, configInfo, logger)))
                {
                    return 0;
                }
            }

            return 1;
        }

        private static bool Report(string call, LbaStatus status)
        {
            Console.WriteLine("{0}: {1}", call, status);
            return status == LbaStatus.Success;
        }
    }
}
