/*
 * Untyped delegate shapes: parameterless factory, two-object handler, and string-to-object and
 * object-to-object mappers.
 */
namespace App.Native;

internal delegate object ObjectFactory();
internal delegate void   PairHandler(object p0, object p1);
internal delegate object StringResolver(string p0);
internal delegate object ObjectMapper(object p0);
