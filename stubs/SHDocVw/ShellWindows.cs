// Stand-in for the SHDocVw COM interop assembly: the shell's list of open browser windows.
// This host has no shell automation and no Internet Explorer, so the list is always empty.
using System.Collections;
using System.Collections.Generic;

namespace SHDocVw
{
    public class InternetExplorer
    {
        public int HWND { get; set; }

        public void Quit() { }
    }

    public class ShellWindows : IEnumerable
    {
        private readonly List<InternetExplorer> windows = new List<InternetExplorer>();

        public int Count => windows.Count;

        public IEnumerator GetEnumerator() => windows.GetEnumerator();
    }
}
