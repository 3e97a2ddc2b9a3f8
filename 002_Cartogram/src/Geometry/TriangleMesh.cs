/*
 * A vertex array plus a flat index array in which each three consecutive entries form one
 * triangle. The constructor rejects null arrays and index lengths that are not a multiple of
 * three. It does not range-check the indices themselves, so a bad index fails only when
 * GetTriangle reads it.
 */
using System;
using Cartogram;
using Resources;

namespace Cartogram2
{
    /// <summary>
    /// Треугольная сетка: вершины и тройки индексов вершин.
    /// </summary>
    internal sealed class TriangleMesh
    {
        public readonly Point3D[] Vertices;
        public readonly int[] TriangleIndices;

        public TriangleMesh(Point3D[] vertices, int[] triangleIndices)
        {
            if (vertices == null)
            {
                throw new ArgumentNullException(StringTable.GetString311());
            }

            if (triangleIndices == null)
            {
                throw new ArgumentNullException(StringTable.GetString312());
            }

            if (triangleIndices.Length % 3 != 0)
            {
                throw new ArgumentException(
                    StringTable.GetString313(),
                    StringTable.GetString312());
            }

            // Both arrays are kept by reference, so later changes by the caller show through here.
            Vertices = vertices;
            TriangleIndices = triangleIndices;
        }

        public int GetTriangleCount()
        {
            return TriangleIndices.Length / 3;
        }

        public void GetTriangle(
            int index,
            out Point3D first,
            out Point3D second,
            out Point3D third)
        {
            // Triangle k reads index entries 3k to 3k + 2. For example, triangle 2 uses entries 6,
            // 7 and 8.
            int offset = index * 3;
            first = Vertices[TriangleIndices[offset]];
            second = Vertices[TriangleIndices[offset + 1]];
            third = Vertices[TriangleIndices[offset + 2]];
        }
    }
}
