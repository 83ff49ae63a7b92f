/*
 * Defines an immutable conversion result record and an exception that carries only a message.
 */
using System;
using static RetroFluxer.Services.ConvResult;

namespace RetroFluxer.Services
{
	/// <summary>
	/// When omitted, System defaults to an empty string and File to null.
	/// </summary>
	public sealed record ConvResult( ConvState State, string Detail,
							  string System = "",
							  string File = null );

	public sealed class ConvException : Exception
	{
		public ConvException( string msg ) : base( msg )
		{
		}
	}
}
