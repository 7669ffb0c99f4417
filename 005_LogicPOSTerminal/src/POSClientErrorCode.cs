/*
 * Client error codes: Ok is zero, DataAbsent is one.
 */
namespace Logic.POSTerminal
{
    public enum POSClientErrorCode
    {
        Ok = 0,

        DataAbsent = 1
    }
}
