// Stand-in for the build host's plug-in API: the folder tree that the host hands to a plug-in.
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Microsoft.Ixronor.Mlp
{
    public class LbaFolder
    {
        public LbaFolder(string id, string folderPath, LbaFolder parent)
        {
            this.Id = id;
            this.FolderPath = folderPath;
            this.Parent = parent;
            this.ParameterLists = new Dictionary<string, LbaParameterList>();
            this.SubFolders = new Dictionary<string, LbaSubFolder>();
        }

        public string Id { get; private set; }

        public string FolderPath { get; private set; }

        public LbaFolder Parent { get; private set; }

        /// <summary>
        /// The parameter lists by command id.
        /// </summary>
        public Dictionary<string, LbaParameterList> ParameterLists { get; private set; }

        /// <summary>
        /// Each child element is one plug-in property, named by its element name.
        /// </summary>
        public XmlElement PluginProperties { get; set; }

        /// <summary>
        /// The subfolders declared on this folder, by name.
        /// </summary>
        public Dictionary<string, LbaSubFolder> SubFolders { get; private set; }

        public LbaSubFolder GetSubFolder(string name, LbaInheritanceType inheritance)
        {
            for (LbaFolder folder = this; folder != null; folder = folder.Parent)
            {
                LbaSubFolder subFolder;
                if (folder.SubFolders.TryGetValue(name, out subFolder))
                {
                    return subFolder;
                }

                if (inheritance == LbaInheritanceType.LocalOnly)
                {
                    break;
                }
            }

            return null;
        }
    }

    public class LbaRoot : LbaFolder
    {
        public LbaRoot(string id, string folderPath)
            : base(id, folderPath, null)
        {
        }
    }

    public class LbaProject : LbaFolder
    {
        public LbaProject(string id, string folderPath, LbaFolder parent, LbaProjectTypes type)
            : base(id, folderPath, parent)
        {
            this.Type = type;
        }

        public LbaProjectTypes Type { get; private set; }
    }

    public class LbaSubFolder
    {
        public LbaSubFolder(string folderPath)
        {
            // A full path without a trailing separator, as the host gives it.
            this.FolderPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        }

        public string FolderPath { get; private set; }

        public bool Exists
        {
            get { return Directory.Exists(this.FolderPath); }
        }

        public void Create()
        {
            Directory.CreateDirectory(this.FolderPath);
        }
    }

    /// <summary>
    /// The parameter values of one command, by name, as text.
    /// </summary>
    public class LbaParameterList : Dictionary<string, string>
    {
    }
}
