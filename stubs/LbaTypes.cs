// Stand-in for the build host's plug-in API: the plug-in interface, its enums and the
// descriptions of parameters and properties.
using System.Collections.Generic;

namespace Microsoft.Ixronor.Mlp
{
    public enum LbaStatus
    {
        Success,
        Error,
    }

    public enum LbaPluginTargetType
    {
        Project,
    }

    public enum LbaInheritanceType
    {
        LocalOnly,
        LocalAndAncestors,
    }

    public enum LbaProjectTypes
    {
        Normal,
        Other,
    }

    public interface ILbaPlugin
    {
        bool AllowMultithread(LbaFolder folder, string commandId, LbaConfigInfo configInfo);

        LbaStatus Initialize(LbaRoot lba, List<string> commandIds, LbaConfigInfo configInfo, LbaLogger logger);

        LbaStatus Execute(LbaFolder lbaFolder, string parameterListId, LbaConfigInfo configInfo, LbaLogger logger);

        LbaStatus Finalize(LbaRoot lba, List<string> commandIds, LbaConfigInfo configInfo, LbaLogger logger);

        LbaStatus Validate(LbaFolder folder, string parameterListId, LbaConfigInfo configInfo, LbaLogger logger);
    }

    public class LbaParameterInfo<T>
    {
        public LbaParameterInfo(string id, T defaultValue, bool mustExist)
        {
            this.Id = id;
            this.DefaultValue = defaultValue;
            this.MustExist = mustExist;
        }

        public string Id { get; private set; }

        public T DefaultValue { get; private set; }

        public bool MustExist { get; private set; }
    }

    public class LbaPluginPropertyInfo<T> : LbaParameterInfo<T>
    {
        public LbaPluginPropertyInfo(string id, T defaultValue, bool mustExist)
            : base(id, defaultValue, mustExist)
        {
        }
    }
}
