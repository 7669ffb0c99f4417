/*
 * Two document classes: Check with value 0, ZRep with value 1.
 */
namespace Logic.POSTerminal
{
    public enum POSDocumentClass
    {
        Check = 0,

        ZRep = 1
    }
}
