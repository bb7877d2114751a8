// Stand-in for the Unity engine, written for this project: built-in primitive meshes (cube, quad, plane, sphere, capsule, cylinder).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PrimitiveMesh
    {
        static readonly Dictionary<PrimitiveType, Mesh> cache = new();

        // The shared built-in mesh of a primitive, as Unity hands the same asset to every CreatePrimitive.
        internal static Mesh Create(PrimitiveType type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out var m) && m != null) return m;
                return cache[type] = Build(type);
            }
        }

        sealed class Builder
        {
            public readonly List<Vector3> P = new(), N = new(); public readonly List<Vector2> U = new(); public readonly List<int> T = new();
            // A grid of (cols+1) x (rows+1) vertices from f(u, v) -> (position, normal); triangles face along the normal.
            public void Grid(int cols, int rows, Func<float, float, (Vector3 p, Vector3 n)> f)
            {
                int start = P.Count;
                for (int j = 0; j <= rows; j++)
                    for (int i = 0; i <= cols; i++)
                    {
                        float u = (float)i / cols, v = (float)j / rows; var (p, n) = f(u, v);
                        P.Add(p); N.Add(n); U.Add(new Vector2(u, v));
                    }
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                    {
                        int a = start + j * (cols + 1) + i, b = a + 1, c = a + cols + 1, d = c + 1;
                        Tri(a, c, d); Tri(a, d, b);
                    }
            }
            void Tri(int a, int b, int c)
            {
                Vector3 pa = P[a], pb = P[b], pc = P[c], n = N[a];
                float ex = pb.x - pa.x, ey = pb.y - pa.y, ez = pb.z - pa.z, fx = pc.x - pa.x, fy = pc.y - pa.y, fz = pc.z - pa.z;
                float cx = ey * fz - ez * fy, cy = ez * fx - ex * fz, cz = ex * fy - ey * fx;
                if (cx == 0 && cy == 0 && cz == 0) return;
                // Unity's front faces wind clockwise seen from outside: cross(b - a, c - a) points along the normal.
                if (cx * n.x + cy * n.y + cz * n.z >= 0) { T.Add(a); T.Add(b); T.Add(c); } else { T.Add(a); T.Add(c); T.Add(b); }
            }
            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.vertices = P.ToArray(); m.normals = N.ToArray(); m.uv = U.ToArray(); m.triangles = T.ToArray(); m.tangents = Tangents();
                m.RecalculateBounds();
                return m;
            }
            // Tangent along increasing u; w = -1 or 1 so that cross(normal, tangent) * w follows increasing v.
            Vector4[] Tangents()
            {
                var tan = new double[P.Count, 3]; var bit = new double[P.Count, 3];
                for (int k = 0; k < T.Count; k += 3)
                {
                    int a = T[k], b = T[k + 1], c = T[k + 2];
                    double x1 = P[b].x - P[a].x, y1 = P[b].y - P[a].y, z1 = P[b].z - P[a].z, x2 = P[c].x - P[a].x, y2 = P[c].y - P[a].y, z2 = P[c].z - P[a].z;
                    double s1 = U[b].x - U[a].x, t1 = U[b].y - U[a].y, s2 = U[c].x - U[a].x, t2 = U[c].y - U[a].y, det = s1 * t2 - s2 * t1;
                    if (det == 0) continue; double r = 1 / det;
                    double[] sd = { (t2 * x1 - t1 * x2) * r, (t2 * y1 - t1 * y2) * r, (t2 * z1 - t1 * z2) * r }, td = { (s1 * x2 - s2 * x1) * r, (s1 * y2 - s2 * y1) * r, (s1 * z2 - s2 * z1) * r };
                    foreach (int v in new[] { a, b, c }) for (int q = 0; q < 3; q++) { tan[v, q] += sd[q]; bit[v, q] += td[q]; }
                }
                var result = new Vector4[P.Count];
                for (int v = 0; v < P.Count; v++)
                {
                    double nx = N[v].x, ny = N[v].y, nz = N[v].z, d = nx * tan[v, 0] + ny * tan[v, 1] + nz * tan[v, 2];
                    double tx = tan[v, 0] - nx * d, ty = tan[v, 1] - ny * d, tz = tan[v, 2] - nz * d, len = Math.Sqrt(tx * tx + ty * ty + tz * tz);
                    if (len < 1e-9) { tx = Math.Abs(nx) < .9 ? 1 : 0; ty = Math.Abs(nx) < .9 ? 0 : 1; tz = 0; d = nx * tx + ny * ty; tx -= nx * d; ty -= ny * d; tz -= nz * d; len = Math.Sqrt(tx * tx + ty * ty + tz * tz); }
                    tx /= len; ty /= len; tz /= len;
                    double bx = ny * tz - nz * ty, by = nz * tx - nx * tz, bz = nx * ty - ny * tx;
                    float w = bx * bit[v, 0] + by * bit[v, 1] + bz * bit[v, 2] < 0 ? -1 : 1;
                    result[v] = new Vector4((float)tx, (float)ty, (float)tz, w);
                }
                return result;
            }
        }

        static Vector3 V(double x, double y, double z) => new((float)x, (float)y, (float)z);

        static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var (n, r, up) in new[] { (V(0, 0, -1), V(1, 0, 0), V(0, 1, 0)), (V(0, 0, 1), V(-1, 0, 0), V(0, 1, 0)), (V(1, 0, 0), V(0, 0, 1), V(0, 1, 0)),
                                                       (V(-1, 0, 0), V(0, 0, -1), V(0, 1, 0)), (V(0, 1, 0), V(1, 0, 0), V(0, 0, 1)), (V(0, -1, 0), V(1, 0, 0), V(0, 0, -1)) })
                        b.Grid(1, 1, (u, v) => (V(n.x * .5 + r.x * (u - .5) + up.x * (v - .5), n.y * .5 + r.y * (u - .5) + up.y * (v - .5), n.z * .5 + r.z * (u - .5) + up.z * (v - .5)), n));
                    return b.ToMesh("Cube");
                case PrimitiveType.Quad:
                    b.Grid(1, 1, (u, v) => (V(u - .5, v - .5, 0), V(0, 0, -1)));
                    return b.ToMesh("Quad");
                case PrimitiveType.Plane:
                    b.Grid(10, 10, (u, v) => (V(5 - 10 * u, 0, 5 - 10 * v), V(0, 1, 0)));
                    return b.ToMesh("Plane");
                case PrimitiveType.Sphere:
                    // The sphere is a 25 by 17 vertex grid (425 vertices), while Unity's built-in
                    // sphere mesh has 515 vertices, so code that counts or indexes vertices sees
                    // different numbers here than in Unity.
                    b.Grid(24, 16, (u, v) => { var n = Polar(u, v); return (V(n.x * .5, n.y * .5, n.z * .5), n); });
                    return b.ToMesh("Sphere");
                case PrimitiveType.Capsule:
                    // Upper hemisphere shifted up by 0.5, lower one shifted down: 2 units tall, radius 0.5.
                    b.Grid(24, 8, (u, v) => { var n = Polar(u, .5f + v * .5f); return (V(n.x * .5, n.y * .5 + .5, n.z * .5), n); });
                    b.Grid(24, 1, (u, v) => { var n = Polar(u, .5f); return (V(n.x * .5, v - .5, n.z * .5), n); });
                    b.Grid(24, 8, (u, v) => { var n = Polar(u, v * .5f); return (V(n.x * .5, n.y * .5 - .5, n.z * .5), n); });
                    return b.ToMesh("Capsule");
                case PrimitiveType.Cylinder:
                    b.Grid(24, 1, (u, v) => { var n = Polar(u, .5f); return (V(n.x * .5, v * 2 - 1, n.z * .5), n); });
                    b.Grid(24, 1, (u, v) => { var n = Polar(u, .5f); return (V(n.x * .5 * v, 1, n.z * .5 * v), V(0, 1, 0)); });
                    b.Grid(24, 1, (u, v) => { var n = Polar(u, .5f); return (V(n.x * .5 * v, -1, n.z * .5 * v), V(0, -1, 0)); });
                    return b.ToMesh("Cylinder");
                default: throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        // Unit direction for longitude u (0..1) and latitude v (0 = south pole, 1 = north pole).
        static Vector3 Polar(float u, float v)
        {
            double lon = u * 2 * Math.PI, lat = (v - .5) * Math.PI;
            return V(Math.Cos(lat) * Math.Cos(lon), Math.Sin(lat), Math.Cos(lat) * Math.Sin(lon));
        }
    }
}
