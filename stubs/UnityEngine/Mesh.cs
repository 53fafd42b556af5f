/*
 * Stand-in for the Unity engine's meshes and GPU buffers (UnityEngine.CoreModule and
 * UnityEngine.Rendering): Mesh keeps its vertex data in memory and lays it out the way the engine
 * does, one interleaved Float32 stream of the attributes it has, in the engine's attribute order.
 * A mesh made unreadable by UploadMeshData(true) hides its arrays from the CPU but still hands its
 * data to a GraphicsBuffer, which AsyncGPUReadback reads back. Not the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        Vector3[] positions = new Vector3[0], normalData = new Vector3[0];
        Vector4[] tangentData = new Vector4[0];
        Color32[] colorData = new Color32[0];
        List<Vector4>[] uvData = Enumerable.Range(0, 8).Select(_ => new List<Vector4>()).ToArray();
        List<int[]> submeshes = new List<int[]> { new int[0] };
        bool readable = true;
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public Mesh() { name = ""; }

        protected override void CloneData()
        {
            positions = (Vector3[])positions.Clone(); normalData = (Vector3[])normalData.Clone();
            tangentData = (Vector4[])tangentData.Clone(); colorData = (Color32[])colorData.Clone();
            submeshes = submeshes.Select(s => (int[])s.Clone()).ToList();
            uvData = uvData.Select(u => new List<Vector4>(u)).ToArray();
            readable = true;
        }

        public bool isReadable => readable;
        public int vertexCount => positions.Length;
        /// <summary>
        /// An unreadable mesh yields an empty array silently here, while Unity also logs an error
        /// for such access.
        /// </summary>
        T[] Read<T>(T[] data) => readable ? (T[])data.Clone() : new T[0];
        public Vector3[] vertices { get => Read(positions); set { positions = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get => Read(normalData); set { normalData = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get => Read(tangentData); set { tangentData = (Vector4[])value.Clone(); } }
        public Color32[] colors32 { get => Read(colorData); set { colorData = (Color32[])value.Clone(); } }
        /// <summary>
        /// Colours set through colors are stored as Color32 here, so the colour attribute stays
        /// UNorm8; in Unity, setting colors gives a Float32 colour attribute of 16 bytes.
        /// </summary>
        public Color[] colors { get => colors32.Select(c => (Color)c).ToArray(); set { colorData = value.Select(c => (Color32)c).ToArray(); } }
        public Vector2[] uv
        {
            get => readable ? uvData[0].Select(v => (Vector2)v).ToArray() : new Vector2[0];
            set { uvData[0].Clear(); uvData[0].AddRange(value.Select(v => (Vector4)v)); }
        }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (readable) uvs.AddRange(uvData[channel]); }
        public void SetUVs(int channel, List<Vector4> uvs) { uvData[channel].Clear(); uvData[channel].AddRange(uvs); }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // Out-of-range indices throw here, whereas Unity logs an error and leaves the
            // triangles unset.
            if (triangles.Any(i => i < 0 || i >= positions.Length)) throw new ArgumentException("Mesh.SetTriangles: index out of bounds");
            submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public int[] GetTriangles(int submesh) => GetTriangles(submesh, true);
        /// <summary>
        /// applyBaseVertex is ignored; every submesh here has baseVertex 0, so both overloads
        /// return the same indices.
        /// </summary>
        public int[] GetTriangles(int submesh, bool applyBaseVertex) => Read(submeshes[submesh]);
        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            bounds = b;
        }
        /// <summary>Sends the data to the GPU; with markNoLongerReadable the CPU copy is no longer
        /// handed out, while the GPU buffers still hold it.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = submeshes.Take(index).Sum(s => s.Length);
            return new SubMeshDescriptor(start, submeshes[index].Length) { topology = MeshTopology.Triangles };
        }

        // The engine's attribute order; every attribute is Float32 here, colours UNorm8.
        IEnumerable<(VertexAttribute attribute, int dimension, int width)> Layout()
        {
            int n = positions.Length;
            if (n > 0) yield return (VertexAttribute.Position, 3, 12);
            if (normalData.Length == n && n > 0) yield return (VertexAttribute.Normal, 3, 12);
            if (tangentData.Length == n && n > 0) yield return (VertexAttribute.Tangent, 4, 16);
            if (colorData.Length == n && n > 0) yield return (VertexAttribute.Color, 4, 4);
            for (int c = 0; c < 8; c++)
                if (uvData[c].Count == n && n > 0) yield return (VertexAttribute.TexCoord0 + c, 2, 8);
        }
        public int vertexBufferCount => 1;
        public bool HasVertexAttribute(VertexAttribute a) => Layout().Any(l => l.attribute == a);
        public int GetVertexAttributeDimension(VertexAttribute a) => Layout().FirstOrDefault(l => l.attribute == a).dimension;
        public int GetVertexAttributeStream(VertexAttribute a) => HasVertexAttribute(a) ? 0 : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) =>
            a == VertexAttribute.Color ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32;
        public int GetVertexAttributeOffset(VertexAttribute a)
        {
            int offset = 0;
            foreach (var l in Layout()) { if (l.attribute == a) return offset; offset += l.width; }
            return -1;
        }
        public int GetVertexBufferStride(int stream) => Layout().Sum(l => l.width);

        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            int stride = GetVertexBufferStride(stream);
            var bytes = new byte[positions.Length * stride];
            for (int i = 0, at = 0; i < positions.Length; i++)
                foreach (var l in Layout())
                {
                    if (l.attribute == VertexAttribute.Color)
                    {
                        var c = colorData[i];
                        bytes[at] = c.r; bytes[at + 1] = c.g; bytes[at + 2] = c.b; bytes[at + 3] = c.a;
                        at += 4; continue;
                    }
                    Vector4 v = l.attribute == VertexAttribute.Position ? positions[i] : l.attribute == VertexAttribute.Normal ? normalData[i]
                        : l.attribute == VertexAttribute.Tangent ? tangentData[i] : uvData[l.attribute - VertexAttribute.TexCoord0][i];
                    for (int k = 0; k < l.dimension; k++, at += 4) BitConverter.TryWriteBytes(bytes.AsSpan(at), v[k]);
                }
            return new GraphicsBuffer(positions.Length, stride, bytes);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = submeshes.SelectMany(s => s).ToArray();
            int stride = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var bytes = new byte[all.Length * stride];
            for (int i = 0; i < all.Length; i++)
                if (stride == 2) BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (ushort)all[i]);
                else BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), all[i]);
            return new GraphicsBuffer(all.Length, stride, bytes);
        }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        internal byte[] data;
        public int count { get; }
        public int stride { get; }
        internal GraphicsBuffer(int count, int stride, byte[] data) { this.count = count; this.stride = stride; this.data = data; }
        public void Dispose() { data = null; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, SNorm16 }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0;
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        public bool hasError => data == null;
        public void WaitForCompletion() { }
        /// <summary>
        /// Returns a managed array, where Unity's GetData returns a NativeArray&lt;T&gt;. The data
        /// is already copied in Request, so WaitForCompletion has nothing to wait for.
        /// </summary>
        public T[] GetData<T>() where T : struct => MemoryMarshal.Cast<byte, T>(data).ToArray();
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Copies the buffer's contents, as the GPU copy would.</summary>
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer buffer) =>
            new AsyncGPUReadbackRequest { data = buffer?.data == null ? null : (byte[])buffer.data.Clone() };
    }
}
