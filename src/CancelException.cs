using System;

namespace WelneZo
{
    /// <summary>
    /// Thrown when the user cancels a dialog; commands end quietly on it.
    /// </summary>
    class CancelException : Exception
    {
    }

    /// <summary>
    /// Thrown when the PLM server lacks the connector's package.
    /// </summary>
    class ServerIsNotConfigured : Exception
    {
    }
}
