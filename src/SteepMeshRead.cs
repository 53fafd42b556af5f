/*
 * Reads positions, normals and wood-submesh indices of a mesh the CPU can't read, by copying its
 * vertex and index buffers back from the GPU. TryRead runs only on Direct3D 11 with async readback
 * support. Through a shared Streams cache it downloads each vertex stream at most once, decodes
 * positions and normals with Attribute and Norm, then slices the index buffer per submesh. Any
 * failed range check returns false with all outputs left null.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pitchit
{
    // Copies a deliberately narrow GPU buffer before trusting it.
    internal static class SteepMeshRead
    {
        /// <summary>
        /// One attribute's storage format and the raw bytes of the stream holding it.
        /// </summary>
        private struct Attr
        {
            public VertexAttributeFormat format;
            public byte[] bytes;
        }
        private struct Streams
        {
            /// <summary>
            /// Downloaded vertex streams indexed by stream number; null until first needed.
            /// </summary>
            public byte[][] streams;
        }

        internal static bool TryRead(Mesh mesh, int slots, out Vector3[] positions, out Vector3[] normals,
            out int[][] indices)
        {
            positions = null; normals = null; indices = null;
            if (!SystemInfo.supportsAsyncGPUReadback || SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11)
                return false;
            try
            {
                Streams cache = new Streams { streams = new byte[mesh.vertexBufferCount][] };
                Vector3[] ps = Attribute(mesh, VertexAttribute.Position, ref cache);
                Vector3[] ns = Attribute(mesh, VertexAttribute.Normal, ref cache);
                // Normals must be roughly unit length, with squared length from 0.25 to 2.
                if (ps == null || ns == null || ns.Any(v => v.sqrMagnitude < .25f || v.sqrMagnitude > 2f))
                    return false;
                // Rejects any position lying more than 0.1 outside the mesh bounds.
                if (ps.Any(v => (mesh.bounds.ClosestPoint(v) - v).sqrMagnitude > .01f)) return false;

                byte[] buffer = Download(mesh.GetIndexBuffer());
                if (buffer == null) return false;
                int stride = mesh.indexFormat == IndexFormat.UInt16 ? 2 : 4;
                int[][] tris = new int[mesh.subMeshCount][];
                for (int i = 0; i < tris.Length; i++)
                {
                    // Submeshes outside the mask stay null; Build reads only the masked ones.
                    if ((slots & (1 << i)) == 0) continue;
                    SubMeshDescriptor d = mesh.GetSubMesh(i);
                    if (d.topology != MeshTopology.Triangles || d.indexStart < 0 || d.indexCount < 6 ||
                        d.indexCount > 4500 || (d.indexStart + d.indexCount) * stride > buffer.Length)
                        return false;
                    int[] p = new int[d.indexCount];
                    for (int j = 0; j < p.Length; j++)
                    {
                        int at = (d.indexStart + j) * stride;
                        // baseVertex is added to each stored index before the range check.
                        int v = (stride == 2 ? BitConverter.ToUInt16(buffer, at) : BitConverter.ToInt32(buffer, at)) +
                                d.baseVertex;
                        if (v < 0 || v >= ps.Length) return false;
                        p[j] = v;
                    }
                    tris[i] = p;
                }
                positions = ps; normals = ns; indices = tris; return true;
            }
            catch (Exception e)
            {
                Plugin.Warn("Steep Wayfinder keeps native fallback for " + mesh.name + ": " + e.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Disposes the buffer it is given, so callers hand over a fresh handle. Buffers over 128
        /// KiB, counted as count times stride, are refused.
        /// </summary>
        internal static byte[] Download(GraphicsBuffer buffer)
        {
            using (buffer)
            {
                if (buffer == null || (long)buffer.count * buffer.stride > 128 * 1024) return null;
                AsyncGPUReadbackRequest request = AsyncGPUReadback.Request(buffer);
                // Blocks the calling thread until the GPU copy finishes.
                request.WaitForCompletion();
                return request.hasError ? null : request.GetData<byte>().ToArray();
            }
        }

        private static float Norm(int at, ref Attr a)
        {
            switch (a.format)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(a.bytes, at);
                case VertexAttributeFormat.Float16:
                {
                    ushort x = BitConverter.ToUInt16(a.bytes, at);
                    // Half float: bit 15 is the sign, bits 10–14 the exponent, bits 0–9 the
                    // mantissa. For 0x3C00, exp is 15 and m is 0, giving 2^0 * 1 = 1.
                    int exp = (x >> 10) & 31, m = x & 1023;
                    float s = x < 32768 ? 1f : -1f, v;
                    switch (exp)
                    {
                        // Infinity and NaN both decode as NaN, which Attribute then rejects.
                        case 31: v = float.NaN; break;
                        // Exponent 0 is subnormal, m * 2^-24; otherwise 2^(exp-15) * (1 + m/1024).
                        case 0: default: v = exp == 0 ? (float)Math.Pow(2, -24) * m : (float)Math.Pow(2, exp - 15) * (1 + m / 1024f); break;
                    }
                    return s * v;
                }
                // -32768 would give slightly under -1, so it is clamped to -1.
                case VertexAttributeFormat.SNorm16: return Mathf.Max(-1f, BitConverter.ToInt16(a.bytes, at) / 32767f);
                // Only SNorm8 reaches this case, because Attribute rejects other formats.
                default: return Mathf.Max(-1f, (sbyte)a.bytes[at] / 127f);
            }
        }

        private static Vector3[] Attribute(Mesh mesh, VertexAttribute attr, ref Streams cache)
        {
            // Needs at least three components; only the first three are read.
            if (!mesh.HasVertexAttribute(attr) || mesh.GetVertexAttributeDimension(attr) < 3) return null;
            Attr a = new Attr();
            int stream = mesh.GetVertexAttributeStream(attr);
            int offset = mesh.GetVertexAttributeOffset(attr);
            int stride = mesh.GetVertexBufferStride(stream);
            a.format = mesh.GetVertexAttributeFormat(attr);
            int width = a.format == VertexAttributeFormat.Float32 ? 4 :
                a.format == VertexAttributeFormat.Float16 || a.format == VertexAttributeFormat.SNorm16 ? 2 :
                a.format == VertexAttributeFormat.SNorm8 ? 1 : 0;
            // Unknown formats get width 0. The three components must also fit inside one vertex
            // stride.
            if (width == 0 || offset < 0 || offset + 3 * width > stride) return null;
            a.bytes = cache.streams[stream] ?? (cache.streams[stream] = Download(mesh.GetVertexBuffer(stream)));
            // The stream must hold a full stride for every vertex.
            if (a.bytes == null || a.bytes.Length < mesh.vertexCount * stride) return null;
            Vector3[] values = new Vector3[mesh.vertexCount];
            for (int i = 0; i < values.Length; i++)
            {
                int at = i * stride + offset;
                float x = Norm(at, ref a), y = Norm(at + width, ref a), z = Norm(at + 2 * width, ref a);
                // Rejects NaN or infinite values and any vertex whose absolute components sum past
                // 100.
                if (float.IsNaN(x + y + z) || float.IsInfinity(x + y + z) || Mathf.Abs(x) + Mathf.Abs(y) + Mathf.Abs(z) > 100f)
                    return null;
                values[i] = new Vector3(x, y, z);
            }
            return values;
        }
    }
}
