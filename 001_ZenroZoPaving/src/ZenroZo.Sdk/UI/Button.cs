/*
 * Declares the BtnKind enum with the values Primary, Secondary and Ghost.
 */
namespace ZenroZo.Sdk;

internal enum BtnKind { Primary, Secondary, Ghost }
