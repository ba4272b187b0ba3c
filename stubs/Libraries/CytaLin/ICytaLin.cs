// Stand-in for the maker's CytaLin library (not served by any registry): the logger interface
// that the library's caller implements and hands in.
using System;

namespace CytaLin.Commons.Interfaces
{
    /// <summary>
    /// Logger.
    /// </summary>
    public interface ICytaLin
    {
        void Error(Exception exception);

        void Error(string message);

        void Error(string message, Exception exception);

        void Warn(string message);

        void Info(string message);

        void Debug(string message);
    }
}
