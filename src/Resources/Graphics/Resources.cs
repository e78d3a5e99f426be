/*
 * Each property reads its embedded PNG anew on every access and returns a new Bitmap. It returns
 * null when no resource named EvneRia.Resources.Graphics.<name>.png exists.
 */
using System.Drawing;
using System.IO;

namespace EvneRia.Resources.Graphics
{
    /// <summary>The add-in's images, embedded in the assembly.</summary>
    public class Resources
    {
        public static Bitmap logo => Load("logo");

        public static Bitmap export => Load("export");

        public static Bitmap settings => Load("settings");

        private static Bitmap Load(string name)
        {
            Stream stream = typeof(Resources).Assembly.GetManifestResourceStream($"EvneRia.Resources.Graphics.{name}.png");
            return stream == null ? null : new Bitmap(stream);
        }
    }
}
