// Stand-in for the Vintage Story game: a thin binding of Cairo (namespace Cairo) over Debian's libcairo2, with only the members TerraTag and the stand-in call.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Cairo
{
    /// <summary>
    /// Only Argb32 exists here; Cairo also offers Rgb24, A8 and A1 under its own numbering.
    /// </summary>
    public enum Format { Argb32 = 0 }

    public enum FontSlant { Normal, Italic, Oblique }

    public enum FontWeight { Normal, Bold }

    public enum LineJoin { Miter, Round, Bevel }

    [StructLayout(LayoutKind.Sequential)]
    public struct TextExtents
    {
        public double XBearing, YBearing, Width, Height, XAdvance, YAdvance;
    }

    public class Surface : IDisposable
    {
        private const string Lib = "libcairo.so.2";

        [DllImport(Lib)] private static extern void cairo_surface_destroy(IntPtr surface);
        [DllImport(Lib)] private static extern void cairo_surface_flush(IntPtr surface);
        [DllImport(Lib)] private static extern void cairo_surface_mark_dirty(IntPtr surface);
        [DllImport(Lib)] private static extern int cairo_surface_write_to_png(IntPtr surface, byte[] filename);

        protected Surface(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }

        private IntPtr Live => Handle != IntPtr.Zero ? Handle : throw new ObjectDisposedException(GetType().Name);

        public void Flush() => cairo_surface_flush(Live);

        public void MarkDirty() => cairo_surface_mark_dirty(Live);

        public void WriteToPng(string filename)
        {
            int status = cairo_surface_write_to_png(Live, Encoding.UTF8.GetBytes(filename + "\0"));
            if (status != 0) throw new InvalidOperationException($"cairo_surface_write_to_png failed with status {status}");
        }

        public void Dispose()
        {
            if (Handle == IntPtr.Zero) return;
            cairo_surface_destroy(Handle);
            Handle = IntPtr.Zero;
        }
    }

    public class ImageSurface : Surface
    {
        private const string Lib = "libcairo.so.2";

        [DllImport(Lib)] private static extern IntPtr cairo_image_surface_create(Format format, int width, int height);
        [DllImport(Lib)] private static extern IntPtr cairo_image_surface_get_data(IntPtr surface);
        [DllImport(Lib)] private static extern int cairo_image_surface_get_width(IntPtr surface);
        [DllImport(Lib)] private static extern int cairo_image_surface_get_height(IntPtr surface);
        [DllImport(Lib)] private static extern int cairo_image_surface_get_stride(IntPtr surface);

        public ImageSurface(Format format, int width, int height) : base(cairo_image_surface_create(format, width, height))
        {
        }

        private IntPtr Live => Handle != IntPtr.Zero ? Handle : throw new ObjectDisposedException(nameof(ImageSurface));

        public ImageSurface(byte[] data, Format format, int width, int height, int stride) : this(format, width, height)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (stride < 0 || (long)stride * height > data.Length) throw new ArgumentException("data is smaller than stride * height", nameof(data));
            Flush();
            IntPtr dst = cairo_image_surface_get_data(Live);
            if (dst == IntPtr.Zero) return;
            int dstStride = Stride;
            int rowBytes = Math.Min(stride, dstStride);
            for (int y = 0; y < height; y++) Marshal.Copy(data, y * stride, dst + y * dstStride, rowBytes);
            MarkDirty();
        }

        public int Width => cairo_image_surface_get_width(Live);

        public int Height => cairo_image_surface_get_height(Live);

        public int Stride => cairo_image_surface_get_stride(Live);

        public byte[] Data
        {
            get
            {
                Flush();
                byte[] bytes = new byte[Stride * Height];
                IntPtr src = cairo_image_surface_get_data(Live);
                if (src != IntPtr.Zero) Marshal.Copy(src, bytes, 0, bytes.Length);
                return bytes;
            }
        }

        public uint GetPixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return 0;
            Flush();
            IntPtr src = cairo_image_surface_get_data(Live);
            if (src == IntPtr.Zero) return 0;
            return unchecked((uint)Marshal.ReadInt32(src, y * Stride + x * 4));
        }
    }

    public class Context : IDisposable
    {
        private const string Lib = "libcairo.so.2";

        [DllImport(Lib)] private static extern IntPtr cairo_create(IntPtr target);
        [DllImport(Lib)] private static extern void cairo_destroy(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_save(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_restore(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_set_source_rgba(IntPtr cr, double red, double green, double blue, double alpha);
        [DllImport(Lib)] private static extern void cairo_set_source_surface(IntPtr cr, IntPtr surface, double x, double y);
        [DllImport(Lib)] private static extern void cairo_paint(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_paint_with_alpha(IntPtr cr, double alpha);
        [DllImport(Lib)] private static extern void cairo_move_to(IntPtr cr, double x, double y);
        [DllImport(Lib)] private static extern void cairo_line_to(IntPtr cr, double x, double y);
        [DllImport(Lib)] private static extern void cairo_rectangle(IntPtr cr, double x, double y, double width, double height);
        [DllImport(Lib)] private static extern void cairo_arc(IntPtr cr, double xc, double yc, double radius, double angle1, double angle2);
        [DllImport(Lib)] private static extern void cairo_close_path(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_new_path(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_stroke(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_stroke_preserve(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_fill(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_fill_preserve(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_clip(IntPtr cr);
        [DllImport(Lib)] private static extern void cairo_translate(IntPtr cr, double tx, double ty);
        [DllImport(Lib)] private static extern void cairo_scale(IntPtr cr, double sx, double sy);
        [DllImport(Lib)] private static extern void cairo_set_dash(IntPtr cr, double[] dashes, int numDashes, double offset);
        [DllImport(Lib)] private static extern void cairo_set_line_width(IntPtr cr, double width);
        [DllImport(Lib)] private static extern void cairo_set_line_join(IntPtr cr, LineJoin join);
        [DllImport(Lib)] private static extern void cairo_select_font_face(IntPtr cr, byte[] family, FontSlant slant, FontWeight weight);
        [DllImport(Lib)] private static extern void cairo_set_font_size(IntPtr cr, double size);
        [DllImport(Lib)] private static extern void cairo_text_extents(IntPtr cr, byte[] utf8, out TextExtents extents);
        [DllImport(Lib)] private static extern void cairo_show_text(IntPtr cr, byte[] utf8);

        private IntPtr handle;

        public Context(Surface surface)
        {
            if (surface == null) throw new ArgumentNullException(nameof(surface));
            if (surface.Handle == IntPtr.Zero) throw new ObjectDisposedException(surface.GetType().Name);
            handle = cairo_create(surface.Handle);
        }

        private IntPtr Live => handle != IntPtr.Zero ? handle : throw new ObjectDisposedException(nameof(Context));

        private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes((text ?? "") + "\0");

        public void Save() => cairo_save(Live);

        public void Restore() => cairo_restore(Live);

        public void SetSourceRGBA(double r, double g, double b, double a) => cairo_set_source_rgba(Live, r, g, b, a);

        public void SetSourceSurface(Surface s, double x, double y) => cairo_set_source_surface(Live, s.Handle != IntPtr.Zero ? s.Handle : throw new ObjectDisposedException(s.GetType().Name), x, y);

        public void Paint() => cairo_paint(Live);

        public void PaintWithAlpha(double a) => cairo_paint_with_alpha(Live, a);

        public void MoveTo(double x, double y) => cairo_move_to(Live, x, y);

        public void LineTo(double x, double y) => cairo_line_to(Live, x, y);

        public void Rectangle(double x, double y, double w, double h) => cairo_rectangle(Live, x, y, w, h);

        public void Arc(double xc, double yc, double radius, double angle1, double angle2) => cairo_arc(Live, xc, yc, radius, angle1, angle2);

        public void ClosePath() => cairo_close_path(Live);

        public void NewPath() => cairo_new_path(Live);

        public void Stroke() => cairo_stroke(Live);

        public void StrokePreserve() => cairo_stroke_preserve(Live);

        public void Fill() => cairo_fill(Live);

        public void FillPreserve() => cairo_fill_preserve(Live);

        public void Clip() => cairo_clip(Live);

        public void Translate(double x, double y) => cairo_translate(Live, x, y);

        public void Scale(double sx, double sy) => cairo_scale(Live, sx, sy);

        public void SetDash(double[] dashes, double offset) => cairo_set_dash(Live, dashes ?? Array.Empty<double>(), dashes?.Length ?? 0, offset);

        /// <summary>
        /// Write-only here, unlike Cairo's binding, where the line width can also be read back.
        /// </summary>
        public double LineWidth
        {
            set => cairo_set_line_width(Live, value);
        }

        public LineJoin LineJoin
        {
            set => cairo_set_line_join(Live, value);
        }

        public void SelectFontFace(string family, FontSlant slant, FontWeight weight) => cairo_select_font_face(Live, Utf8(family), slant, weight);

        public void SetFontSize(double size) => cairo_set_font_size(Live, size);

        public TextExtents TextExtents(string text)
        {
            cairo_text_extents(Live, Utf8(text), out TextExtents extents);
            return extents;
        }

        public void ShowText(string text) => cairo_show_text(Live, Utf8(text));

        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            cairo_destroy(handle);
            handle = IntPtr.Zero;
        }
    }
}
