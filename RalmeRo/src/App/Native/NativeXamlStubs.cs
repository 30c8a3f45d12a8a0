/*
 * Untyped delegate shapes: no-argument, one-object transform, and two- and three-object callbacks.
 */
namespace App.Native;

internal delegate void   VoidCallback();
internal delegate void   TripleCallback(object p0, object p1, object p2);
internal delegate object ObjectTransform(object p0);
internal delegate void   PairCallback(object p0, object p1);
