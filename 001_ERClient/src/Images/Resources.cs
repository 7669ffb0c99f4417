/*
 * Reads an embedded resource of this assembly into a byte array, returning null for a null name or
 * for a resource that is not found.
 */
using System.Reflection;
using Xamarin.Forms;

namespace ERClient.Images {
    public struct Resources {

        public static byte[] GetBytes(string name) {
            var assembly = typeof(ERClient.Images.Resources).GetTypeInfo().Assembly;

            if(name == null) {
                return null;
            }

            using(var resources = assembly.GetManifestResourceStream(name)) {

                if(resources == null) {
                    return null;
                }

                byte[] data = new byte[resources.Length];
                resources.Read(data, 0, data.Length);
                return data;

            }
        }
    }
}
