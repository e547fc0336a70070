// Replacement for GDAL's C# bindings (OSGeo.OGR): only the members that the components call,
// each handed on to GDAL's C API in Debian's libgdal.so.32, which does the work.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace OSGeo.OGR
{
    /// <summary>
    /// Only these types are named here, so other geometries come back from GetGeometryType as
    /// unnamed values, whereas GDAL's enum names every type.
    /// </summary>
    public enum wkbGeometryType
    {
        wkbMultiPoint = 4,
        wkbMultiLineString = 5,
        wkbMultiPolygon = 6,
        wkbGeometryCollection = 7,
        wkbMultiPoint25D = unchecked((int)0x80000004),
        wkbMultiLineString25D = unchecked((int)0x80000005),
        wkbMultiPolygon25D = unchecked((int)0x80000006),
        wkbGeometryCollection25D = unchecked((int)0x80000007)
    }

    public class Geometry
    {
        private const string Gdal = "libgdal.so.32";
        private const int WkbPoint = 1;
        private const int WkbNDR = 1;

        private readonly IntPtr handle;
        // A part is owned, and freed, by its parent, which it keeps alive.
        private readonly Geometry owner;

        private Geometry(IntPtr handle, Geometry owner)
        {
            this.handle = handle;
            this.owner = owner;
        }

        // Keeps this object alive while GDAL works on its handle.
        private HandleRef Self => new HandleRef(this, handle);

        /// <summary>
        /// GDAL's Geometry can also be disposed; this stub has no Dispose and frees its handle only
        /// when it is finalized.
        /// </summary>
        ~Geometry()
        {
            if (owner == null)
            {
                OGR_G_DestroyGeometry(handle);
            }
        }

        public static Geometry CreateFromWkb(byte[] wkb)
        {
            Check(OGR_G_CreateFromWkb(wkb, IntPtr.Zero, out IntPtr created, wkb.Length));
            return new Geometry(created, null);
        }

        public Geometry Boundary()
        {
            return Wrap(OGR_G_Boundary(Self));
        }

        public Geometry ConvexHull()
        {
            return Wrap(OGR_G_ConvexHull(Self));
        }

        public Geometry Simplify(double tolerance)
        {
            return Wrap(OGR_G_Simplify(Self, tolerance));
        }

        public Geometry Centroid()
        {
            Geometry point = Wrap(OGR_G_CreateGeometry(WkbPoint));
            Check(OGR_G_Centroid(Self, point.Self));
            return point;
        }

        public int WkbSize()
        {
            return OGR_G_WkbSize(Self);
        }

        public int ExportToWkb(byte[] buffer)
        {
            return OGR_G_ExportToWkb(Self, WkbNDR, buffer);
        }

        public int ExportToWkt(out string wkt)
        {
            int error = OGR_G_ExportToWkt(Self, out IntPtr text);
            wkt = TakeString(text);
            return error;
        }

        public string ExportToJson(string[] options)
        {
            // GDAL reads the options as a list that a null entry ends.
            return TakeString(OGR_G_ExportToJsonEx(Self, options?.Append(null).ToArray()));
        }

        public string ExportToKML(string altitudeMode)
        {
            return TakeString(OGR_G_ExportToKML(Self, altitudeMode));
        }

        public double GetArea()
        {
            return OGR_G_Area(Self);
        }

        public bool IsSimple()
        {
            return OGR_G_IsSimple(Self) != 0;
        }

        public wkbGeometryType GetGeometryType()
        {
            return (wkbGeometryType)OGR_G_GetGeometryType(Self);
        }

        public int GetGeometryCount()
        {
            return OGR_G_GetGeometryCount(Self);
        }

        public Geometry GetGeometryRef(int index)
        {
            IntPtr part = OGR_G_GetGeometryRef(Self, index);
            return part == IntPtr.Zero ? null : new Geometry(part, this);
        }

        private static Geometry Wrap(IntPtr created)
        {
            return created == IntPtr.Zero ? null : new Geometry(created, null);
        }

        private static void Check(int error)
        {
            if (error != 0)
            {
                throw new ApplicationException("OGR error " + error);
            }
        }

        private static string TakeString(IntPtr text)
        {
            string value = Marshal.PtrToStringUTF8(text);
            VSIFree(text);
            return value;
        }

        [DllImport(Gdal)] private static extern int OGR_G_CreateFromWkb(byte[] data, IntPtr srs, out IntPtr geometry, int bytes);
        [DllImport(Gdal)] private static extern IntPtr OGR_G_CreateGeometry(int type);
        [DllImport(Gdal)] private static extern void OGR_G_DestroyGeometry(IntPtr geometry);
        [DllImport(Gdal)] private static extern IntPtr OGR_G_Boundary(HandleRef geometry);
        [DllImport(Gdal)] private static extern IntPtr OGR_G_ConvexHull(HandleRef geometry);
        [DllImport(Gdal)] private static extern IntPtr OGR_G_Simplify(HandleRef geometry, double tolerance);
        [DllImport(Gdal)] private static extern int OGR_G_Centroid(HandleRef geometry, HandleRef point);
        [DllImport(Gdal)] private static extern int OGR_G_WkbSize(HandleRef geometry);
        [DllImport(Gdal)] private static extern int OGR_G_ExportToWkb(HandleRef geometry, int byteOrder, byte[] buffer);
        [DllImport(Gdal)] private static extern int OGR_G_ExportToWkt(HandleRef geometry, out IntPtr text);
        [DllImport(Gdal)] private static extern IntPtr OGR_G_ExportToJsonEx(HandleRef geometry, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] options);
        [DllImport(Gdal)] private static extern IntPtr OGR_G_ExportToKML(HandleRef geometry, [MarshalAs(UnmanagedType.LPUTF8Str)] string altitudeMode);
        [DllImport(Gdal)] private static extern double OGR_G_Area(HandleRef geometry);
        [DllImport(Gdal)] private static extern int OGR_G_IsSimple(HandleRef geometry);
        [DllImport(Gdal)] private static extern int OGR_G_GetGeometryType(HandleRef geometry);
        [DllImport(Gdal)] private static extern int OGR_G_GetGeometryCount(HandleRef geometry);
        [DllImport(Gdal)] private static extern IntPtr OGR_G_GetGeometryRef(HandleRef geometry, int index);
        [DllImport(Gdal)] private static extern void VSIFree(IntPtr memory);
    }
}
