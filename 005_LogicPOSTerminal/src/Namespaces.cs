// Простори імен, які називають рядки using (005 і 001); з них нічого не береться.
namespace POS.Core.Transport { internal static class NamespaceMarker { } }
namespace Logic.ServerData { internal static class NamespaceMarker { } }
namespace Logic.ServerRes.Types { internal static class NamespaceMarker { } }
namespace Logic.POSTerminal.Services { internal static class NamespaceMarker { } }
namespace Logic.Controllers { internal static class NamespaceMarker { } }
namespace Core.Controllers { internal static class NamespaceMarker { } }
