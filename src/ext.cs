/*
 * Bounds checks for lists and arrays: true only when 0 ≤ i < count.
 */
using System.Collections.Generic;

public  static class ext
{
    public static bool isInRange<T>(this List<T> list, int i)
    {
        return i >= 0 && i < list.Count;
    }

    public static bool isInRange<T>(this T[] list, int i)
    {
        return i >= 0 && i < list.Length;
    }
    
}
