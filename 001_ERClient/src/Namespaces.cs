// Простір імен, який називають рядки using сторінок; з нього нічого не береться.
namespace ERClient.TestLocalCommands { internal static class NamespaceMarker { } }
