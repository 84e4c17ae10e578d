/*
 * Defines a progress note with an optional log line, and a message-only exception.
 */
using System;

namespace DORMETOR.Core.Exams
{
    public sealed record RenderNote(string Step, int Percent, string? LogLine = null);
    public sealed class RenderException : Exception
    {
        public RenderException(string message) : base(message) { }
    }
}
