// Stand-in for the Vintage Story game: the math types (Vintagestory.API.MathTools) that TerraTag calls.
using System;

namespace Vintagestory.API.MathTools
{
    public class Vec2f
    {
        public float X, Y;
        public Vec2f() { }
        public Vec2f(float x, float y) { X = x; Y = y; }
    }

    public class Vec2d
    {
        public double X, Y;
        public Vec2d() { }
        public Vec2d(double x, double y) { X = x; Y = y; }
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public struct FastVec2i
    {
        public int X, Y;
        public FastVec2i(int x, int y) { X = x; Y = y; }
    }

    public struct FastVec3i
    {
        public int X, Y, Z;
        public FastVec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
        public void Set(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public class Cuboidd
    {
        public double X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidd() { }
        public Cuboidd(double x1, double y1, double z1, double x2, double y2, double z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public double Width => X2 - X1;
        public double Length => Z2 - Z1;

        public Cuboidd Translate(double dx, double dy, double dz)
        {
            X1 += dx; Y1 += dy; Z1 += dz; X2 += dx; Y2 += dy; Z2 += dz;
            return this;
        }

        public Cuboidi ToCuboidi() => new Cuboidi((int)Math.Floor(X1), (int)Math.Floor(Y1), (int)Math.Floor(Z1), (int)Math.Floor(X2), (int)Math.Floor(Y2), (int)Math.Floor(Z2));
    }

    public class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidi() { }
        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public int SizeX => X2 - X1;
        public int SizeZ => Z2 - Z1;

        public Cuboidi Div(int value)
        {
            X1 = (int)Math.Floor(X1 / (double)value); Y1 = (int)Math.Floor(Y1 / (double)value); Z1 = (int)Math.Floor(Z1 / (double)value);
            X2 = (int)Math.Floor(X2 / (double)value); Y2 = (int)Math.Floor(Y2 / (double)value); Z2 = (int)Math.Floor(Z2 / (double)value);
            return this;
        }

        public bool ContainsOrTouches(FastVec3i p) => p.X >= X1 && p.X <= X2 && p.Y >= Y1 && p.Y <= Y2 && p.Z >= Z1 && p.Z <= Z2;
        public Cuboidi Clone() => new Cuboidi(X1, Y1, Z1, X2, Y2, Z2);
        public bool Equals(Cuboidi other) => other != null && X1 == other.X1 && Y1 == other.Y1 && Z1 == other.Z1 && X2 == other.X2 && Y2 == other.Y2 && Z2 == other.Z2;
    }

    public static class GameMath
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }
}
