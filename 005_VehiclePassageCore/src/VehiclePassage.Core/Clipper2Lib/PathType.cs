/*
 * Marks an input path as subject or clip for an operation.
 */
namespace Clipper2Lib;

public enum PathType { Subject, Clip };
