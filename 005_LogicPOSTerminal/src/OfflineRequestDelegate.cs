/*
 * Callback signature pairing a POSTerminalResponseObjects result with an OfflineAnswerDelegate.
 */
using Core.DataIO;

namespace Logic.POSTerminal
{
    public delegate void OfflineRequestDelegate(POSTerminalResponseObjects result, OfflineAnswerDelegate answerDelegate);
}
