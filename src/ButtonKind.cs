/*
 * Defines four named button kinds; Primary is the default value zero.
 */
namespace IxlaVan
{
    internal enum ButtonKind { Primary, Ghost, Link, Window }
}
