// Stand-in for the Vintage Story game: OpenGL's texture parameters (OpenTK.Graphics.OpenGL), recorded on the bound texture.
using System.Collections.Generic;

namespace OpenTK.Graphics.OpenGL
{
    public enum TextureTarget { Texture2D = 3553 }

    public enum TextureParameterName
    {
        TextureMagFilter = 10240,
        TextureMinFilter = 10241,
        TextureWrapS = 10242,
        TextureWrapT = 10243,
        TextureBaseLevel = 33084,
        TextureMaxLevel = 33085,
    }

    public enum TextureMinFilter { Linear = 9729 }

    public enum TextureMagFilter { Nearest = 9728 }

    public enum TextureWrapMode { ClampToEdge = 33071 }

    public static class GL
    {
        private static int boundTexture;
        private static readonly Dictionary<int, Dictionary<TextureParameterName, int>> parameters = new Dictionary<int, Dictionary<TextureParameterName, int>>();

        public static void BindTexture(TextureTarget target, int texture) => boundTexture = texture;

        public static void DeleteTexture(int texture) => parameters.Remove(texture);

        public static void TexParameter(TextureTarget target, TextureParameterName pname, int param)
        {
            if (!parameters.TryGetValue(boundTexture, out var list)) parameters[boundTexture] = list = new Dictionary<TextureParameterName, int>();
            list[pname] = param;
        }

        public static void GetTexParameter(TextureTarget target, TextureParameterName pname, out int param)
        {
            // Unset parameters read as 0 here, whereas OpenGL reports its defaults, such as Linear
            // for the mag filter and Repeat for wrapping.
            param = parameters.TryGetValue(boundTexture, out var list) && list.TryGetValue(pname, out int value) ? value : 0;
        }
    }
}
