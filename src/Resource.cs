/*
 * Loads Unity Resources assets by path, retrying with a lowercase path, and reads embedded
 * manifest resources of the plugin assembly into byte arrays.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Pince;

internal static class Resource
{
    public static T Load<T>(string path) where T : Object
    {
        var o = UnityEngine.Resources.Load<T>(path);
        // If the exact path finds nothing, the same path is tried once more in lowercase.
        return o != null ? o : UnityEngine.Resources.Load<T>(path.ToLowerInvariant());
    }

    public static byte[] Embedded(string name)
    {
        // A missing resource throws here, naming the resource, instead of returning null.
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(name)
                           ?? throw new FileNotFoundException("Embedded resource missing: " + name);
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
