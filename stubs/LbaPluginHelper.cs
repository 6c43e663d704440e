// Stand-in for the build host's plug-in API: the helpers that read parameters, properties,
// the host's config and folders, and report errors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Microsoft.Ixronor.Mlp
{
    public static class LbaPluginHelper
    {
        /// <summary>
        /// The named value parsed as T, or the default when it is absent and need not exist.
        /// </summary>
        public static T GetValue<T>(LbaParameterList parameterList, LbaParameterInfo<T> parameterInfo, LbaConfigInfo configInfo)
        {
            string text;
            if (!parameterList.TryGetValue(parameterInfo.Id, out text))
            {
                if (parameterInfo.MustExist)
                {
                    throw new Exception(string.Format("Parameter {0} does not exist", parameterInfo.Id));
                }

                return parameterInfo.DefaultValue;
            }

            try
            {
                if (typeof(T).IsEnum)
                {
                    return (T)Enum.Parse(typeof(T), text);
                }

                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Parameter {0} has an invalid value \"{1}\"", parameterInfo.Id, text), e);
            }
        }

        /// <summary>
        /// Checks the value as GetValue does, but logs a failure and sets the status instead of throwing.
        /// </summary>
        public static void TestValue<T>(LbaParameterList parameterList, LbaParameterInfo<T> parameterInfo, LbaConfigInfo configInfo, LbaLogger logger, ref LbaStatus status)
        {
            try
            {
                LbaPluginHelper.GetValue<T>(parameterList, parameterInfo, configInfo);
            }
            catch (Exception e)
            {
                LbaPluginHelper.SetError(e, logger, ref status);
            }
        }

        public static void SetError(Exception e, LbaLogger logger, ref LbaStatus status)
        {
            logger.WriteError(e.Message);
            status = LbaStatus.Error;
        }

        /// <summary>
        /// The property's element, or null when it is absent and need not exist.
        /// </summary>
        public static XmlElement GetXml(XmlElement properties, string id, bool mustExist, LbaConfigInfo configInfo)
        {
            XmlElement element = properties == null ? null : properties[id];
            if (element == null && mustExist)
            {
                throw new Exception(string.Format("Property {0} does not exist", id));
            }

            return element;
        }

        /// <summary>
        /// Every file under the folder, subfolders included, as full paths.
        /// </summary>
        public static List<string> GetFolderFiles(string folder, string searchPattern)
        {
            return new List<string>(Directory.GetFiles(folder, searchPattern, SearchOption.AllDirectories));
        }
    }

    public class LbaConfigInfo
    {
        public LbaConfigInfo()
        {
            this.ExecutablePathList = new Dictionary<string, string>();
        }

        /// <summary>
        /// The path of each external tool, by the name that plug-ins ask for.
        /// </summary>
        public Dictionary<string, string> ExecutablePathList { get; private set; }

        public string GetFullPathFromExecutablePathList(string name)
        {
            string path;
            if (!this.ExecutablePathList.TryGetValue(name, out path))
            {
                throw new Exception(string.Format("{0} is not in the executable path list", name));
            }

            path = Path.GetFullPath(path);
            if (!File.Exists(path))
            {
                throw new Exception(string.Format("{0} listed for {1} does not exist", path, name));
            }

            return path;
        }
    }
}
