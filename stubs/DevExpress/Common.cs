// Stand-in for DevExpress.Utils, DevExpress.Drawing, DevExpress.Security.Resources and
// DevExpress.XtraReports.Security (DevExpress is not served by any registry): the enums, format
// holders and access settings Allevik's programs set.
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { Default, True, False }
    public enum FormatType { None, Numeric, DateTime, Custom }
    public sealed class FormatInfo { public string FormatString { get; set; } = ""; public FormatType FormatType { get; set; } }
}

namespace DevExpress.Drawing
{
    public sealed class DXImageFormat
    {
        internal readonly ImageFormat Format;
        private DXImageFormat(ImageFormat format) { Format = format; }
        public static readonly DXImageFormat Png = new DXImageFormat(ImageFormat.Png);
    }
}

namespace DevExpress.Security.Resources
{
    public enum AccessPermission { Allow, Deny }
    public interface IAccessRule { AccessPermission Permission { get; } }
    public sealed class DirectoryAccessRule : IAccessRule { public DirectoryAccessRule(AccessPermission permission) { Permission = permission; } public AccessPermission Permission { get; } }
    public sealed class UrlAccessRule : IAccessRule { public UrlAccessRule(AccessPermission permission) { Permission = permission; } public AccessPermission Permission { get; } }

    /// <summary>Rules for outside resources a loaded document may reach; the stand-in's loaders reach none.</summary>
    public sealed class AccessSettings
    {
        public static AccessSettings DataResources { get; } = new AccessSettings();
        internal IAccessRule[] Rules = new IAccessRule[0];
        public void SetRules(params IAccessRule[] rules) { Rules = rules ?? new IAccessRule[0]; }
    }
}

namespace DevExpress.XtraReports.Security
{
    public enum ExecutionMode { Unrestricted, Deny, Custom }

    /// <summary>Report scripts are not run by the stand-in; the mode is kept as set.</summary>
    public sealed class ScriptPermissionManager
    {
        public ScriptPermissionManager(ExecutionMode mode) { Mode = mode; }
        public ExecutionMode Mode { get; }
        public static ScriptPermissionManager GlobalInstance { get; set; } = new ScriptPermissionManager(ExecutionMode.Deny);
    }
}
