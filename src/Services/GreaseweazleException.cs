/*
 * An Exception subtype that carries only a message string.
 */
using System;

namespace RetroFluxer.Services;

public sealed class GreaseweazleException : Exception
{
    public GreaseweazleException(string msg) : base(msg) { }
}
