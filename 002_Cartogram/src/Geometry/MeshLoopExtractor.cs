/*
 * Finds the boundary loops of a triangle mesh. It counts how many triangles use each undirected
 * edge and keeps the edges used exactly once. It then links their end vertices into an adjacency
 * map and walks along edges not yet walked to collect vertex chains. An edge key packs the smaller
 * vertex index into the high 32 bits and the larger into the low 32 bits, so both directions of an
 * edge share one key. Loops come out in order of their edges' first appearance in the triangle
 * list, and chains shorter than three points are dropped.
 */
using System;
using System.Collections.Generic;
using Cartogram;

namespace Cartogram2
{
    // Внешние контуры сетки: рёбра, принадлежащие ровно одному треугольнику,
    // связываются в замкнутые цепочки вершин.
    internal static class MeshLoopExtractor
    {
        public static List<Point2D[]> ExtractLoops(TriangleMesh mesh)
        {
            // edgeOrder remembers first-seen order, so the later passes follow triangle order
            // instead of dictionary enumeration order.
            var edgeUsage = new Dictionary<long, int>();
            var edgeOrder = new List<long>();

            for (int triangle = 0; triangle < mesh.GetTriangleCount(); triangle++)
            {
                int offset = triangle * 3;
                int[] indices = mesh.TriangleIndices;
                CountEdge(edgeUsage, edgeOrder, indices[offset], indices[offset + 1]);
                CountEdge(edgeUsage, edgeOrder, indices[offset + 1], indices[offset + 2]);
                CountEdge(edgeUsage, edgeOrder, indices[offset + 2], indices[offset]);
            }

            var neighbours = new Dictionary<int, List<int>>();

            foreach (long edge in edgeOrder)
            {
                // An edge shared by two triangles is interior. Edges used by three or more
                // triangles are skipped as well.
                if (edgeUsage[edge] != 1)
                {
                    continue;
                }

                // Example: EdgeKey(7, 3) = 3 << 32 | 7, which unpacks to low = 3 and high = 7.
                int low = (int)(edge >> 32);
                int high = (int)(edge & 0xFFFFFFFFL);
                Link(neighbours, low, high);
                Link(neighbours, high, low);
            }

            var loops = new List<Point2D[]>();
            var walked = new HashSet<long>();

            foreach (long edge in edgeOrder)
            {
                if (edgeUsage[edge] != 1 || walked.Contains(edge))
                {
                    continue;
                }

                // The walk starts at the lower-index end of an unwalked boundary edge. The first
                // step may leave along a different edge of that vertex.
                int start = (int)(edge >> 32);
                int current = start;
                int previous = -1;
                var loop = new List<Point2D>();

                do
                {
                    // The start vertex is added only once. The loop stops on returning to it, so
                    // the array does not repeat the first point at the end.
                    loop.Add(mesh.Vertices[current].ToPoint2D());

                    List<int> adjacent;
                    if (!neighbours.TryGetValue(current, out adjacent))
                    {
                        break;
                    }

                    int next = -1;

                    // Where more than two boundary edges meet at a vertex, the first unwalked one
                    // in adjacency order is followed.
                    foreach (int candidate in adjacent)
                    {
                        if (candidate == previous)
                        {
                            continue;
                        }

                        long key = EdgeKey(current, candidate);

                        if (!walked.Contains(key))
                        {
                            next = candidate;
                            walked.Add(key);
                            break;
                        }
                    }

                    // No unwalked edge leads on, so the chain stops open. It is still kept if it
                    // has three or more points.
                    if (next < 0)
                    {
                        break;
                    }

                    previous = current;
                    current = next;
                }
                while (current != start);

                if (loop.Count >= 3)
                {
                    loops.Add(loop.ToArray());
                }
            }

            return loops;
        }

        private static void Link(Dictionary<int, List<int>> neighbours, int from, int to)
        {
            List<int> list;
            if (!neighbours.TryGetValue(from, out list))
            {
                // On a simple boundary each vertex has two boundary neighbours, hence the initial
                // capacity.
                list = new List<int>(2);
                neighbours[from] = list;
            }

            list.Add(to);
        }

        private static void CountEdge(
            Dictionary<long, int> edgeUsage,
            List<long> edgeOrder,
            int first,
            int second)
        {
            long key = EdgeKey(first, second);
            int count;

            if (edgeUsage.TryGetValue(key, out count))
            {
                edgeUsage[key] = count + 1;
                return;
            }

            edgeUsage[key] = 1;
            edgeOrder.Add(key);
        }

        private static long EdgeKey(int first, int second)
        {
            int low = Math.Min(first, second);
            int high = Math.Max(first, second);
            // The uint cast keeps the low half from being sign-extended over the high half. The <<
            // operator binds tighter than |.
            return (long)low << 32 | (uint)high;
        }
    }
}
