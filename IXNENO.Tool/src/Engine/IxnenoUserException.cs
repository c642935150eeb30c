/*
 * Marks a failure caused by user input, carrying only a message to show; it adds nothing of its
 * own to Exception.
 */
using System;

namespace IXNENO.Tool.Engine
{
    /// <summary>
    /// A condition caused by the user's input, meant to be shown to the user as a message
    /// instead of as a crash.
    /// </summary>
    public sealed class IxnenoUserException : Exception
    {
        public IxnenoUserException(string message) : base(message)
        {
        }
    }
}
