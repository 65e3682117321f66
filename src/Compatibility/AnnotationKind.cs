/*
 * Names three annotation kinds, with Clear as the zero default.
 */
namespace SoldeLin.Compatibility;

public enum AnnotationKind
{
    Clear = 0,
    Rectangle = 1,
    Point = 2
}
