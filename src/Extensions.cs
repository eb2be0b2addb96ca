using System.Collections.Generic;
using System.Linq;

namespace Landanix.Plugin;

public static class Extensions
{
    /// <summary>
    /// False for the exceptions after which the process cannot go on safely.
    /// </summary>
    public static bool IsNotFatal(this Exception exception) =>
        exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException or ThreadAbortException);

    /// <summary>
    /// A null sequence counts as empty.
    /// </summary>
    public static bool IsEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();

    public static bool Contains<T>(this IEnumerable<T> source, Func<T, bool> predicate) => source.Any(predicate);
}
