/*
 * Callback signature receiving an integer error code and an untyped message object.
 */
namespace Logic.POSTerminal
{
    public delegate void RegistrationResponseDelegate(int errCode, object msg);
}
