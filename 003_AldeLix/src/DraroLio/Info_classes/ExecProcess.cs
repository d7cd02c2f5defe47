/*
 * Pairs a Process with a flag for whether it goes to a screen; the flag defaults to true.
 */
using System.Diagnostics;

namespace AldeLix.DraroLio.Info_classes
{
    public class ExecProcess
    {
        public Process Process { get; set; }
        public bool SendToScreen { get; set; }

        public ExecProcess(Process proc, bool sendToScreen = true)
        {
            Process = proc;
            SendToScreen = sendToScreen;
        }
    }
}
