// Stand-in for the user's choice in a file dialog (no window shows here): the paths picked, in order. The start
// enqueues one per `pick PATH` line; each open or save dialog takes the next one, or is cancelled when none is left.
using System.Collections.Generic;

namespace SimpleFileBrowser
{
    public static class FileDialogAnswers
    {
        static readonly Queue<string> answers = new Queue<string>();

        public static void Enqueue(string path) { lock (answers) answers.Enqueue(path); }

        internal static string Next() { lock (answers) return answers.Count > 0 ? answers.Dequeue() : null; }
    }
}
