// Stand-in for LabFusion (Epic build; not the real library): namespaces the mod imports without using a type from them.
namespace LabFusion.Extensions { public static class FusionNamespace { } }
namespace LabFusion.Grabbables { public static class FusionNamespace { } }
namespace LabFusion.Marker { public static class FusionNamespace { } }
namespace LabFusion.Marrow.Integration { public static class FusionNamespace { } }
namespace LabFusion.Marrow.Patching { public static class FusionNamespace { } }
namespace LabFusion.Marrow.Pool { public static class FusionNamespace { } }
namespace LabFusion.Marrow.Proxies { public static class FusionNamespace { } }
namespace LabFusion.Marrow.Serialization { public static class FusionNamespace { } }
namespace LabFusion.Network.Macros { public static class FusionNamespace { } }
namespace LabFusion.Patching { public static class FusionNamespace { } }
namespace LabFusion.RPC { public static class FusionNamespace { } }
namespace LabFusion.SDK.Modules { public static class FusionNamespace { } }
namespace LabFusion.SDK.Points { public static class FusionNamespace { } }
namespace LabFusion.SDK.Triggers { public static class FusionNamespace { } }
namespace LabFusion.Scene { public static class FusionNamespace { } }
namespace LabFusion.UI.Popups { public static class FusionNamespace { } }
