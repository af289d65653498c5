// Stand-in namespaces that src/ imports but uses nothing from: CodeStage Anti-Cheat, DarkTonic MasterAudio, RapidGUI, Unity.IO.Compression.
namespace CodeStage.AntiCheat.ObscuredTypes { public static class NamespacePlaceholder { } }
namespace DarkTonic.MasterAudio { public static class NamespacePlaceholder { } }
namespace RapidGUI { public static class NamespacePlaceholder { } }
namespace Unity.IO.Compression { public static class NamespacePlaceholder { } }
