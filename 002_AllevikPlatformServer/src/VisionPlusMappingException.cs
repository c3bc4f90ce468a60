/*
 * Defines a sealed, internal exception that carries only a message, which it passes to the base
 * Exception.
 */
using System;

namespace Allevik.Platform.Server;

internal sealed class VisionPlusMappingException : Exception
{
    public VisionPlusMappingException(string message) : base(message)
    {
    }
}
