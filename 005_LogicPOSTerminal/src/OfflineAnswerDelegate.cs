/*
 * Parameterless callback signature, passed along inside OfflineRequestDelegate calls.
 */
namespace Logic.POSTerminal
{
    public delegate void OfflineAnswerDelegate();
}
