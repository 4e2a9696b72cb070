// Stand-in for the Input/Output device that IO.dll drives: it latches one value per port and,
// while it is shown, writes each output to the console. It has no window.
using Assembler.Interfaces;
using System;
using System.Collections.Generic;

namespace AssemblerDll
{
    public class IO : IIO
    {
        public event Action<string> error;
        public event Action close;

        private Dictionary<int, int> ports = new Dictionary<int, int>();
        private bool visible = false;

        public void Output(int value, int port)
        {
            ports[port] = value;
            if (visible) Console.WriteLine(port + ": " + value);
        }

        public int Input(int port)
        {
            int value;
            return ports.TryGetValue(port, out value) ? value : 0;
        }

        public void Show()
        {
            visible = true;
        }

        public void Hide()
        {
            visible = false;
        }

        public void Clear()
        {
            ports.Clear();
        }
    }
}
