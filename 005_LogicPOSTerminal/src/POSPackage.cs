/*
 * POSPackage holds a byte array fixed at construction; POSPackageResp carries an offline session
 * id and seed.
 */
namespace Logic.POSTerminal
{
    public class POSPackage
    {
        public POSPackage(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    public class POSPackageResp
    {
        public long OfflineSessionId { get; set; }

        public long OfflineSeed { get; set; }
    }
}
