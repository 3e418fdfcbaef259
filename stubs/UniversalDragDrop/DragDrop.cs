// Stand-in for UniversalDragDrop's DragDrop: files dropped on the window reach the registered callbacks. The start
// calls DragDrop.Drop for a `drop FILE` line.
using System;
using System.Collections.Generic;

namespace UniversalDragDrop
{
    public static class DragDrop
    {
        static readonly List<Action<string[]>> callbacks = new List<Action<string[]>>();

        public static void onDrop(Action<string[]> callback) => callbacks.Add(callback);

        // Callbacks whose component has been destroyed are dropped instead of called.
        public static void Drop(params string[] paths)
        {
            callbacks.RemoveAll(c => c.Target is UnityEngine.Object owner && owner == null);
            foreach (var c in callbacks.ToArray()) c(Array.ConvertAll(paths, System.IO.Path.GetFullPath));
        }
    }
}
