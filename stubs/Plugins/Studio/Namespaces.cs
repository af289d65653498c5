// Stand-in for studio namespaces that src/ only imports: one internal placeholder type each so the namespace exists.
namespace KizStudios.Utilities { internal static class Placeholder { } }
namespace Growth { internal static class Placeholder { } }
namespace GameModeTools { internal static class Placeholder { } }
namespace FileIOTools.SaveData { internal static class Placeholder { } }
namespace auic { internal static class Placeholder { } }
namespace round { internal static class Placeholder { } }
namespace Stores { internal static class Placeholder { } }
namespace UI { internal static class Placeholder { } }
namespace Security { internal static class Placeholder { } }
namespace TorlaNexGames { internal static class Placeholder { } }
namespace TorlaNex.Utilities.Threading { internal static class Placeholder { } }
