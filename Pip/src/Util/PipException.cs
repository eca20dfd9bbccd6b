/*
 * Application exception carrying a message and optional inner exception.
 */
using System;
using System.Windows.Forms;

namespace Pip.Util;

internal sealed class PipException : Exception
{
    public PipException(string message, Exception inner = null) : base(message, inner)
    {
    }
}
