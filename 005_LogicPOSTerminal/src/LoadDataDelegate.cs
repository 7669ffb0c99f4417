/*
 * Callback signature that hands over a POSTerminalResponseObjects result.
 */
namespace Logic.POSTerminal
{
    public delegate void LoadDataDelegate(POSTerminalResponseObjects result);
}
