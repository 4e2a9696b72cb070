using System;
using System.Linq;

namespace Assembler.Interfaces
{
    public interface IIO
    {
        /// <summary>
        /// To report errors from the input or output
        /// </summary>
        event Action<string> error;
        /// <summary>
        /// Raised when the device closes.
        /// </summary>
        event Action close;

        /// <summary>
        /// Port selects the device channel that receives the value.
        /// </summary>
        void Output(int value, int port);

        int Input(int port);

        void Show();
        void Hide();

        void Clear();

    }
}
