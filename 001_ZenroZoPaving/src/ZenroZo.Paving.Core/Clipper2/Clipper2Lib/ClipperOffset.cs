/*
 * Declares the JoinType and EndType enums for Clipper2Lib path offsetting.
 */
namespace Clipper2Lib;

public enum JoinType { Miter, Square, Bevel, Round }

public enum EndType { Polygon, Joined, Butt, Square, Round }
