// Stand-in for the game's Il2Cpp assemblies (not the real ones): one empty type for each namespace the mod imports but uses nothing from.
namespace Il2Cpp { public static class Placeholder { } }
namespace Il2CppTMPro { public static class Placeholder { } }
namespace Il2CppUltimateWheelColorPicker { public static class Placeholder { } }
namespace Il2CppSLZ.Bonelab { public static class Placeholder { } }
namespace Il2CppSLZ.SFX { public static class Placeholder { } }
namespace Il2CppSLZ.Marrow.Forklift { public static class Placeholder { } }
namespace Il2CppSLZ.Marrow.Audio { public static class Placeholder { } }
namespace Il2CppSLZ.Marrow.AI { public static class Placeholder { } }
namespace Il2CppSLZ.Marrow.SceneStreaming { public static class Placeholder { } }
namespace Il2CppSLZ.Marrow.PuppetMasta { public static class Placeholder { } }
namespace Il2CppSLZ.Marrow.Pool.Decorators { public static class Placeholder { } }
namespace Il2CppSLZ.Marrow.Utilities { public static class Placeholder { } }
namespace Il2CppInterop.Runtime.Injection { public static class Placeholder { } }
namespace Il2CppInterop.Runtime.Runtime { public static class Placeholder { } }
