/*
 * Internal marker of a horizontal's position: bottom, middle or top.
 */
namespace Clipper2Lib;

internal enum HorzPosition { Bottom, Middle, Top };
