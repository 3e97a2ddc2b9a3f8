/*
 * Four outcomes of triangulation: success, failure, no polygons, intersecting paths.
 */
namespace Clipper2Lib
{
  public enum TriangulateResult { success, fail, noPolygons, pathsIntersect };
}
