// Простори імен, які називають рядки using (001); з них нічого не береться.
namespace Logic.POSTerminal.Services { internal static class NamespaceMarker { } }
namespace Logic.Controllers { internal static class NamespaceMarker { } }
namespace Core.Controllers { internal static class NamespaceMarker { } }
